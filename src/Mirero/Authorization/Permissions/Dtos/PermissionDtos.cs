/*
 * Carries permissions in two shapes, a flat row with its tree depth and a node with nested
 * children, and registers AutoMapper maps from the ABP Permission type to both.
 */
using AutoMapper;
using Mirero.Saas.Roles.Dto;

namespace Mirero.Authorization.Permissions.Dtos
{
    public class FlatPermissionWithLevelDto : FlatPermissionDto
    {
        /// <summary>
        /// Depth in the permission tree, 0 for a root.
        /// </summary>
        public int Level { get; set; }
    }

    public class TreePermissionDto
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Nested nodes of the same shape, so the tree gains one level per list.
        /// </summary>
        public List<TreePermissionDto> Children { get; set; }
    }

    internal class PermissionMapProfile : Profile
    {
        public PermissionMapProfile()
        {
            CreateMap<Abp.Authorization.Permission, FlatPermissionWithLevelDto>();
            CreateMap<Abp.Authorization.Permission, TreePermissionDto>();
        }
    }
}
