using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

/// <summary>
/// 授权客户端（设备）
/// </summary>
public class MixingValveAuthClient : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// 设备号，所有租户内唯一
    /// </summary>
    public virtual string Code { get; set; } = null!;

    public virtual string Name { get; set; } = null!;

    /// <summary>
    /// 卡片版本：Unix 秒，设备心跳时取回
    /// </summary>
    public virtual uint Version { get; set; }

    /// <summary>
    /// The placeholder cached for a code with no client; its Id stays Guid.Empty.
    /// </summary>
    public static MixingValveAuthClient GetDefault(string code)
    {
        return new MixingValveAuthClient { Code = code };
    }
}
