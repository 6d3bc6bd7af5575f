/*
 * CRUD service for doors that adds live state and remote commands. Door list results are filled
 * with each door's current state, read from the cache under the host tenant. A missing cache entry
 * becomes a placeholder state. CommandAsync checks the command permission and that the door is
 * online. It then publishes the command through the outbox and, for Open, stores a remote record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Datas.Etos;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Localization;
using Zalvotia.Ics.MixingValveAuth.Records;
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

public class MixingValveAuthClientDoorAppService : CrudAppService<
    MixingValveAuthClientDoor, //The MixingValveAuthClientDoor entity
    MixingValveAuthClientDoorDto,
    Guid,
    MixingValveAuthClientDoorGetListInput, //Used for filtering
    CreateMixingValveAuthClientDoorDto,
    UpdateMixingValveAuthClientDoorDto>, IMixingValveAuthClientDoorAppService
{
    private readonly IMixingValveAuthClientDoorRepository _repository;

    /// <summary>
    /// These services are resolved lazily on first use instead of through the constructor.
    /// </summary>
    protected IDistributedEventBus DistributedEventBus =>
        LazyServiceProvider.GetRequiredService<IDistributedEventBus>();

    protected IMixingValveAuthRecordRepository RecordRepository =>
        LazyServiceProvider.GetRequiredService<IMixingValveAuthRecordRepository>();

    protected MixingValveAuthCacheManager CacheManager =>
        LazyServiceProvider.GetRequiredService<MixingValveAuthCacheManager>();

    protected override string CreatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientDoor.Create";
    protected override string UpdatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientDoor.Update";
    protected override string DeletePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientDoor.Delete";
    /// <summary>
    /// Only CommandAsync checks this policy.
    /// </summary>
    protected virtual string CommandPolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientDoor.Command";

    public MixingValveAuthClientDoorAppService(IMixingValveAuthClientDoorRepository repository) :base(repository)
    {
        _repository = repository; 
        LocalizationResource = typeof(MixingValveAuthResource);
    }

    protected override async Task<IQueryable<MixingValveAuthClientDoor>> CreateFilteredQueryAsync(
        MixingValveAuthClientDoorGetListInput input)
    {
        // The filters combine with AND, and both Name and Filter match against the door name. With
        // Name "A" and Filter "B", only doors whose name contains both pass.
        var query = (await _repository.WithDetailsAsync())
            .WhereIf(input.ClientId.HasValue, x => x.ClientId == input.ClientId)
            .WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => x.Name.Contains(input.Name))
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.Name.Contains(input.Filter));
        return query;
    }

    protected override async Task<List<MixingValveAuthClientDoorDto>> MapToGetListOutputDtosAsync(
        List<MixingValveAuthClientDoor> entities)
    {
        var dtos = ObjectMapper.Map<List<MixingValveAuthClientDoor>, List<MixingValveAuthClientDoorDto>>(entities);

        // The tenant is switched to host (null) so that state lookups use the same cache entries
        // whatever the caller's tenant.
        using (CurrentTenant.Change(null))
        {
            foreach (var dto in dtos)
            {
                // Doors whose Client is not loaded keep Current null.
                if (dto.Client != null)
                {
                    dto.Current = await GetCurrentCacheAsync(dto.Id);
                }
            }
        }
        return dtos;
    }

    public virtual async Task<ListResultDto<MixingValveAuthClientDoorDto>> GetAllAsync()
    {
        // Passing true loads details, so Client can be set for the state lookup. The result is
        // sorted by OrderNum ascending.
        var list = await Repository.GetListAsync(true);
        return new ListResultDto<MixingValveAuthClientDoorDto>(await
           MapToGetListOutputDtosAsync(list.OrderBy(x=>x.OrderNum)
               .ToList())
        );
    }
    
    /// <summary>
    /// 获取实时状态数据
    /// </summary>
    public virtual async Task<Dictionary<Guid,MixingValueAuthDoorCurrentCto>> GetAllStateAsync()
    {
        
        var list = await GetAllAsync();
        var states = new Dictionary<Guid, MixingValueAuthDoorCurrentCto>();
        foreach (var dto in list.Items)
        {
            // Each door id maps to its Current value, which is null for doors without a loaded
            // Client.
            states.Add(dto.Id,dto.Current);
        }

        return states;
    }
    
    

    protected virtual async Task<MixingValueAuthDoorCurrentCto> GetCurrentCacheAsync(Guid doorId)
    {
        using (CurrentTenant.Change(null))
        {
            var dto = await CacheManager.GetDoorStateAsync(doorId);
            // A door with no cached state gets a placeholder whose heartbeat time is
            // DateTime.MinValue.
            return dto ?? new MixingValueAuthDoorCurrentCto
            {
                BeatHeartTime = DateTime.MinValue
            };
        }
    }
    
    /// <summary>
    /// 远程控制
    /// </summary>
    /// <exception cref="BusinessException"></exception>
    public virtual async Task CommandAsync(Guid id, MixingValueAuthCommand command)
    {
        // The permission check comes first, so unauthorized callers trigger no lookups, events or
        // records. GetAsync fails if the door does not exist.
        await CheckPolicyAsync(CommandPolicyName);
        var door = await _repository.GetAsync(id);
        var current = await GetCurrentCacheAsync(id);
        // GetCurrentCacheAsync never returns null, so in practice this rejects only doors that are
        // not online.
        if (current == null || !current.IsOnline)
        {
            throw new BusinessException("Ics.Mva:10001");
        }
        // With useOutbox the event is stored with the unit of work and sent afterwards, not pushed
        // straight to the bus.
        await DistributedEventBus.PublishAsync(new MixingValueAuthCommandEto()
        {
            doorId = id,
            Command = command,
           
        },useOutbox:true);
        // Only Open writes a record: a Remote entry not yet opened or closed, with zero open
        // seconds. Its Code is empty when the door has no Client.
        if (command == MixingValueAuthCommand.Open)
        {
          var record=   ObjectMapper.Map<CreateMixingValveAuthRecordDto,MixingValveAuthRecord>(new CreateMixingValveAuthRecordDto
            {
                 CreatorId = CurrentUser.Id,CreatorUserName = CurrentUser.UserName,CreationTime = DateTime.Now,
                 Code = door.Client?.Code??"",
                 DoorId = id,
                 RecordType = MixingValueAuthRecordType.Remote,
                 IsOpened = false,
                 IsClosed = false,
                 OpenSeconds = 0
            });
            // autoSave writes the record to the database immediately.
            await RecordRepository.InsertAsync(record, autoSave: true);
        }
    }
}
