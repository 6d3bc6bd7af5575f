/*
 * Provides read-through distributed caches for authorization clients and their doors, plus stores
 * for the latest client state and door heartbeat. Every method switches to the host tenant so that
 * cache keys are shared by all tenants. Misses are loaded with the tenant filter off. A lookup
 * that finds nothing caches a placeholder and returns null, so a record added later is only seen
 * after the matching Remove method clears its key. Services are resolved from the lazy provider
 * each time a property is read.
 */
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.MixingValveAuth;

public class MixingValveAuthCacheManager : MixingValveAuthAppService
{
    #region 授权客户端
    protected IMixingValveAuthClientRepository ClientRepository => LazyServiceProvider.GetRequiredService<IMixingValveAuthClientRepository>();

    protected IDistributedCache<MixingValveAuthClientDto> ClientCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValveAuthClientDto>>();

    protected IDistributedCache<MixingValveAuthClient> ClientEntityCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValveAuthClient>>();

    public virtual async Task<MixingValveAuthClient?> GetClientEntityAsync(string code)
    {
        // With no current tenant, the cache key carries no tenant part, so one entry serves
        // callers from every tenant.
        using (CurrentTenant.Change(null))
        {
            var val = await ClientEntityCache.GetOrAddAsync(code, async () =>
            {
                // The tenant filter is disabled so the code is matched against the clients of all
                // tenants.
                using (DataFilter.Disable<IMultiTenant>())
                {
                    var entity = await ClientRepository.FirstOrDefaultAsync(x => x.Code == code);
                    // A miss is cached as well, so repeated lookups of an unknown code skip the
                    // database until the key is removed.
                    return entity ?? MixingValveAuthClient.GetDefault(code);
                }
            });

            // 说明设置过默认值
            if (val != null && val.Id == Guid.Empty)
            {
                return null;
            }

            return val;
        }
    }

    /// <summary>
    /// Runs the same lookup as GetClientEntityAsync and maps the result to a DTO whose Current
    /// stays at its default.
    /// </summary>
    public virtual async Task<MixingValveAuthClientDto?> GetClientAsync(string code)
    {
        var val = await GetClientEntityAsync(code);
        if (val == null)
        {
            return null;
        }

        return ObjectMapper.Map<MixingValveAuthClient, MixingValveAuthClientDto>(val);
    }

    public virtual async Task RemoveClientAsync(string code)
    {
        // Clears only the entity entry for this code, which makes the next GetClientEntityAsync
        // reload it from the database.
        using (CurrentTenant.Change(null))
        {
            await ClientEntityCache.RemoveAsync(code);
        }
    }
    #endregion

    #region 授权门禁
    protected IMixingValveAuthClientDoorRepository DoorRepository => LazyServiceProvider.GetRequiredService<IMixingValveAuthClientDoorRepository>();

    protected IDistributedCache<MixingValveAuthClientDoorDto> ClientDoorCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValveAuthClientDoorDto>>();

    /// <summary>
    /// Keys take the form "{clientId}:{doorNum}". For example, door 3 of a client gives
    /// "&lt;clientId&gt;:3".
    /// </summary>
    private string FormatClientDoorCacheKey(Guid clientId, byte doorNum)
    {
        return $"{clientId}:{doorNum}";
    }

    public virtual async Task<MixingValveAuthClientDoorDto?> GetClientDoorAsync(Guid clientId, byte doorNum)
    {
        using (CurrentTenant.Change(null))
        {
            var cacheKey = FormatClientDoorCacheKey(clientId, doorNum);
            var val = await ClientDoorCache.GetOrAddAsync(cacheKey, async () => {
                using (DataFilter.Disable<IMultiTenant>())
                {
                    var entity = await DoorRepository.FirstOrDefaultAsync(x => x.ClientId == clientId && x.Num == doorNum);
                    // A missing door is cached as an empty DTO, which the ClientId check below
                    // turns into null.
                    return entity != null ? ObjectMapper.Map<MixingValveAuthClientDoor, MixingValveAuthClientDoorDto>(entity) : new MixingValveAuthClientDoorDto();
                }
            });

            // 说明设置过默认值
            if (val != null && val.ClientId == Guid.Empty)
            {
                return null;
            }

            return val;
        }
    }

    public virtual async Task RemoveClientDoorAsync(Guid clientId, byte doorNum)
    {
        using (CurrentTenant.Change(null))
        {
            var cacheKey = FormatClientDoorCacheKey(clientId, doorNum);
            await ClientDoorCache.RemoveAsync(cacheKey);
        }
    }

    /// <summary>
    /// Builds the key with code in place of the door number, so it only removes an entry when code
    /// is that number's text, such as "3" for door 3.
    /// </summary>
    public virtual async Task RemoveClientDoorAsync(Guid clientId, string code)
    {
        using (CurrentTenant.Change(null))
        {
            var cacheKey = $"{clientId}:{code}";
            await ClientDoorCache.RemoveAsync(cacheKey);
        }
    }
    #endregion

    #region 授权客户端最新状态
    protected IDistributedCache<MixingValueAuthCurrentCto> ClientStateCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValueAuthCurrentCto>>();

    public virtual async Task<MixingValueAuthCurrentCto> GetClientStateAsync(string deviceNo)
    {
        using (CurrentTenant.Change(null))
        {
            // The first read of an unknown device stores and returns an empty state. That entry
            // uses the cache's default options, not the 30-day expiry set below.
            return await ClientStateCache.GetOrAddAsync(deviceNo, () => Task.FromResult(new MixingValueAuthCurrentCto())) ?? new MixingValueAuthCurrentCto();
        }
    }

    public virtual async Task SetClientStateAsync(string deviceNo, MixingValueAuthCurrentCto cache)
    {
        using (CurrentTenant.Change(null))
        {
            // Each set restarts the 30-day absolute expiry. If an entry is not refreshed within
            // that time, it drops out and reads start empty again.
            await ClientStateCache.SetAsync(deviceNo, cache, new DistributedCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30),
            });
        }
    }
    #endregion

    #region 授权门禁最新心跳
    /// <summary>
    /// This cache is keyed directly by the door Id rather than by a string.
    /// </summary>
    protected IDistributedCache<MixingValueAuthDoorCurrentCto, Guid> DoorStateCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValueAuthDoorCurrentCto, Guid>>();

    public virtual Task<MixingValueAuthDoorCurrentCto> GetDoorStateAsync(Guid doorId)
    {
        using (CurrentTenant.Change(null))
        {
            // Unlike the other readers, nothing is added on a miss, so callers get null until
            // SetDoorStateAsync has stored a heartbeat for this door.
            return DoorStateCache.GetAsync(doorId);
        }
    }

    public virtual async Task SetDoorStateAsync(Guid doorId, MixingValueAuthDoorCurrentCto cache)
    {
        using (CurrentTenant.Change(null))
        {
            // Uses the same 30-day absolute expiry as the client state, restarted on each
            // heartbeat written.
            await DoorStateCache.SetAsync(doorId, cache, new DistributedCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30),
            });
        }
    }
    #endregion
}
