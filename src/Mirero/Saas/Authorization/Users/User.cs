/*
 * User row that holds the tenant, names, e-mail, password hash, active flag and creation time,
 * plus the failed-attempt count and lockout end that UserManager updates.
 */
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Mirero.Saas.Authorization.Users
{
    public class User : AbpUserBase, IMayHaveTenant, IPassivable, IHasCreationTime
    {
        public const string AdminUserName = "admin";

        public int? TenantId { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// 中文名称
        /// </summary>
        public string UserChName { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Hash of the password.
        /// </summary>
        public string Password { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreationTime { get; set; }

        public int AccessFailedCount { get; set; }

        /// <summary>
        /// Kept in UTC; null or a time not later than now means the user is not locked.
        /// </summary>
        public DateTime? LockoutEndDateUtc { get; set; }
    }
}
