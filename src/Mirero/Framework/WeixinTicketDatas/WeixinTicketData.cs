/*
 * A WeChat QR-code ticket with its scene, state, a used flag, creation and expiry times, and a
 * value whose form depends on whether the ticket serves binding or login.
 */
using Abp.Domain.Entities;
using Mirero.Saas.Weixin.Share;

namespace Mirero.Framework.WeixinTicketDatas
{
    /// <summary>
    /// 微信二维码 ticket
    /// </summary>
    public class WeixinTicketData : Entity
    {
        public string Ticket { get; set; }

        /// <summary>
        /// 绑定时为 {TenantId, UserId}，登录时为 openid
        /// </summary>
        public string TicketValue { get; set; }

        public SceneType SenceId { get; set; }

        public string State { get; set; }

        public bool IsUsed { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime ExpirationTime { get; set; }
    }
}
