namespace Mirero.Framework.WeixinBindDatas.Dos
{
    /// <summary>
    /// Adds only UserName, which the manager fills in after mapping.
    /// </summary>
    public class WeixinBindDataDo : WeixinBindData
    {
        /// <summary>
        /// 绑定用户的名称
        /// </summary>
        public string UserName { get; set; }
    }
}
