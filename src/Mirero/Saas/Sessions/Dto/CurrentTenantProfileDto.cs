/*
 * Profile returned by IProfileTenantAppSercice. It mirrors Tenant's tenancy name, name, creation
 * time, active flag, trial flag and subscription end.
 */
namespace Mirero.Saas.Sessions.Dto
{
    public class CurrentTenantProfileDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public DateTime CreationTime { get; set; }

        public bool IsActive { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public DateTime? SubscriptionEndUtc { get; set; }

        /// <summary>
        /// 试用期结束时间，仅试用中有值
        /// </summary>
        public DateTime? TrialPeriodEndUtc { get; set; }
    }
}
