/*
 * Input shapes for password work: changing it with the current one, naming an account by tenant
 * and user, checking a code sent by email or phone, and setting a new password with a phone code.
 * Nothing here checks them, so matching NewPassword with ConfirmPassword is left to whoever
 * receives them.
 */
using Mirero.UserManagerment.Users.UserNotifications;

namespace Mirero.UserManagement.Users.Dtos
{
    public class ModifyPasswordInput
    {
        public string CurrentPassword { get; set; }

        public string NewPassword { get; set; }

        public string ConfirmPassword { get; set; }
    }

    public class VerifyAccountInput
    {
        /// <summary>
        /// 租户名称
        /// </summary>
        public string TenantName { get; set; }

        public string UserName { get; set; }
    }

    public class VerifyInput : VerifyAccountInput
    {
        public string EmailAddress { get; set; }

        public string Phone { get; set; }

        public string Code { get; set; }

        public TransmissionType TransmissionType { get; set; }
    }

    public class ChangeNewPassword : VerifyAccountInput
    {
        public string Phone { get; set; }

        public string Code { get; set; }

        public TransmissionType TransmissionType { get; set; }

        public string NewPassword { get; set; }

        public string ConfirmPassword { get; set; }
    }
}
