using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

public interface IMixingValveAuthClientRepository : IRepository<MixingValveAuthClient, Guid>
{
    /// <summary>
    /// The client of any tenant with that code, from the client cache; null when there is none.
    /// </summary>
    Task<MixingValveAuthClient?> GetCacheAsync(string code);
}
