/*
 * Serves get and list reads of MixingValveAuthRecord entities through ABP's read-only application
 * service, which builds list results from the repository query below.
 */
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;
using System.Linq;
using Volo.Abp.Application.Services;
using System;
using Zalvotia.Ics.MixingValveAuth.Records;
using Volo.Abp.Domain.Repositories;
using System.Threading.Tasks;

namespace Zalvotia.Ics.MixingValveAuth.Records;

public class MixingValveAuthRecordAppService : ReadOnlyAppService<MixingValveAuthRecord, MixingValveAuthRecordDto, Guid, MixingValveAuthRecordGetListInput>, IMixingValveAuthRecordAppService
{
    /// <summary>
    /// Single-item and list reads check the same permission name, so granting it enables both.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "MixingValveAuth.MixingValveAuthRecord";
    protected override string GetListPolicyName { get; set; } = "MixingValveAuth.MixingValveAuthRecord";

    public MixingValveAuthRecordAppService(IMixingValveAuthRecordRepository repository)
        : base(repository)
    {
        
    }

    protected override async Task<IQueryable<MixingValveAuthRecord>> CreateFilteredQueryAsync(MixingValveAuthRecordGetListInput input)
    {
        // Each filter is added only when its input field has a value, so an empty input returns
        // every record.
        return (await Repository.WithDetailsAsync())
            .WhereIf(input.DoorId.HasValue, x => x.DoorId == input.DoorId)
            .WhereIf(input.CardId.HasValue, x => x.CardId == input.CardId)
            .WhereIf(input.RecordType.HasValue, x => x.RecordType == input.RecordType)
            .WhereIf(input.StartTime.HasValue, x => x.CreationTime >= input.StartTime)
            .WhereIf(input.EndTime.HasValue, x => x.CreationTime < input.EndTime);
    }
}
