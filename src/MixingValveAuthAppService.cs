/*
 * Base class for this module's application services; it sets the localization resource and
 * object-mapper context that derived services use.
 */
using Zalvotia.Ics.MixingValveAuth.Localization;
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.MixingValveAuth;

public abstract class MixingValveAuthAppService : ApplicationService
{
    protected MixingValveAuthAppService()
    {
        LocalizationResource = typeof(MixingValveAuthResource);
        ObjectMapperContext = typeof(MixingValveAuthApplicationModule);
    }
}
