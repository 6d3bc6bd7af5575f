// Stand-in for the unserved ABP package Volo.Abp.EntityFrameworkCore, with what ABP's unit of work
// gives the project on save: audit times, the tenant of new entities, the tenant filter, and the
// entity events handed to the local event handlers of the scope before anything is written.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore;

public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options, IServiceProvider serviceProvider)
    : DbContext(options) where TDbContext : DbContext
{
    protected IServiceProvider ServiceProvider { get; } = serviceProvider;

    protected Guid? CurrentTenantId => ServiceProvider.GetRequiredService<ICurrentTenant>().Id;

    protected bool IsMultiTenantFilterEnabled => ServiceProvider.GetRequiredService<IDataFilter>().IsEnabled<IMultiTenant>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        var filter = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(FilterByTenant), BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(IMultiTenant).IsAssignableFrom(t.ClrType)).ToList())
        {
            filter.MakeGenericMethod(entityType.ClrType).Invoke(this, [modelBuilder]);
        }
    }

    protected void FilterByTenant<TEntity>(ModelBuilder modelBuilder) where TEntity : class
    {
        modelBuilder.Entity<TEntity>().HasQueryFilter(e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
    }

    /// <summary>
    /// Handlers run until no entity is left without its event; what they change is saved with the
    /// rest, and a handler that throws leaves nothing saved.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var published = new HashSet<object>();
        List<EntityEntry> entries;
        while ((entries = ChangeTracker.Entries()
                   .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted && published.Add(e.Entity))
                   .ToList()).Count > 0)
        {
            foreach (var entry in entries)
            {
                ApplyAbpConcepts(entry);
                // This stub loads every unloaded reference of each changed entry before its
                // handlers run; ABP's save does not load navigations.
                foreach (var reference in entry.References.Where(r => !r.IsLoaded))
                {
                    await reference.LoadAsync(cancellationToken);
                }
                await PublishEntityEventAsync(entry);
            }
        }
        return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void ApplyAbpConcepts(EntityEntry entry)
    {
        if (entry.State == EntityState.Added)
        {
            if (entry.Entity is IAuditedObject audited)
            {
                if (audited.CreationTime == default)
                {
                    audited.CreationTime = DateTime.Now;
                }
                audited.CreatorId ??= ServiceProvider.GetRequiredService<ICurrentUser>().Id;
            }
            if (entry.Entity is IMultiTenant { TenantId: null })
            {
                entry.Property(nameof(IMultiTenant.TenantId)).CurrentValue = CurrentTenantId;
            }
        }
        else if (entry.State == EntityState.Modified && entry.Entity is IAuditedObject audited)
        {
            audited.LastModificationTime = DateTime.Now;
        }
    }

    private async Task PublishEntityEventAsync(EntityEntry entry)
    {
        // Modified and deleted entries both raise the base EntityChangedEventData here, where ABP
        // raises EntityUpdatedEventData or EntityDeletedEventData, both of which derive from it.
        var eventType = (entry.State == EntityState.Added ? typeof(EntityCreatedEventData<>) : typeof(EntityChangedEventData<>))
            .MakeGenericType(entry.Entity.GetType());
        var eventData = Activator.CreateInstance(eventType, entry.Entity)!;
        // A handler of a base event type also gets the derived events, as ABP's event bus does.
        for (var type = eventType; type != typeof(object); type = type.BaseType!)
        {
            var handlerType = typeof(ILocalEventHandler<>).MakeGenericType(type);
            foreach (var handler in ServiceProvider.GetServices(handlerType))
            {
                await (Task)handlerType.GetMethod(nameof(ILocalEventHandler<object>.HandleEventAsync))!.Invoke(handler, [eventData])!;
            }
        }
    }
}

public abstract class EfCoreRepository<TDbContext, TEntity, TKey>(TDbContext dbContext)
    : IRepository<TEntity, TKey>, ITransientDependency
    where TDbContext : DbContext
    where TEntity : Entity<TKey>
{
    protected TDbContext DbContext { get; } = dbContext;

    public IAsyncQueryableExecuter AsyncExecuter { get; } = new EfCoreAsyncQueryableExecuter();

    public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());

    /// <summary>
    /// This stub returns the plain queryable; ABP applies the default details configured for the
    /// entity, when one is configured.
    /// </summary>
    public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

    public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true)
    {
        return await FindAsync(id, includeDetails) ?? throw new EntityNotFoundException(typeof(TEntity), id);
    }

    protected virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails)
    {
        var entity = Expression.Parameter(typeof(TEntity));
        var hasId = Expression.Lambda<Func<TEntity, bool>>(
            Expression.Equal(Expression.Property(entity, nameof(Entity<TKey>.Id)), Expression.Constant(id, typeof(TKey))), entity);
        return await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).FirstOrDefaultAsync(hasId);
    }

    public virtual async Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(predicate);
    }

    public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false)
    {
        return await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).ToListAsync();
    }

    public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
    {
        DbContext.Add(entity);
        await SaveIfAsync(autoSave);
        return entity;
    }

    public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
    {
        if (DbContext.Entry(entity).State == EntityState.Detached)
        {
            DbContext.Update(entity);
        }
        await SaveIfAsync(autoSave);
        return entity;
    }

    public virtual async Task DeleteAsync(TKey id, bool autoSave = false)
    {
        var entity = await FindAsync(id, true);
        if (entity != null)
        {
            DbContext.Remove(entity);
            await SaveIfAsync(autoSave);
        }
    }

    private async Task SaveIfAsync(bool autoSave)
    {
        if (autoSave)
        {
            await DbContext.SaveChangesAsync();
        }
    }
}

public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter
{
    public Task<bool> AnyAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.AnyAsync(queryable);

    public Task<int> CountAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.CountAsync(queryable);

    public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.ToListAsync(queryable);
}
