/*
 * Records card-swipe authorisations from mixing-valve devices and tracks each device's door
 * session through periodic heartbeats. AuthAsync finds the device's client, then looks for the
 * card on one of that client's doors under the client's tenant, and inserts a swipe record. The
 * entity-created handler then puts that record into the per-device cache entry. BeatHeartAsync
 * reads that entry, marks the cached record opened or closed in the database according to the
 * reported door state and time windows, and writes the refreshed entry back. Cache reads and
 * writes here and in the handler clear the tenant, so an entry is keyed by device number alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Records;
using Zalvotia.Ics.MixingValveAuth.Records.Ctos;
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Zalvotia.Ics.MixingValveAuth.Datas;

public partial class MixingValveAuthDataAppService : MixingValveAuthAppService, IMixingValveAuthDataAppService
{
    /// <summary>
    /// Same cache and entry type that MixingValveAuthRecordLocalEventHandler fills when a record is
    /// created, so both sides read and write one entry per device number.
    /// </summary>
    protected IDistributedCache<MixingValueAuthCurrentCto> CurrentCache => LazyServiceProvider.GetRequiredService<IDistributedCache<MixingValueAuthCurrentCto>>();

    /// <summary>
    /// Returns false only when no card with this code sits on a door of the device's client. A
    /// match inserts a record that is neither opened nor closed and has zero open seconds, which
    /// BeatHeartAsync later completes.
    /// </summary>
    public virtual async Task<bool> AuthAsync(string deviceNo, string cardNo)
    {
        // 查客户端
        var client = await GetClientEntityAsync(deviceNo);

        // The card lookup and the record insert run under the client's tenant so tenant filtering
        // matches the client's data; the previous tenant is restored when the block ends.
        using (CurrentTenant.Change(client.TenantId))
        {
            // 查下属卡
            var card = await CardRepository.FirstOrDefaultAsync(x=>x.Door!.ClientId == client.Id && x.Code == cardNo);
            if (card == null)
            {
                Logger.LogError("cardNo={0} not found!", cardNo);
                return false;
            }
            
            // 创建记录
            MixingValveAuthRecord record = ObjectMapper.
                Map<CreateMixingValveAuthRecordDto, MixingValveAuthRecord>(
                    new CreateMixingValveAuthRecordDto()
                    {
                        Code = deviceNo,
                        DoorId = card.DoorId,
                        CardNo = cardNo,
                        CardId = card.Id,
                        RecordType = MixingValueAuthRecordType.AuthSwipeCard,
                        IsOpened = false,
                        IsClosed = false,
                        OpenSeconds = 0,
                    });
            // 保存
            await RecordRepository.InsertAsync(record, autoSave: true);
            
            // 返回
            return true;
        }
    }

    /// <summary>
    /// 心跳
    /// </summary>
    /// <param name="deviceNo"></param>
    /// <param name="doorState">门状态：暂时混水开度>=95认为开</param>
    /// <param name="version">设备端版本</param>
    /// <returns></returns>
    public virtual async Task<UInt32> BeatHeartAsync(string deviceNo,MixingValueAuthDoorState doorState,UInt32 version)
    {
        Logger.LogInformation("BeatHeartAsync {0},{1},{2}",deviceNo,doorState,version);
        
        var client = await GetClientEntityAsync(deviceNo);
        // 检查&上报刷卡记录
        var currentCto = await GetCurrentCacheAsync(deviceNo);
        // Door transitions are recorded only once the cache holds a record for this device, that
        // is after a swipe was inserted and the created-event handler stored it.
        if (currentCto != null && currentCto.CurrentRecord != null)
        {
            // Failures while updating the record are logged and swallowed, so the heartbeat still
            // refreshes the cache and returns the version.
            try
            {
                using (CurrentTenant.Change(client.TenantId))
                {
                    // 开门：只有 “记录已存在，但记录未报告开门” 情况下才需要反馈，其他情况的开门状态都忽略就行了。
                    if (doorState == MixingValueAuthDoorState.Opened
                        && !currentCto.CurrentRecord.IsOpened)
                    {
                        // 只处理30秒内创建的记录
                        if (currentCto.CurrentRecord.CreationTime.AddSeconds(30) > DateTime.Now)
                        {
                            // Reached only when the Opened heartbeat comes within 30 seconds of
                            // record creation. For example, with a record created at 10:00:00, a
                            // beat at 10:00:25 marks it opened, while a first beat at 10:00:31
                            // leaves IsOpened false for good.
                            var rec = await RecordRepository.GetAsync(currentCto.CurrentRecord.Id);
                            // 记录开门时间 
                            rec.IsOpened = true;
                            rec.OpenTime = DateTime.Now;
                            rec = await RecordRepository.UpdateAsync(rec, autoSave: true);
                            // Replacing the cached copy with the saved entity sets IsOpened true
                            // in the cache, so later Opened beats skip this branch and the Closed
                            // branch becomes reachable.
                            currentCto.CurrentRecord = ObjectMapper.Map<MixingValveAuthRecord, MixingValveAuthRecordCto>(rec);
                        }
                    }
                    // 关门
                    else if (doorState == MixingValueAuthDoorState.Closed
                             && currentCto.CurrentRecord.IsOpened 
                             && !currentCto.CurrentRecord.IsClosed)
                    {
                        // 判断会话保持3小时
                        if (currentCto.CurrentRecord.CreationTime.AddHours(3) > DateTime.Now)
                        {
                            // 触发写库
                            var rec = await RecordRepository.GetAsync(currentCto.CurrentRecord.Id);
                            // Closing is accepted only while the record is under 3 hours old by
                            // creation time; after that the database record stays open.
                            rec.IsClosed = true;
                            rec.ClosedTime = DateTime.Now;
                            // OpenTime is always set together with IsOpened, which this branch
                            // requires. For example, opened at 10:00:10 and closed at 10:02:40
                            // gives 150; Convert.ToInt32 rounds fractional seconds to the nearest
                            // whole number.
                            rec.OpenSeconds = Convert.ToInt32( (rec.ClosedTime.Value-rec.OpenTime.Value).TotalSeconds );
                            rec = await RecordRepository.UpdateAsync(rec, autoSave: true);
                            // The cached record now has IsClosed true, so further Closed beats do
                            // nothing until a new swipe replaces CurrentRecord.
                            currentCto.CurrentRecord = ObjectMapper.Map<MixingValveAuthRecord, MixingValveAuthRecordCto>(rec);
                        }
                    }
                
                }
            }
            catch (Exception e)
            {
                Logger.LogError("异常：{0}", e.ToString());
            }
        }

        // With no cache entry yet, an empty one is created so the heartbeat time and door state
        // are still stored; its CurrentRecord stays null.
        if( currentCto == null )
        {
            // 设置默认值
            currentCto = new MixingValueAuthCurrentCto()
            {
            };
        }
        
        // 更新缓存
        currentCto.BeatHeartTime = DateTime.Now;
        currentCto.DoorState = doorState;
        // Persists any updated CurrentRecord together with the latest beat time and door state;
        // each beat restarts the 30-day expiry.
        await SetCurrentCacheAsync(deviceNo, currentCto);
        
        // 返回
        return client.Version;
    }

    /// <summary>
    /// Returns null when the device has no entry or it has expired.
    /// </summary>
    public virtual Task<MixingValueAuthCurrentCto?> GetCurrentCacheAsync(string deviceNo)
    {
        using (CurrentTenant.Change(null))
        {
            return CurrentCache.GetAsync(deviceNo);
        }
    }

    public virtual async Task SetCurrentCacheAsync(string deviceNo,MixingValueAuthCurrentCto cache)
    {
        using (CurrentTenant.Change(null))
        {
            await CurrentCache.SetAsync(deviceNo, cache, new DistributedCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) // Set cache expiration time
            });
        }
    }
}
