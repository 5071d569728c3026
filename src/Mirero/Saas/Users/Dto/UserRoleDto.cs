namespace Mirero.Saas.Users.Dto
{
    /// <summary>
    /// A role of a user in the user list.
    /// </summary>
    public class UserRoleDto
    {
    }
}
