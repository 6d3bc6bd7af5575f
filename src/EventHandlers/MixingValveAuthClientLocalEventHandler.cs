/*
 * Keeps client codes unique across all tenants whenever a client entity changes. The cached entry
 * for the client's code is removed first. A query with the multi-tenant filter turned off then
 * looks for another client holding the same code. If one exists, the handler throws a user-facing
 * error that names the code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Datas.Etos;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth.EventHandlers;

public class MixingValveAuthClientLocalEventHandler :
    ILocalEventHandler<EntityChangedEventData<MixingValveAuthClient>>,
    ITransientDependency
{
    private readonly IDataFilter DataFilter;
    
    private readonly IMixingValveAuthClientRepository ClientRepository;
    
    private readonly MixingValveAuthCacheManager CacheManager;

    public MixingValveAuthClientLocalEventHandler(IDataFilter dataFilter, IMixingValveAuthClientRepository clientRepository, MixingValveAuthCacheManager cacheManager)
    {
        DataFilter = dataFilter;
        ClientRepository = clientRepository;
        CacheManager = cacheManager;
    }

    public async Task HandleEventAsync(EntityChangedEventData<MixingValveAuthClient> eventData)
    {
        var entity = eventData.Entity;
        // The removal runs before the check, so the cache entry is cleared even when the change is
        // then rejected.
        await CacheManager.RemoveClientAsync(entity.Code);
        // Turning off the multi-tenant filter makes the duplicate search cover every tenant, not
        // just the current one.
        using (DataFilter.Disable<IMultiTenant>())
        {
            var query =  (await ClientRepository.GetQueryableAsync())
                .Where(x => x.Id != entity.Id && x.Code == entity.Code);
            if (await ClientRepository.AsyncExecuter.AnyAsync(query))
            {
                // The exception leaves the handler, so the operation that raised the event
                // receives the error, with the duplicate code under the "deviceNo" data key.
                throw new UserFriendlyException("ClientCodeOccupied", "Ics.Mva:10002").WithData("deviceNo",entity.Code);
            }
        }

    }
}
