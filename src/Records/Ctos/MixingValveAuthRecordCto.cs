/*
 * Holds the cached summary of a record: its id, its creation time and whether it is opened and
 * closed.
 */
using System;

namespace Zalvotia.Ics.MixingValveAuth.Records.Ctos;

/// <summary>
/// 缓存中的当前记录
/// </summary>
public class MixingValveAuthRecordCto
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public bool IsOpened { get; set; }

    public bool IsClosed { get; set; }
}
