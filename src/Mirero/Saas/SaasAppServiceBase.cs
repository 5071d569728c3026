/*
 * Base class for application services that need the current user or tenant. It sets the Saas
 * localization source and resolves the user and tenant from the ABP session through the
 * property-injected managers.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Identity;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;

namespace Mirero.Saas
{
    /// <summary>
    /// Derive your application services from this class.
    /// </summary>
    public abstract class SaasAppServiceBase : ApplicationService
    {
        public TenantManager TenantManager { get; set; }

        public UserManager UserManager { get; set; }

        protected SaasAppServiceBase()
        {
            LocalizationSourceName = "Saas";
        }

        protected virtual async Task<User> GetCurrentUserAsync()
        {
            // Returns null for anonymous calls instead of reaching GetUserId, which requires a
            // user id in the session.
            if (!AbpSession.UserId.HasValue)
            {
                return null;
            }

            return await UserManager.FindByIdAsync(AbpSession.GetUserId().ToString());
        }

        protected virtual Task<Tenant> GetCurrentTenantAsync()
        {
            return TenantManager.GetByIdAsync(AbpSession.GetTenantId());
        }

        protected virtual void CheckErrors(IdentityResult identityResult)
        {
            // Turns a failed identity result into an exception carrying localized error messages.
            identityResult.CheckErrors(LocalizationManager);
        }
    }

}
