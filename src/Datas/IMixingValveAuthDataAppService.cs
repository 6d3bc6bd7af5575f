/*
 * Declares the data application service with no members beyond IApplicationService.
 */
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.MixingValveAuth.Datas;

public interface IMixingValveAuthDataAppService : IApplicationService
{
}
