/*
 * Reacts to each create, update or delete of a client card. It drops the cached door entry for
 * that card, then loads the owning client and sets its Version to the current Unix time in
 * seconds. A card with no Door is only logged.
 */
using System;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Datas.Etos;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;

namespace Zalvotia.Ics.MixingValveAuth.EventHandlers;

/// <summary>
/// 客户端卡变更
/// </summary>
public class MixingValveAuthClientCardLocalEventHandler :
    ILocalEventHandler<EntityChangedEventData<MixingValveAuthClientCard>>,
    ITransientDependency
{
    
    private readonly ILogger<MixingValveAuthClientCardLocalEventHandler> Logger;
    
    private readonly IMixingValveAuthClientRepository ClientRepository;
    
    private readonly MixingValveAuthCacheManager CacheManager;

    public MixingValveAuthClientCardLocalEventHandler(ILogger<MixingValveAuthClientCardLocalEventHandler> logger,
        IMixingValveAuthClientRepository clientRepository, MixingValveAuthCacheManager cacheManager)
    {
        Logger = logger;
        ClientRepository = clientRepository;
        CacheManager = cacheManager;
    }
    
    public async Task HandleEventAsync(EntityChangedEventData<MixingValveAuthClientCard> eventData)
    {
        var entity = eventData.Entity;
        Logger.LogInformation("MixingValveAuthClientCardLocalEventHandler.HandleEventAsync {0} {1}",entity.Id,entity.LastModificationTime);
        // Without a loaded Door there is no ClientId to key the cache or find the client, so the
        // handler stops after logging.
        if (entity.Door == null)
            return;
        // The cache entry is keyed by the door's client id together with the card code.
        await CacheManager.RemoveClientDoorAsync(entity.Door.ClientId, entity.Code);
        var client= await ClientRepository.GetAsync(entity.Door.ClientId,true);
        // Two card changes 100 seconds apart give Versions 100 apart, and changes within the same
        // second give the same Version.
        client.Version = Convert.ToUInt32(DateTimeOffset.Now.ToUnixTimeSeconds());
    }
}
