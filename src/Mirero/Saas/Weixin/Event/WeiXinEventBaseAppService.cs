using Abp.Web.Models;

namespace Mirero.Saas.Weixin.Event
{
    /// <summary>
    /// Base of the services that answer WeChat's event pushes; they write their own response body,
    /// so it is not wrapped.
    /// </summary>
    [DontWrapResult]
    public abstract class WeiXinEventBaseAppService : SaasAppServiceBase
    {
    }
}
