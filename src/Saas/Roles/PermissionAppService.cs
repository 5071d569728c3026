/*
 * Returns permission definitions in two shapes. The flat list holds every permission with its
 * nesting depth, built by depth-first recursion from the root permissions. The tree is limited to
 * the current user: the user named "admin" gets every permission, and any other user gets the
 * union of their roles' grants, deduplicated by name. The mapped tree is then pruned so that it
 * holds only granted names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Linq.Extensions;
using Mirero.Authorization.Permissions.Dtos;
using Mirero.Saas;
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;

namespace Saas.Roles
{
    [AbpAuthorize()]
    public class PermissionAppService : SaasAppServiceBase, ITransientDependency
    {
        protected readonly UserManager _userManager;
        protected readonly RoleManager _roleManager;

        public PermissionAppService(UserManager userManager, RoleManager roleManager  )
        {
            _userManager = userManager;
            _roleManager = roleManager;
        }

        public ListResultDto<FlatPermissionWithLevelDto> GetAllPermissions()
        {
            var permissions = PermissionManager.GetAllPermissions(true );

            // Each root's subtree is appended right after the root, so the list is in pre-order;
            // for example, roots A and D, with A.B under A and A.B.C under A.B, give A, A.B,
            // A.B.C, D at levels 0, 1, 2, 0.
            var rootPermissions = permissions.Where(p => p.Parent == null);
            var result = new List<FlatPermissionWithLevelDto>();
            
            foreach (var rootPermission in rootPermissions)
            {
                AddPermission(rootPermission, permissions, result, 0);
            }

            return new ListResultDto<FlatPermissionWithLevelDto>
            {
                Items = result
            };
        }

        public async Task<ListResultDto<TreePermissionDto>> GetAllPermissionsTree()
        {
           // This delegates to the current-user tree, so both endpoints return the same result.
           return  await   GetCurrentAllPermissionsTree();


        }

        public async Task<ListResultDto<TreePermissionDto>> GetCurrentAllPermissionsTree()
        {
            var user = await GetCurrentUserAsync();
            if (user ==null)
            {
                // With no current user, null is returned rather than an empty list.
                return null;
            }
            var roles = await _userManager.GetRolesAsync(user);
            var grantedPermissions = new List<Permission>();

            // The name is compared exactly and case-sensitively, so any other spelling goes
            // through the role path.
            if (user.UserName== "admin")
            {
                var currentGrantedPermissions = PermissionManager.GetAllPermissions();
                grantedPermissions.AddRange( currentGrantedPermissions );
            }
            else
            {

                foreach (var role in roles)
                {
                    var currentGrantedPermissions = await _roleManager.GetGrantedPermissionsAsync(role);
                    grantedPermissions.AddRange(currentGrantedPermissions);
                }

                // When several roles grant the same permission, the first occurrence is kept,
                // giving one entry per name.
                grantedPermissions = grantedPermissions
                .GroupBy(u => u.Name)
                .Select(y => y.First())
               .ToList();

            }
            // Granted entries whose Parent is not granted are passed to the mapper as top-level
            // items, and children that are not granted are dropped from the tree.
            var grantedNames = grantedPermissions.Select(p => p.Name).ToHashSet();
            // Prune replaces each node's Children with only its granted children and then recurses
            // into that filtered list, so a child that is not granted is removed together with its
            // whole subtree.
            void Prune(List<TreePermissionDto> items) => items.ForEach(p => Prune(p.Children = p.Children.Where(c => grantedNames.Contains(c.Name)).ToList()));
            var tree = ObjectMapper.Map<List<TreePermissionDto>>(grantedPermissions.Where(p => p.Parent == null || !grantedNames.Contains(p.Parent.Name)));
            Prune(tree);
            return new ListResultDto<TreePermissionDto>(
                  tree
                );


        }




        private void AddPermission(Permission permission, IReadOnlyList<Permission> allPermissions, List<FlatPermissionWithLevelDto> result, int level)
        {
            var flatPermission = ObjectMapper.Map<FlatPermissionWithLevelDto>(permission);
            flatPermission.Level = level;
            result.Add(flatPermission);

            // Only a null Children collection stops the recursion here; an empty one goes on to
            // the scan below, which then finds nothing.
            if (permission.Children == null)
            {
                return;
            }

            // Children are found by scanning allPermissions by parent name instead of reading
            // permission.Children, so only permissions in the list passed in appear in the result.
            var childPermissions = allPermissions.Where(p => p.Parent != null && p.Parent.Name == permission.Name).ToList();
            foreach (var childPermission in childPermissions)
            {
                AddPermission(childPermission, allPermissions, result, level + 1);
            }
        }

         
    }
}
