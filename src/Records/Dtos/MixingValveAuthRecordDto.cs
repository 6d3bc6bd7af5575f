/*
 * Holds the record transfer objects: the read shape, a create input, an update input with no
 * members, and a list filter by door, card, record type and time window.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Records.Dtos;

public class MixingValveAuthRecordDto : EntityDto<Guid>
{
    public string Code { get; set; } = null!;

    public Guid? DoorId { get; set; }

    public Guid? CardId { get; set; }

    public string? CardNo { get; set; }

    public MixingValueAuthRecordType RecordType { get; set; }

    public bool IsOpened { get; set; }

    public DateTime? OpenTime { get; set; }

    public bool IsClosed { get; set; }

    public DateTime? ClosedTime { get; set; }

    public int OpenSeconds { get; set; }

    public DateTime CreationTime { get; set; }

    public string? CreatorUserName { get; set; }
}

/// <summary>
/// Unlike the read shape, the create input takes CreatorId and CreationTime as given values and has
/// no OpenTime or ClosedTime.
/// </summary>
public class CreateMixingValveAuthRecordDto
{
    public Guid? CreatorId { get; set; }

    public string? CreatorUserName { get; set; }

    public DateTime CreationTime { get; set; }

    public string Code { get; set; } = null!;

    public Guid? DoorId { get; set; }

    public Guid? CardId { get; set; }

    public string? CardNo { get; set; }

    public MixingValueAuthRecordType RecordType { get; set; }

    public bool IsOpened { get; set; }

    public bool IsClosed { get; set; }

    public int OpenSeconds { get; set; }
}

/// <summary>
/// Records are not changed through the service; the map stays for the profile.
/// </summary>
public class UpdateMixingValveAuthRecordDto
{
}

/// <summary>
/// Since StartTime is inclusive and EndTime exclusive, the windows from midnight to midnight of one
/// day and of the next meet without overlap: a record at exactly midnight falls only in the second.
/// </summary>
public class MixingValveAuthRecordGetListInput : PagedAndSortedResultRequestDto
{
    public Guid? DoorId { get; set; }

    public Guid? CardId { get; set; }

    public MixingValueAuthRecordType? RecordType { get; set; }

    /// <summary>
    /// Inclusive.
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// Exclusive.
    /// </summary>
    public DateTime? EndTime { get; set; }
}
