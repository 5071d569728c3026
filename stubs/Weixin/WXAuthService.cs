// Stand-in for the WeChat sign-in service (WeChat's servers are not reachable here): fresh random QR
// tickets, an openid derived from the OAuth code, a nickname derived from the openid, a JS-API
// signature computed from the Weixin:JsApiTicket setting, and replies written to the log.
using System.Security.Cryptography;
using System.Text;
using Abp.Dependency;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Mirero.Saas.Weixin.Share;
using Senparc.Weixin.MP.AdvancedAPIs.OAuth;

namespace Saas.Weixin.OAuth
{
    public class WXAuthService : IWXAuthService, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<WXAuthService> _logger;

        public WXAuthService(IConfiguration configuration, ILogger<WXAuthService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// All three arguments are ignored, so the random ticket carries no scene or expiry, unlike
        /// a WeChat QR-code ticket.
        /// </summary>
        public Task<CreateQrCodeResult> CreateQrCode(int expireSeconds, string sceneStr, bool isTemporary)
        {
            return Task.FromResult(new CreateQrCodeResult { ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) });
        }

        /// <summary>
        /// The same code can be reused here and always gives the same openid, whereas WeChat
        /// accepts each code only once.
        /// </summary>
        public Task<OAuthAccessTokenResult> Authorize(string code)
        {
            return Task.FromResult(new OAuthAccessTokenResult { openid = "o" + Sha1(code).Substring(0, 27) });
        }

        public Task<WechatUserInfo> GetWechatInfo(string openId)
        {
            return Task.FromResult(new WechatUserInfo { Nickname = "微信用户" + openId.Substring(Math.Max(0, openId.Length - 6)) });
        }

        public Task<JsSdkUiPackage> GetJsApiSignatureAsync(string url)
        {
            var nonceStr = Guid.NewGuid().ToString("N");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var signature = Sha1($"jsapi_ticket={_configuration["Weixin:JsApiTicket"]}&noncestr={nonceStr}&timestamp={timestamp}&url={url}");
            return Task.FromResult(new JsSdkUiPackage { AppId = _configuration["Weixin:AppId"], Timestamp = timestamp, NonceStr = nonceStr, Signature = signature });
        }

        public Task WxCallBack(TextMessage textMessage)
        {
            _logger.LogInformation("WeChat reply to {OpenId}: {Content}", textMessage.FromUserName, textMessage.Content);
            return Task.CompletedTask;
        }

        private static string Sha1(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
