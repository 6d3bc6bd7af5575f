/*
 * Holds the card transfer objects: the read shape, a create input, an update input that carries no
 * DoorId, and a list filter by client, door, text, code and name.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Infos.Dtos;

public class MixingValveAuthClientCardDto : EntityDto<Guid>
{
    public Guid? DoorId { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class CreateMixingValveAuthClientCardDto
{
    /// <summary>
    /// DoorId is nullable here as on the entity, so a card may be created with no door.
    /// </summary>
    public Guid? DoorId { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class UpdateMixingValveAuthClientCardDto
{
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class MixingValveAuthClientCardGetListInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// The client of the card's door.
    /// </summary>
    public Guid? ClientId { get; set; }

    public Guid? DoorId { get; set; }

    /// <summary>
    /// Matches a part of Code or Name.
    /// </summary>
    public string? Filter { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }
}
