namespace Zalvotia.Ics.MixingValveAuth.Enums;

/// <summary>
/// 远程控制命令
/// </summary>
public enum MixingValueAuthCommand
{
    Open,
    Close
}
