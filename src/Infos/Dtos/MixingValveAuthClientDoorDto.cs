/*
 * Holds the door transfer objects: the read shape, with the door's client and latest state when
 * filled, create and update inputs, and a list filter by client, name and text.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Infos.Dtos;

public class MixingValveAuthClientDoorDto : EntityDto<Guid>
{
    public Guid ClientId { get; set; }

    public MixingValveAuthClientDto? Client { get; set; }

    /// <summary>
    /// Num is a byte, so a door number lies between 0 and 255; a larger or negative value cannot be
    /// given.
    /// </summary>
    public byte Num { get; set; }

    public string Name { get; set; } = null!;

    public int OrderNum { get; set; }

    /// <summary>
    /// 门禁最新状态，由服务填写
    /// </summary>
    public MixingValueAuthDoorCurrentCto? Current { get; set; }
}

public class CreateMixingValveAuthClientDoorDto
{
    public Guid ClientId { get; set; }

    public byte Num { get; set; }

    public string Name { get; set; } = null!;

    public int OrderNum { get; set; }
}

public class UpdateMixingValveAuthClientDoorDto
{
    public byte Num { get; set; }

    public string Name { get; set; } = null!;

    public int OrderNum { get; set; }
}

public class MixingValveAuthClientDoorGetListInput : PagedAndSortedResultRequestDto
{
    public Guid? ClientId { get; set; }

    public string? Name { get; set; }

    public string? Filter { get; set; }
}
