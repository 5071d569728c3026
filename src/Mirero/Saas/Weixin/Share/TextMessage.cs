namespace Mirero.Saas.Weixin.Share
{
    /// <summary>
    /// 微信事件消息及回复
    /// </summary>
    public class TextMessage : WeiXin.EventDto
    {
        /// <summary>
        /// 回复内容
        /// </summary>
        public string Content { get; set; }
    }

    /// <summary>
    /// 二维码场景
    /// </summary>
    public enum SceneType
    {
        Bind = 1,
        WxCodeLogin = 2
    }
}
