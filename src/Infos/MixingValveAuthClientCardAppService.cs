/*
 * Provides create, read, update, delete and list operations for mixing-valve client cards through
 * the ABP CRUD base service and the injected repository. Listing narrows the repository query by
 * the optional input fields before the base class sorts and pages it.
 */
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.MixingValveAuth.Infos
{
    /// <summary>
    /// 混水阀客户端卡片管理应用服务
    /// </summary>
    public class MixingValveAuthClientCardAppService : CrudAppService<MixingValveAuthClientCard, MixingValveAuthClientCardDto, Guid, MixingValveAuthClientCardGetListInput, CreateMixingValveAuthClientCardDto, UpdateMixingValveAuthClientCardDto>, IMixingValveAuthClientCardAppService
    {
        /// <summary>
        /// Permission names the base class checks before create, update and delete; no read policy
        /// is set here.
        /// </summary>
        protected override string CreatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientCard.Create";
        protected override string UpdatePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientCard.Update";
        protected override string DeletePolicyName { get; set; } = "MixingValveAuth.MixingValveAuthClientCard.Delete";

        public MixingValveAuthClientCardAppService(IMixingValveAuthClientCardRepository repository) : base(repository)
        {
        }

        protected override async Task<IQueryable<MixingValveAuthClientCard>> CreateFilteredQueryAsync(MixingValveAuthClientCardGetListInput input)
        {
            // Each WhereIf applies only when its input is given, so an empty input returns every
            // card, and given conditions combine with AND. Cards without a door never match a
            // ClientId filter.
            return (await Repository.WithDetailsAsync())
                .WhereIf(input.ClientId.HasValue, x => x.Door != null && x.Door.ClientId == input.ClientId)
                .WhereIf(input.DoorId.HasValue, x => x.DoorId == input.DoorId)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Filter) || x.Name.Contains(input.Filter))
                .WhereIf(!input.Code.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Code))
                .WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name));
        }
    }
}
