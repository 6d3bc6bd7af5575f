// Stand-in for the unserved ABP packages Volo.Abp.AutoMapper and Volo.Abp.ObjectMapping: the object
// mappers hand on to one AutoMapper mapper made from the profiles that modules add; a validated
// profile that leaves a member unmapped fails the application's start.
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);

        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public interface IObjectMapper<TContext> : IObjectMapper;
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<(Type Profile, bool Validate)> Profiles { get; } = [];

        public void AddMaps<TModule>(bool validate = false)
        {
            Profiles.AddRange(typeof(TModule).Assembly.GetTypes()
                .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (t, validate)));
        }
    }

    public class AutoMapperObjectMapper(IMapper mapper) : IObjectMapper
    {
        /// <summary>
        /// Unlike ABP's object mapper, which first looks for a registered mapper for the exact
        /// source and destination pair, this stub hands every call straight to AutoMapper.
        /// </summary>
        public TDestination Map<TSource, TDestination>(TSource source) => mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => mapper.Map(source, destination);
    }

    public class AutoMapperObjectMapper<TContext>(IMapper mapper) : AutoMapperObjectMapper(mapper), IObjectMapper<TContext>;

    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMapper>(provider =>
            {
                var profiles = provider.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value.Profiles;
                var configuration = new MapperConfiguration(cfg => profiles.ForEach(p => cfg.AddProfile(p.Profile)));
                foreach (var profile in profiles.Where(p => p.Validate))
                {
                    configuration.Internal().AssertConfigurationIsValid(profile.Profile.FullName!);
                }
                return configuration.CreateMapper();
            });
            context.Services.AddTransient<IObjectMapper, AutoMapperObjectMapper>();
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            context.ServiceProvider.GetRequiredService<IMapper>();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            return services.AddTransient<IObjectMapper<TContext>, AutoMapperObjectMapper<TContext>>();
        }
    }
}
