namespace Zalvotia.Ics.MixingValveAuth.Enums;

/// <summary>
/// 门状态
/// </summary>
public enum MixingValueAuthDoorState
{
    Opened,
    Closed
}
