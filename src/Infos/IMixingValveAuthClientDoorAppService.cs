/*
 * Declares the door application service with no members beyond IApplicationService.
 */
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.MixingValveAuth.Infos;

public interface IMixingValveAuthClientDoorAppService : IApplicationService
{
}
