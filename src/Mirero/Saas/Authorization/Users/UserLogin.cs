/*
 * Ties a user of a tenant to an external provider's key; UserManager adds and removes these rows.
 */
using Abp.Domain.Entities;

namespace Mirero.Saas.Authorization.Users
{
    /// <summary>
    /// A user's external login.
    /// </summary>
    public class UserLogin : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public string LoginProvider { get; set; }

        public string ProviderKey { get; set; }
    }
}
