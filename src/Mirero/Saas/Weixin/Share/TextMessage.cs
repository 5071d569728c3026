namespace Mirero.Saas.Weixin.Share
{
    /// <summary>
    /// 微信事件消息
    /// </summary>
    public class TextMessage
    {
        public string ToUserName { get; set; }

        public string FromUserName { get; set; }

        public int CreateTime { get; set; }

        public string MsgType { get; set; }

        public string Event { get; set; }

        public string EventKey { get; set; }

        public string Ticket { get; set; }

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
