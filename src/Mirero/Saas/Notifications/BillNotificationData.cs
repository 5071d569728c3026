/*
 * Notification payload that names a bill by its name and id, with the message text to show.
 */
using Abp.Notifications;

namespace Mirero.Saas.Notifications
{
    /// <summary>
    /// 业务单据消息
    /// </summary>
    public class BillNotificationData : NotificationData
    {
        public string BillName { get; set; }

        public string BillId { get; set; }

        public string Message { get; set; }
    }
}
