namespace Zalvotia.Ics.MixingValveAuth.Enums;

/// <summary>
/// 记录类型
/// </summary>
public enum MixingValueAuthRecordType
{
    Remote,
    AuthSwipeCard
}
