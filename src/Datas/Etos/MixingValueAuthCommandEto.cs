/*
 * Carries one command, open or close, for the door whose id it holds.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Enums;

namespace Zalvotia.Ics.MixingValveAuth.Datas.Etos;

/// <summary>
/// 远程控制命令，由网关发给设备
/// </summary>
public class MixingValueAuthCommandEto
{
    public Guid doorId { get; set; }

    public MixingValueAuthCommand Command { get; set; }
}
