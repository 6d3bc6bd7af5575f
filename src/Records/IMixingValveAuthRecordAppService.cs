/*
 * Declares the record application service with no members beyond IApplicationService.
 */
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.MixingValveAuth.Records;

public interface IMixingValveAuthRecordAppService : IApplicationService
{
}
