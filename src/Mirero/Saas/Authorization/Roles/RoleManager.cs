/*
 * Lists the permission definitions granted to a role found by name. It joins stored grants to
 * roles, keeps grant names whose role has that name, and resolves each name through the permission
 * manager, dropping any name that has no current definition.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;

namespace Mirero.Saas.Authorization.Roles
{
    public class RoleManager : DomainService
    {
        private readonly IRepository<Role> _roleRepository;
        private readonly IRepository<RolePermission, long> _rolePermissionRepository;
        private readonly IPermissionManager _permissionManager;

        public RoleManager(
            IRepository<Role> roleRepository,
            IRepository<RolePermission, long> rolePermissionRepository,
            IPermissionManager permissionManager)
        {
            _roleRepository = roleRepository;
            _rolePermissionRepository = rolePermissionRepository;
            _permissionManager = permissionManager;
        }

        /// <summary>
        /// The permissions stored as granted to the current tenant's role of that name.
        /// </summary>
        [UnitOfWork]
        public virtual Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(string roleName)
        {
            // Every role sharing the name contributes, and a name granted twice yields the
            // permission twice, since nothing removes duplicates.
            var names = from grant in _rolePermissionRepository.GetAll()
                        join role in _roleRepository.GetAll() on grant.RoleId equals role.Id
                        where role.Name == roleName
                        select grant.Name;
            // ToList runs the database query first, because GetPermissionOrNull is ordinary code
            // that cannot be translated to SQL.
            IReadOnlyList<Permission> permissions = names.ToList()
                .Select(_permissionManager.GetPermissionOrNull)
                .Where(p => p != null)
                .ToList();
            // The work is synchronous; the Task only wraps the finished list.
            return Task.FromResult(permissions);
        }
    }
}
