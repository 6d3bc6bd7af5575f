/*
 * Registers the module's dependencies and sets AutoMapper as the object mapper, loading the
 * profiles found in this module's assembly.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.MixingValveAuth;

[DependsOn(
    typeof(MixingValveAuthDomainModule),
    typeof(MixingValveAuthApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule))]
public class MixingValveAuthApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<MixingValveAuthApplicationModule>();
        // With validate: true, every map is checked when the application starts, so an unmapped
        // member fails startup instead of a later call.
        Configure<AbpAutoMapperOptions>(options => { options.AddMaps<MixingValveAuthApplicationModule>(validate: true); });
    }
}
