/*
 * Holds the client transfer objects: the read shape with Version and latest state, one input
 * shared by create and update, and a list filter by text.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Infos.Dtos;

public class MixingValveAuthClientDto : EntityDto<Guid>
{
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public uint Version { get; set; }

    /// <summary>
    /// 设备最新状态，由服务填写
    /// </summary>
    public MixingValueAuthCurrentCto? Current { get; set; }
}

/// <summary>
/// The shared input carries neither Version nor TenantId.
/// </summary>
public class CreateUpdateMixingValveAuthClientDto
{
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class MixingValveAuthClientGetListInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// Matches a part of Code or Name.
    /// </summary>
    public string? Filter { get; set; }
}
