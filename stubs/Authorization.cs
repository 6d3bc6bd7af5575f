// Stand-in for the unserved ABP package Volo.Abp.Authorization. The host's permission system (what
// it grants to users and roles) is another program and is not rebuilt: the permission checker grants
// every permission to the anonymous user. The application services check their policies through it.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException(string message) : AbpException(message);
}

namespace Volo.Abp.Authorization.Permissions
{
    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
    }

    public class AlwaysAllowPermissionChecker : IPermissionChecker, ISingletonDependency
    {
        public Task<bool> IsGrantedAsync(string name)
        {
            return Task.FromResult(true);
        }
    }
}
