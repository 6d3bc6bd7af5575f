/*
 * After a swipe record is created, stores it as the current record in the per-device cache that
 * BeatHeartAsync reads. The entry is keyed by the record's Code, which AuthAsync sets to the
 * device number. An existing entry keeps its heartbeat time and door state, while a missing one
 * starts with the current time and Closed.
 */
using System;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Records;
using Zalvotia.Ics.MixingValveAuth.Records.Ctos;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Zalvotia.Ics.MixingValveAuth.EventHandlers;

public class MixingValveAuthRecordLocalEventHandler
    : ILocalEventHandler<EntityCreatedEventData<MixingValveAuthRecord>>,
        ITransientDependency
{

    private readonly ICurrentTenant CurrentTenant;
    private readonly IDistributedCache<MixingValueAuthCurrentCto> CurrentCache;
    private readonly IObjectMapper<MixingValveAuthApplicationModule> ObjectMapper;


    public MixingValveAuthRecordLocalEventHandler(
        ICurrentTenant currentTenant, 
        IDistributedCache<MixingValueAuthCurrentCto> currentCache,
        IObjectMapper<MixingValveAuthApplicationModule> objectMapper)
    {
        CurrentTenant = currentTenant;
        CurrentCache = currentCache;
        ObjectMapper = objectMapper;
    }
    public async Task HandleEventAsync(EntityCreatedEventData<MixingValveAuthRecord> eventData)
    {
        var entity = eventData.Entity;
        string deviceNo = entity.Code;
        // Clearing the tenant makes the key match the one GetCurrentCacheAsync and
        // SetCurrentCacheAsync use, so a record inserted under a client's tenant is seen by the
        // heartbeat.
        using (CurrentTenant.Change(null))
        {
            var cache = await CurrentCache.GetAsync(deviceNo);
            if( cache == null)
            {
                cache = new MixingValueAuthCurrentCto
                {
                    BeatHeartTime = DateTime.Now,
                    DoorState = MixingValueAuthDoorState.Closed, // Default state
                };
            }
            // Each new record replaces the previous one, so an earlier session that never reported
            // closed is no longer tracked by heartbeats.
            cache.CurrentRecord = ObjectMapper.Map< MixingValveAuthRecord, MixingValveAuthRecordCto>(entity);
            // Uses the same 30-day absolute expiry as the heartbeat writes.
            await CurrentCache.SetAsync(deviceNo, cache, new DistributedCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) // Set cache expiration time
            });
        }
    }
}
