/*
 * Returns a profile summary for the current user's tenant, or null when the session has no tenant.
 * The tenant record is loaded by id, and its name, activity, trial flag and subscription end are
 * copied into the result.
 */
using Abp.Authorization;
using Abp.Dependency;
using Mirero.Saas.Sessions.Dto;
using System.Threading.Tasks;

namespace Mirero.Saas.Sessions
{
    /// <summary>
    /// Callers must be authenticated.
    /// </summary>
    [AbpAuthorize]
    public class ProfileTenantAppSercice : SaasAppServiceBase, ITransientDependency, IProfileTenantAppSercice
    {
        public virtual async Task<CurrentTenantProfileDto> GetCurrentTenantProfileAsync()
        {
            if (!AbpSession.TenantId.HasValue) { return null; }
            var tenant = await TenantManager.GetByIdAsync(AbpSession.TenantId.Value);
            var tenantProfile = new CurrentTenantProfileDto()
            {
                TenancyName = tenant.TenancyName,
                Name = tenant.Name,
                CreationTime = tenant.CreationTime,
                IsActive = tenant.IsActive,
                IsInTrialPeriod = tenant.IsInTrialPeriod,
                SubscriptionEndUtc = tenant.SubscriptionEndUtc
            };
            // Trial tenants also get SubscriptionEndUtc as their trial end date.
            if (tenant.IsInTrialPeriod)
            {
                tenantProfile.TrialPeriodEndUtc = tenant.SubscriptionEndUtc;
            }
            return tenantProfile;

        }
    }
}
