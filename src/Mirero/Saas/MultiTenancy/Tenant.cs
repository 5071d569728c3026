/*
 * Tenant entity with an int key. IPassivable supplies the IsActive flag and IHasCreationTime
 * supplies CreationTime.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Mirero.Saas.MultiTenancy
{
    public class Tenant : Entity, IPassivable, IHasCreationTime
    {
        /// <summary>
        /// The seeder finds or creates the tenant that has this tenancy name.
        /// </summary>
        public const string DefaultTenantName = "Default";

        public string TenancyName { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreationTime { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public DateTime? SubscriptionEndUtc { get; set; }
    }
}
