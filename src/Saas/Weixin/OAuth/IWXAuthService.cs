/*
 * Contract for the WeChat official-account calls, built on Senparc result types: making parameter
 * QR codes that can be temporary with an expiry, trading a web-authorization code for an
 * access-token result, reading a user's nickname and avatar URL by OpenID, signing a page URL for
 * the JS-SDK, and answering a user's text message.
 */
using Mirero.Saas.Weixin.Share;
using Senparc.Weixin.MP.AdvancedAPIs.OAuth;

namespace Saas.Weixin.OAuth
{
    /// <summary>
    /// 微信公众号服务
    /// </summary>
    public interface IWXAuthService
    {
        /// <summary>
        /// 生成带参数二维码
        /// </summary>
        Task<CreateQrCodeResult> CreateQrCode(int expireSeconds, string sceneStr, bool isTemporary);

        /// <summary>
        /// 网页授权 code 换取 openid
        /// </summary>
        Task<OAuthAccessTokenResult> Authorize(string code);

        Task<WechatUserInfo> GetWechatInfo(string openId);

        Task<JsSdkUiPackage> GetJsApiSignatureAsync(string url);

        /// <summary>
        /// 回复用户消息
        /// </summary>
        Task WxCallBack(TextMessage textMessage);
    }

    public class WechatUserInfo
    {
        public string Nickname { get; set; }

        public string Headimgurl { get; set; }
    }
}
