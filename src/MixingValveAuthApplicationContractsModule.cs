/*
 * Declares an ABP module with no configuration of its own.
 */
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.MixingValveAuth;

public class MixingValveAuthApplicationContractsModule : AbpModule
{
}
