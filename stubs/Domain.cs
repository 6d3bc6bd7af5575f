// Stand-in for the unserved ABP package Volo.Abp.Ddd.Domain (entities, entity events,
// repositories): the members this project uses. The EF Core side is in EntityFrameworkCore.cs.
using System.Linq.Expressions;
using Volo.Abp.Auditing;
using Volo.Abp.Linq;

namespace Volo.Abp.Auditing
{
    public interface IAuditedObject
    {
        DateTime CreationTime { get; set; }

        Guid? CreatorId { get; set; }

        DateTime? LastModificationTime { get; set; }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;
    }

    public class EntityNotFoundException(Type entityType, object? id)
        : AbpException($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    /// <summary>
    /// ABP's AuditedAggregateRoot also carries the last modifier's id, a concurrency stamp and
    /// extra properties; this stub has only the creation time, the creator and the last
    /// modification time.
    /// </summary>
    public abstract class AuditedAggregateRoot<TKey> : Entity<TKey>, IAuditedObject
    {
        public virtual DateTime CreationTime { get; set; }

        public virtual Guid? CreatorId { get; set; }

        public virtual DateTime? LastModificationTime { get; set; }
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    /// <summary>Raised for a created, updated or deleted entity.</summary>
    public class EntityChangedEventData<TEntity>(TEntity entity)
    {
        public TEntity Entity { get; } = entity;
    }

    public class EntityCreatedEventData<TEntity>(TEntity entity) : EntityChangedEventData<TEntity>(entity);
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<bool> AnyAsync<T>(IQueryable<T> queryable);

        Task<int> CountAsync<T>(IQueryable<T> queryable);

        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        IAsyncQueryableExecuter AsyncExecuter { get; }

        Task<IQueryable<TEntity>> GetQueryableAsync();

        /// <summary>The queryable with the entity's details (navigation properties) included.</summary>
        Task<IQueryable<TEntity>> WithDetailsAsync();

        /// <exception cref="Entities.EntityNotFoundException">No entity has that id.</exception>
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true);

        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);

        Task<List<TEntity>> GetListAsync(bool includeDetails = false);

        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);

        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);

        Task DeleteAsync(TKey id, bool autoSave = false);
    }
}
