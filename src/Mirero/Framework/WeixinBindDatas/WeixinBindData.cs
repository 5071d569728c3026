/*
 * Records which WeChat account, by open id, nickname and avatar, belongs to which user of which
 * tenant.
 */
using Abp.Domain.Entities;

namespace Mirero.Framework.WeixinBindDatas
{
    /// <summary>
    /// 用户与微信的绑定
    /// </summary>
    public class WeixinBindData : Entity
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public string WxOpenId { get; set; }

        public string WxNickName { get; set; }

        public string WxAvatar { get; set; }
    }
}
