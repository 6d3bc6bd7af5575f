// Stand-in for the unserved ABP packages Volo.Abp.MultiTenancy, Volo.Abp.Data, Volo.Abp.Users,
// Volo.Abp.Json and Volo.Abp.Uow: the members this project uses. The current tenant and the
// disabled data filters change for the calling flow until the returned handle is disposed.
// Sign-in is not rebuilt: the current user is always anonymous.
using System.Collections.Immutable;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        public IDisposable Change(Guid? id)
        {
            var parent = Current.Value;
            Current.Value = id;
            return new DisposeAction(() => Current.Value = parent);
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Disable<TFilter>();

        bool IsEnabled<TFilter>();
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private static readonly AsyncLocal<ImmutableHashSet<Type>?> Disabled = new();

        public IDisposable Disable<TFilter>()
        {
            var parent = Disabled.Value;
            Disabled.Value = (parent ?? ImmutableHashSet<Type>.Empty).Add(typeof(TFilter));
            return new DisposeAction(() => Disabled.Value = parent);
        }

        public bool IsEnabled<TFilter>() => Disabled.Value?.Contains(typeof(TFilter)) != true;
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }

        string? UserName { get; }
    }

    public class CurrentUser : ICurrentUser, ISingletonDependency
    {
        public Guid? Id => null;

        public string? UserName => null;
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
    }
}

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute
    {
        public UnitOfWorkAttribute(bool isTransactional)
        {
        }
    }
}
