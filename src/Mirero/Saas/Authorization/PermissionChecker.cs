/*
 * Answers whether a user holds a permission by looking for a stored grant of that name on any of
 * the user's roles within the user's tenant. The session overloads use the current user and return
 * false when nobody is logged in. The async overloads run the same synchronous queries and wrap
 * the answer in a finished task.
 */
using Abp;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Mirero.Saas.Authorization.Roles;

namespace Mirero.Saas.Authorization
{
    /// <summary>
    /// A user holds a permission when one of its roles is granted it.
    /// </summary>
    public class PermissionChecker : IPermissionChecker
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<RolePermission, long> _rolePermissionRepository;

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public PermissionChecker(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<RolePermission, long> rolePermissionRepository)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _userRoleRepository = userRoleRepository;
            _rolePermissionRepository = rolePermissionRepository;
        }

        public virtual bool IsGranted(string permissionName)
        {
            return AbpSession.UserId.HasValue && IsGranted(AbpSession.ToUserIdentifier(), permissionName);
        }

        public virtual Task<bool> IsGrantedAsync(string permissionName)
        {
            return Task.FromResult(IsGranted(permissionName));
        }

        [UnitOfWork]
        public virtual bool IsGranted(UserIdentifier user, string permissionName)
        {
            // The tenant switch makes both queries read only rows of the user's tenant, or host
            // rows when it is null.
            using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
            {
                // roleIds is not materialised; it stays a query and is composed into the Any
                // below, so no list of roles is loaded.
                var roleIds = _userRoleRepository.GetAll().Where(ur => ur.UserId == user.UserId).Select(ur => ur.RoleId);
                // A user with no roles gets false, and duplicate grants make no difference because
                // Any stops at the first match.
                return _rolePermissionRepository.GetAll().Any(rp => roleIds.Contains(rp.RoleId) && rp.Name == permissionName);
            }
        }

        public virtual Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName)
        {
            return Task.FromResult(IsGranted(user, permissionName));
        }
    }
}
