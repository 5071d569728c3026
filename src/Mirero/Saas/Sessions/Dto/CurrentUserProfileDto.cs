/*
 * Profile of the current user: identity and contact fields, tenant, WeChat binding and role
 * permissions. Also holds two shapes, one for a JS API URL and one for its signature.
 */
using Mirero.Saas.Roles.Dto;

namespace Mirero.Saas.Sessions.Dto
{
    public class CurrentUserProfileDto
    {
        public long Id { get; set; }

        public string UserName { get; set; }

        public string UserChName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// 租户名称
        /// </summary>
        public string TenancyName { get; set; }

        public bool IsBindWechat { get; set; }

        public string wechatName { get; set; }

        /// <summary>
        /// Carries the full permission list and the granted names, in the shape
        /// GetRoleForEditOutput defines.
        /// </summary>
        public GetRoleForEditOutput role { get; set; }
    }

    public class WeiXinJsApiUrlDto
    {
        public string StrUrl { get; set; }
    }

    /// <summary>
    /// Returns the requested StrUrl beside the values signed for it.
    /// </summary>
    public class WeiXinJsApiUrlSignatureDto
    {
        public string AppId { get; set; }

        public string Timestamp { get; set; }

        public string NonceStr { get; set; }

        public string Signature { get; set; }

        public string StrUrl { get; set; }
    }
}
