/*
 * Holds one open or close event of a device in a tenant, made remotely or by a card swipe, with
 * its door, card, open and close flags and their times.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth.Records;

/// <summary>
/// 开关门记录
/// </summary>
public class MixingValveAuthRecord : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// 设备号
    /// </summary>
    public virtual string Code { get; set; } = null!;

    /// <summary>
    /// DoorId and CardId have no navigation and no relation in the DbContext, so they are plain
    /// columns that deleting a door or card leaves unchanged.
    /// </summary>
    public virtual Guid? DoorId { get; set; }

    public virtual Guid? CardId { get; set; }

    public virtual string? CardNo { get; set; }

    public virtual MixingValueAuthRecordType RecordType { get; set; }

    public virtual bool IsOpened { get; set; }

    public virtual DateTime? OpenTime { get; set; }

    public virtual bool IsClosed { get; set; }

    public virtual DateTime? ClosedTime { get; set; }

    public virtual int OpenSeconds { get; set; }

    public virtual string? CreatorUserName { get; set; }
}
