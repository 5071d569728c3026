// Stand-in for the result types of Senparc.Weixin.MP (not served here) that the WeChat service answers.
namespace Senparc.Weixin.MP.AdvancedAPIs.OAuth
{
    /// <summary>
    /// A QR code ticket.
    /// </summary>
    public class CreateQrCodeResult
    {
        public string ticket { get; set; }
    }

    /// <summary>
    /// The answer to an OAuth code.
    /// </summary>
    public class OAuthAccessTokenResult
    {
        public string openid { get; set; }
    }

    /// <summary>
    /// What a page needs to call the JS-API.
    /// </summary>
    public class JsSdkUiPackage
    {
        public string AppId { get; set; }

        public string Timestamp { get; set; }

        public string NonceStr { get; set; }

        public string Signature { get; set; }
    }
}
