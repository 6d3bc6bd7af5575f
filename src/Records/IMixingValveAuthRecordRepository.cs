/*
 * Declares the record repository with no members beyond ABP's IRepository keyed by Guid.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.MixingValveAuth.Records;

public interface IMixingValveAuthRecordRepository : IRepository<MixingValveAuthRecord, Guid>
{
}
