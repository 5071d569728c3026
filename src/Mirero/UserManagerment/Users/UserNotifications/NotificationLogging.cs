/*
 * Logs each verification code sent to a user: tenant, user, the code, its state, its purpose and
 * the channel, with the creation time. CodeStatus runs from unverified through verified to used,
 * and ContentType has only the password-code purpose.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Mirero.UserManagerment.Users.UserNotifications
{
    /// <summary>
    /// 验证码发送记录
    /// </summary>
    public class NotificationLogging : Entity, IHasCreationTime
    {
        public long UserId { get; set; }

        public int TenantId { get; set; }

        /// <summary>
        /// 验证码
        /// </summary>
        public string Content { get; set; }

        public CodeStatus State { get; set; }

        public ContentType ContentType { get; set; }

        public TransmissionType TransmissionType { get; set; }

        public DateTime CreationTime { get; set; }
    }

    public enum CodeStatus
    {
        unverified,
        been_verified,
        been_used
    }

    public enum ContentType
    {
        pwdVerifyCode
    }

    public enum TransmissionType
    {
        email,
        phone
    }
}
