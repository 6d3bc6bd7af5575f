/*
 * Holds a door's last heartbeat time and whether it is online.
 */
using System;

namespace Zalvotia.Ics.MixingValveAuth.Datas.Ctos;

/// <summary>
/// 门禁最新状态，由网关写入
/// </summary>
public class MixingValueAuthDoorCurrentCto
{
    public DateTime BeatHeartTime { get; set; }

    public bool IsOnline { get; set; }
}
