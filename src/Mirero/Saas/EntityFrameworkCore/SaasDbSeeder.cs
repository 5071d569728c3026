/*
 * Builds the starting data inside one unit of work. It finds or creates the default tenant, then
 * runs SeedAdmin for the host (null tenant id) and for that tenant. SeedAdmin ensures the admin
 * role exists, tops up its permission grants, and creates the admin user and its role link only
 * when that user is missing.
 */
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;

namespace Mirero.Saas.EntityFrameworkCore
{
    /// <summary>
    /// Seeds the tenant Default, and for the host and that tenant the role Admin, granted every
    /// permission, and its user admin / 123qwe. Runs at every start and adds only what is missing.
    /// </summary>
    public class SaasDbSeeder : ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IPermissionManager _permissionManager;
        private readonly IPasswordHasher<User> _passwordHasher;
        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<Role> _roleRepository;
        private readonly IRepository<RolePermission, long> _rolePermissionRepository;
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;

        public SaasDbSeeder(
            IUnitOfWorkManager unitOfWorkManager,
            IPermissionManager permissionManager,
            IPasswordHasher<User> passwordHasher,
            IRepository<Tenant> tenantRepository,
            IRepository<Role> roleRepository,
            IRepository<RolePermission, long> rolePermissionRepository,
            IRepository<User, long> userRepository,
            IRepository<UserRole, long> userRoleRepository)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _permissionManager = permissionManager;
            _passwordHasher = passwordHasher;
            _tenantRepository = tenantRepository;
            _roleRepository = roleRepository;
            _rolePermissionRepository = rolePermissionRepository;
            _userRepository = userRepository;
            _userRoleRepository = userRoleRepository;
        }

        public virtual void Seed()
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                // Tenant has no tenant column, so this lookup sees every tenant whatever the
                // current scope is.
                var tenant = _tenantRepository.FirstOrDefault(t => t.TenancyName == Tenant.DefaultTenantName);
                if (tenant == null)
                {
                    tenant = new Tenant { TenancyName = Tenant.DefaultTenantName, Name = Tenant.DefaultTenantName, IsActive = true, CreationTime = DateTime.Now };
                    // InsertAndGetId saves at once, so tenant.Id holds the generated key before it
                    // is passed to SeedAdmin.
                    _tenantRepository.InsertAndGetId(tenant);
                }

                SeedAdmin(null);
                SeedAdmin(tenant.Id);
                // Without Complete, the unit of work rolls back when disposed and nothing seeded
                // is kept.
                uow.Complete();
            }
        }

        private void SeedAdmin(int? tenantId)
        {
            // Switches the current tenant for this scope, so ABP tenant filters and the rows
            // created below refer to tenantId. A null tenantId stands for the host.
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var role = _roleRepository.FirstOrDefault(r => r.Name == Role.AdminRoleName);
                if (role == null)
                {
                    role = new Role { TenantId = tenantId, Name = Role.AdminRoleName };
                    _roleRepository.InsertAndGetId(role);
                }

                // Grants are topped up, not replaced. With 10 defined permissions and 7 already
                // granted, the loop inserts the other 3, and a second run inserts none.
                var granted = _rolePermissionRepository.GetAll().Where(p => p.RoleId == role.Id).Select(p => p.Name).ToList();
                // GetAllPermissions(false) skips the multi-tenancy side filter, so the host admin
                // and the tenant admin get the same list.
                foreach (var permission in _permissionManager.GetAllPermissions(false).Where(p => !granted.Contains(p.Name)))
                {
                    _rolePermissionRepository.Insert(new RolePermission { TenantId = tenantId, RoleId = role.Id, Name = permission.Name });
                }

                // An existing admin user is left as it is, including its password and its role
                // links.
                var user = _userRepository.FirstOrDefault(u => u.UserName == User.AdminUserName);
                if (user == null)
                {
                    user = new User { TenantId = tenantId, UserName = User.AdminUserName, UserChName = "管理员", EmailAddress = "admin@defaulttenant.com", IsActive = true, CreationTime = DateTime.Now };
                    user.Password = _passwordHasher.HashPassword(user, "123qwe");
                    _userRepository.InsertAndGetId(user);
                    _userRoleRepository.Insert(new UserRole { TenantId = tenantId, UserId = user.Id, RoleId = role.Id });
                }
                // Flushes this tenant's inserts while its scope is still active. The commit itself
                // happens in Seed.
                _unitOfWorkManager.Current.SaveChanges();
            }
        }
    }
}
