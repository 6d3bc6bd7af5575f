// Stand-in for the unserved ABP packages Volo.Abp.Ddd.Application and .Contracts: application
// services and their transfer objects, with the members this project uses. The module also
// registers what the other stand-ins need. There is no property injection without Autofac, so
// each application service the container makes gets the lazy provider of the scope it is made in.
// Policies are checked through the permission checker of Authorization.cs.
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // ABP registers the memory cache and the typed caches in its caching module, not in
            // the application module; in this stub they come with this module.
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            context.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (!descriptor.IsKeyedService && descriptor.ImplementationType is { } type && typeof(Services.ApplicationService).IsAssignableFrom(type))
                {
                    services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, provider =>
                    {
                        var service = (Services.ApplicationService)ActivatorUtilities.CreateInstance(provider, type);
                        service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                        return service;
                    }, descriptor.Lifetime);
                }
            }
        }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class EntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    public class ListResultDto<T>(IReadOnlyList<T> items)
    {
        public IReadOnlyList<T> Items { get; } = items;
    }

    public class PagedResultDto<T>(long totalCount, IReadOnlyList<T> items) : ListResultDto<T>(items)
    {
        public long TotalCount { get; } = totalCount;
    }

    public class PagedAndSortedResultRequestDto
    {
        public string? Sorting { get; set; }

        public int SkipCount { get; set; }

        /// <summary>
        /// Unlike ABP, nothing here bounds MaxResultCount or SkipCount; ABP rejects a
        /// MaxResultCount above its maximum, 1000 by default.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService;

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? LocalizationResource { get; set; }

        /// <summary>The module whose object mapper <see cref="ObjectMapper"/> uses; the default mapper when null.</summary>
        protected Type? ObjectMapperContext { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetService<IObjectMapper>(provider => ObjectMapperContext == null
            ? provider.GetRequiredService<IObjectMapper>()
            : provider.GetRequiredService(typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext)));

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

        protected IDataFilter DataFilter => LazyServiceProvider.LazyGetRequiredService<IDataFilter>();

        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(provider =>
            provider.GetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);

        protected virtual async Task CheckPolicyAsync(string? policyName)
        {
            if (!policyName.IsNullOrEmpty() && !await LazyServiceProvider.LazyGetRequiredService<IPermissionChecker>().IsGrantedAsync(policyName!))
            {
                throw new AbpAuthorizationException($"Authorization failed: {policyName} is not granted.");
            }
        }
    }

    public abstract class ReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput>(IRepository<TEntity, TKey> repository)
        : ApplicationService
        where TEntity : Entity<TKey>
        where TGetListInput : PagedAndSortedResultRequestDto
    {
        protected IRepository<TEntity, TKey> Repository { get; } = repository;

        protected virtual string? GetPolicyName { get; set; }

        protected virtual string? GetListPolicyName { get; set; }

        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            await CheckPolicyAsync(GetPolicyName);
            return ObjectMapper.Map<TEntity, TEntityDto>(await Repository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckPolicyAsync(GetListPolicyName);
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = await Repository.AsyncExecuter.CountAsync(query);
            // Without a sorting the newest come first, as ABP sorts entities that have a creation time.
            query = query.OrderBy(input.Sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : input.Sorting!);
            var entities = await Repository.AsyncExecuter.ToListAsync(query.Skip(input.SkipCount).Take(input.MaxResultCount));
            return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(entities));
        }

        protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input)
        {
            return await Repository.GetQueryableAsync();
        }

        protected virtual Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities)
        {
            return Task.FromResult(ObjectMapper.Map<List<TEntity>, List<TEntityDto>>(entities));
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>(IRepository<TEntity, TKey> repository)
        : ReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput>(repository)
        where TEntity : Entity<TKey>
        where TGetListInput : PagedAndSortedResultRequestDto
    {
        protected virtual string? CreatePolicyName { get; set; }

        protected virtual string? UpdatePolicyName { get; set; }

        protected virtual string? DeletePolicyName { get; set; }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            // Unlike ABP's CrudAppService, which sets a multi-tenant entity's TenantId from the
            // current tenant before insert, this stub leaves TenantId as the mapping leaves it.
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            await Repository.InsertAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = await Repository.GetAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id, autoSave: true);
        }
    }
}
