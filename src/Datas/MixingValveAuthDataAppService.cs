/*
 * Keeps the live state of mixing-valve devices and doors in a distributed cache and loads device
 * records for callers whose tenant may differ from the device's. Device state is keyed by device
 * number and door state by door ID, and each setter writes the entry that its matching getter
 * reads. Device lookups by number go through the repository's cache and raise a user-facing error
 * when nothing is found. Lookups by ID ignore the tenant filter. Both lookups return a DTO through
 * MapToDto. Services other than the client repository are resolved from the lazy service provider
 * each time their property is read.
 */
using System;
using Volo.Abp;
using Volo.Abp.Uow;
using Volo.Abp.Json;
using Volo.Abp.Caching;
using Volo.Abp.MultiTenancy;
using System.Threading.Tasks;
using Volo.Abp.ObjectMapping;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Records;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvotia.Ics.MixingValveAuth.Datas
{
    public partial class MixingValveAuthDataAppService(
        IMixingValveAuthClientRepository clientRepository) :
        MixingValveAuthAppService, IMixingValveAuthDataAppService
    {
        /// <summary>
        /// 设备仓储
        /// </summary>
        protected readonly IMixingValveAuthClientRepository ClientRepository = clientRepository;
        /// <summary>
        /// 序列化
        /// </summary>
        protected IJsonSerializer JsonSerializer => LazyServiceProvider.GetRequiredService<IJsonSerializer>();
        /// <summary>
        /// 设备状态缓存
        /// </summary>
        protected IDistributedCache<MixingValueAuthCurrentCto> ClientStateCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValueAuthCurrentCto>>();
        /// <summary>
        /// 门禁状态缓存
        /// </summary>
        protected IDistributedCache<MixingValueAuthDoorCurrentCto, Guid> DoorStateCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValueAuthDoorCurrentCto, Guid>>();
        /// <summary>
        /// 卡号状态
        /// </summary>
        protected IMixingValveAuthClientCardRepository CardRepository => LazyServiceProvider.GetRequiredService<IMixingValveAuthClientCardRepository>();
        /// <summary>
        /// 记录
        /// </summary>
        protected IMixingValveAuthRecordRepository RecordRepository => LazyServiceProvider.GetRequiredService<IMixingValveAuthRecordRepository>();

        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <param name="deviceNo"></param>
        /// <returns></returns>
        public virtual Task<MixingValueAuthCurrentCto> GetClientStateAsync(string deviceNo)
        {
            // Clearing the current tenant means the tenant of the caller has no part in reading
            // the entry, so a device's state is found whichever tenant asks.
            using var _ = CurrentTenant.Change(null);
            // Returns null when no entry exists for this device number or the entry has expired.
            return ClientStateCache.GetAsync(deviceNo);
        }
        /// <summary>
        /// 设置设备状态
        /// </summary>
        /// <param name="deviceNo"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        [UnitOfWork(true)]
        public virtual async Task SetClientStateAsync(string deviceNo, MixingValueAuthCurrentCto cache)
        {
            // Writes under the same tenant-free context as GetClientStateAsync so that the getter
            // reads the entry stored here.
            using var _ = CurrentTenant.Change(null);
            // The entry expires 30 days after its last write, so any device that reports within
            // that time keeps its state.
            await ClientStateCache.SetAsync(deviceNo, cache, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30),
            });
        }

        /// <summary>
        /// 获取门禁状态
        /// </summary>
        /// <param name="doorId"></param>
        /// <returns></returns>
        public virtual Task<MixingValueAuthDoorCurrentCto> GetDoorStateAsync(Guid doorId)
        {
            // Door state uses the same tenant-free context as device state and is keyed by the
            // door's Guid.
            using var _ = CurrentTenant.Change(null);
            return DoorStateCache.GetAsync(doorId);
        }
        /// <summary>
        /// Stores a door's current state, and GetDoorStateAsync reads it back under the same key.
        /// </summary>
        public virtual async Task SetDoorStateAsync(Guid doorId, MixingValueAuthDoorCurrentCto cache)
        {
            using var _ = CurrentTenant.Change(null);
            // As with device state, each write resets the 30-day expiry.
            await DoorStateCache.SetAsync(doorId, cache, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30),
            });
        }

        /// <summary>
        /// 获取设备实体
        /// </summary>
        /// <returns></returns>
        [UnitOfWork(true)]
        public virtual async Task<MixingValveAuthClient> GetClientEntityAsync(string deviceNo)
        {
            // A null from the repository lookup becomes a UserFriendlyException that names the
            // device number, so callers never receive a null entity.
            return await ClientRepository.GetCacheAsync(deviceNo)
                ?? throw new UserFriendlyException($"设备号不存在：{deviceNo}");
        }

        /// <summary>
        /// 根据设备号获取设备信息
        /// </summary>
        /// <returns></returns>
        public virtual async Task<MixingValveAuthClientDto> GetClientAsync(string deviceNo)
        {
            // An unknown device number throws here and is never mapped.
            var client = await GetClientEntityAsync(deviceNo);
            return MapToDto(client);
        }

        /// <summary>
        /// 根据ID获取设备信息
        /// </summary>
        /// <returns></returns>
        public virtual async Task<MixingValveAuthClientDto> GetClientAsync(Guid clientId)
        {
            // Turning off the multi-tenant filter lets a client from any tenant be found by its
            // ID. The filter comes back when the method returns.
            using var _ = DataFilter.Disable<IMultiTenant>();
            // The ABP repository's GetAsync throws EntityNotFoundException if no client has this
            // ID.
            var client = await ClientRepository.GetAsync(clientId);
            return MapToDto(client);
        }

        /// <summary>
        /// 映射为数据传输对象
        /// </summary>
        /// <param name="entity">设备实体</param>
        /// <returns>设备数据传输对象</returns>
        protected virtual MixingValveAuthClientDto MapToDto(MixingValveAuthClient entity)
        {
            // Both GetClientAsync overloads use this mapping. Because it is virtual, a subclass
            // can change the DTO they return.
            return ObjectMapper.Map<MixingValveAuthClient, MixingValveAuthClientDto>(entity);
        }
    }
}
