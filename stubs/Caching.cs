// Stand-in for the unserved ABP package Volo.Abp.Caching: typed caches over the registered
// Microsoft IDistributedCache (memory). Values are stored as JSON, non-public setters included, and
// the key carries the current tenant, as ABP's keys do.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(TCacheKey key);

    Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory);

    Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options);

    Task RemoveAsync(TCacheKey key);
}

public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class;

public class DistributedCache<TCacheItem, TCacheKey>(IDistributedCache cache, ICurrentTenant currentTenant)
    : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    foreach (var property in info.Properties.Where(p => p.Set == null))
                    {
                        var setter = (property.AttributeProvider as PropertyInfo)?.GetSetMethod(true);
                        if (setter != null)
                        {
                            property.Set = (obj, value) => setter.Invoke(obj, [value]);
                        }
                    }
                }
            }
        }
    };

    // Each call reads the tenant before its first await, so a caller's tenant change covers it.
    protected virtual string NormalizeKey(TCacheKey key) => $"t:{currentTenant.Id},c:{typeof(TCacheItem).FullName},k:{key}";

    public virtual async Task<TCacheItem?> GetAsync(TCacheKey key)
    {
        var json = await cache.GetStringAsync(NormalizeKey(key));
        return json == null ? null : JsonSerializer.Deserialize<TCacheItem>(json, JsonOptions);
    }

    public virtual async Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory)
    {
        var normalizedKey = NormalizeKey(key);
        var json = await cache.GetStringAsync(normalizedKey);
        if (json != null)
        {
            return JsonSerializer.Deserialize<TCacheItem>(json, JsonOptions);
        }
        // Unlike ABP, no lock guards this path, so concurrent misses on one key can each run the
        // factory; the value is also stored with no entry options, where ABP applies a 20-minute
        // sliding expiration by default.
        var value = await factory();
        await cache.SetStringAsync(normalizedKey, JsonSerializer.Serialize(value, JsonOptions));
        return value;
    }

    public virtual Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options)
    {
        return cache.SetStringAsync(NormalizeKey(key), JsonSerializer.Serialize(value, JsonOptions), options);
    }

    public virtual Task RemoveAsync(TCacheKey key) => cache.RemoveAsync(NormalizeKey(key));
}

public class DistributedCache<TCacheItem>(IDistributedCache cache, ICurrentTenant currentTenant)
    : DistributedCache<TCacheItem, string>(cache, currentTenant), IDistributedCache<TCacheItem> where TCacheItem : class;
