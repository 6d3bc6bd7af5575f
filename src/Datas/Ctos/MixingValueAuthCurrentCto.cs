/*
 * Holds a client's latest state: when it last sent a heartbeat, whether its door is open or
 * closed, and a summary of its latest record.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Records.Ctos;

namespace Zalvotia.Ics.MixingValveAuth.Datas.Ctos;

/// <summary>
/// 设备最新状态
/// </summary>
public class MixingValueAuthCurrentCto
{
    public DateTime BeatHeartTime { get; set; }

    public MixingValueAuthDoorState DoorState { get; set; }

    /// <summary>
    /// 最近一次刷卡或远程开门的记录
    /// </summary>
    public MixingValveAuthRecordCto? CurrentRecord { get; set; }
}
