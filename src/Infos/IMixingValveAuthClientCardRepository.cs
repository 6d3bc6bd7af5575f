/*
 * Declares the card repository with no members beyond ABP's IRepository keyed by Guid.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

public interface IMixingValveAuthClientCardRepository : IRepository<MixingValveAuthClientCard, Guid>
{
}
