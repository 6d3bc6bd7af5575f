/*
 * Holds a door of a client device within a tenant, with its door number, name and OrderNum.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

/// <summary>
/// 授权门禁
/// </summary>
public class MixingValveAuthClientDoor : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// Deleting the client also deletes this door, by the cascade rule in MixingValveAuthDbContext.
    /// </summary>
    public virtual Guid ClientId { get; set; }

    public virtual MixingValveAuthClient? Client { get; set; }

    /// <summary>
    /// 门号
    /// </summary>
    public virtual byte Num { get; set; }

    public virtual string Name { get; set; } = null!;

    public virtual int OrderNum { get; set; }
}
