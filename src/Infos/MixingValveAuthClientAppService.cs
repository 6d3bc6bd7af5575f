/*
 * Serves create, read, update and delete operations for mixing-valve auth clients through the ABP
 * CRUD base, with a permission policy for create, update and delete. List results get each
 * client's live state from a cache keyed by client code, read with no current tenant. A command to
 * a client is passed to each of its doors through the door service. GetStateAsync maps every
 * client's Id to that cached state.
 */
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Localization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.MixingValveAuth.Infos
{
    public class MixingValveAuthClientAppService : CrudAppService<MixingValveAuthClient,MixingValveAuthClientDto,Guid, MixingValveAuthClientGetListInput,CreateUpdateMixingValveAuthClientDto,CreateUpdateMixingValveAuthClientDto>, IMixingValveAuthClientAppService
    {
        /// <summary>
        /// Resolved from the lazy service provider each time the property is read.
        /// </summary>
        protected MixingValveAuthCacheManager CacheManager => LazyServiceProvider.GetRequiredService<MixingValveAuthCacheManager>() ;

        protected override string CreatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClient.Create";
        protected override string UpdatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClient.Update";
        protected override string DeletePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClient.Delete";

        public MixingValveAuthClientAppService(IMixingValveAuthClientRepository repository) : base(repository)
        {
            LocalizationResource = typeof(MixingValveAuthResource);
            ObjectMapperContext = typeof(MixingValveAuthApplicationModule);
        }
        protected override async Task<IQueryable<MixingValveAuthClient>> CreateFilteredQueryAsync(MixingValveAuthClientGetListInput input)
        {
            // A null, empty or whitespace filter adds no condition; otherwise the filter matches
            // either field as a substring, e.g. "A1" matches code "A1-03" or name "Gate A1".
            return    (await base.CreateFilteredQueryAsync(input)).WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x=> x.Code.Contains(input.Filter) || x.Name.Contains(input.Filter));
        }

        protected override async Task<List<MixingValveAuthClientDto>> MapToGetListOutputDtosAsync(List<MixingValveAuthClient> entities)
        {
            var dtos = ObjectMapper.Map<List<MixingValveAuthClient>, List<MixingValveAuthClientDto>>(entities);

            // Each client's state is read from the cache one at a time, in list order, with the
            // tenant cleared.
            using (CurrentTenant.Change(null))
            {
                foreach (var dto in dtos)
                {
                    var state = await GetCurrentCacheAsync(dto.Code);
                    dto.Current = state;
                }
            }

            return dtos;

        }

        public virtual async Task<ListResultDto<MixingValveAuthClientDto>> GetAllAsync()
        {
            // Loads every client without paging or filtering, then maps them through the override
            // above so each one carries its cached state.
            var clients = await Repository.GetListAsync();
            return new ListResultDto<MixingValveAuthClientDto>(
                await MapToGetListOutputDtosAsync(clients)
            );
        }

        public virtual async Task CommandAsync(Guid id, MixingValueAuthCommand command)
        {
            // Each door of the client gets the command through the door command, which checks,
            // sends and records it.
            var doorAppService = LazyServiceProvider.GetRequiredService<MixingValveAuthClientDoorAppService>();
            var doorRepository = LazyServiceProvider.GetRequiredService<IMixingValveAuthClientDoorRepository>();
            // Only this client's doors are loaded; a client with no doors receives nothing. Doors
            // are commanded in sequence, so an exception from one stops the doors after it.
            var doors = await doorRepository.AsyncExecuter.ToListAsync((await doorRepository.GetQueryableAsync()).Where(x => x.ClientId == id));
            foreach (var door in doors)
            {
                await doorAppService.CommandAsync(door.Id, command);
            }
        }

        public virtual async Task<Dictionary<Guid, MixingValueAuthCurrentCto>> GetStateAsync()
        {

            var all = await GetAllAsync();

            var states = new Dictionary<Guid, MixingValueAuthCurrentCto>();

            foreach (var dto in all.Items)
            {
                // Keyed by client Id; Add would throw if the same Id appeared twice.
                states.Add(dto.Id, dto.Current);

            }

            return states;
        }

        protected virtual async Task<MixingValueAuthCurrentCto> GetCurrentCacheAsync(string deviceNo) 
        {
            using (CurrentTenant.Change(null))
            {
                var result = await CacheManager.GetClientStateAsync( deviceNo);
                // When the cache has no entry, a state with BeatHeartTime set to DateTime.MinValue
                // is returned instead, so Current is never null.
                if (result == null) {
                    result = new MixingValueAuthCurrentCto() { BeatHeartTime = DateTime.MinValue };
                }
                return result;
            }

        }

    }
}
