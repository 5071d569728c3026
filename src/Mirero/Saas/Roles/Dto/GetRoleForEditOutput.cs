/*
 * Role-editing data: the permissions as a flat list in which each entry names its parent, plus the
 * names already granted.
 */
namespace Mirero.Saas.Roles.Dto
{
    public class GetRoleForEditOutput
    {
        public List<FlatPermissionDto> Permissions { get; set; }

        public List<string> GrantedPermissionNames { get; set; }
    }

    public class FlatPermissionDto
    {
        public string ParentName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }
    }
}
