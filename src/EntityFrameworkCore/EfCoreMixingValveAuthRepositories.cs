/*
 * Provides EF Core repositories for clients, doors, cards and records on MixingValveAuthDbContext.
 * The client repository adds GetCacheAsync, which hands the code to MixingValveAuthCacheManager
 * rather than querying the context itself. The door and card repositories override
 * WithDetailsAsync so detail queries also load each door's client and each card's door. The record
 * repository adds nothing to its base.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Records;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Zalvotia.Ics.MixingValveAuth.EntityFrameworkCore;

public class EfCoreMixingValveAuthClientRepository(MixingValveAuthDbContext dbContext, MixingValveAuthCacheManager cacheManager)
    : EfCoreRepository<MixingValveAuthDbContext, MixingValveAuthClient, Guid>(dbContext), IMixingValveAuthClientRepository
{
    public virtual Task<MixingValveAuthClient?> GetCacheAsync(string code)
    {
        return cacheManager.GetClientEntityAsync(code);
    }
}

public class EfCoreMixingValveAuthClientDoorRepository(MixingValveAuthDbContext dbContext)
    : EfCoreRepository<MixingValveAuthDbContext, MixingValveAuthClientDoor, Guid>(dbContext), IMixingValveAuthClientDoorRepository
{
    public override async Task<IQueryable<MixingValveAuthClientDoor>> WithDetailsAsync()
    {
        // Include loads Client in the same query; the context turns on no lazy loading, so without
        // it Client would stay null.
        return (await GetQueryableAsync()).Include(x => x.Client);
    }
}

public class EfCoreMixingValveAuthClientCardRepository(MixingValveAuthDbContext dbContext)
    : EfCoreRepository<MixingValveAuthDbContext, MixingValveAuthClientCard, Guid>(dbContext), IMixingValveAuthClientCardRepository
{
    public override async Task<IQueryable<MixingValveAuthClientCard>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Door);
    }
}

public class EfCoreMixingValveAuthRecordRepository(MixingValveAuthDbContext dbContext)
    : EfCoreRepository<MixingValveAuthDbContext, MixingValveAuthRecord, Guid>(dbContext), IMixingValveAuthRecordRepository
{
}
