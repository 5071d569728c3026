/*
 * One entry of a user's bill notifications: the user-notification id, its ABP read state, when it
 * was created, and the bill notification data.
 */
using Abp.Notifications;
using Mirero.Saas.Notifications;

namespace Saas.Notifications
{
    public class UserBusinessBillNotificationGetListOutputDto
    {
        public Guid UserNotificationId { get; set; }

        public UserNotificationState State { get; set; }

        public DateTime CreationTime { get; set; }

        public BillNotificationData billNotificationData { get; set; }
    }
}
