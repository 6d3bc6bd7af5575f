/*
 * Holds an authorised card of a tenant: its optional door, its card number and its name.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

/// <summary>
/// 授权卡
/// </summary>
public class MixingValveAuthClientCard : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// DoorId becomes null when the card's door is deleted, by the SetNull rule in
    /// MixingValveAuthDbContext.
    /// </summary>
    public virtual Guid? DoorId { get; set; }

    public virtual MixingValveAuthClientDoor? Door { get; set; }

    /// <summary>
    /// 卡号
    /// </summary>
    public virtual string Code { get; set; } = null!;

    public virtual string Name { get; set; } = null!;
}
