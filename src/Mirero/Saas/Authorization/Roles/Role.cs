using Abp.Domain.Entities;

namespace Mirero.Saas.Authorization.Roles
{
    public class Role : Entity, IMayHaveTenant
    {
        public const string AdminRoleName = "Admin";

        public int? TenantId { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A user's membership in a role.
    /// </summary>
    public class UserRole : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public int RoleId { get; set; }
    }

    /// <summary>
    /// A permission granted to a role.
    /// </summary>
    public class RolePermission : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int RoleId { get; set; }

        public string Name { get; set; }
    }
}
