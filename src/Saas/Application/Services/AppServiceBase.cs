/*
 * Abstract base over SaasAppServiceBase; each subclass must supply both properties, which this
 * class itself never reads.
 */
using Mirero.Saas;

namespace Saas.Application.Services
{
    public abstract class AppServiceBase : SaasAppServiceBase
    {
        /// <summary>
        /// 权限结点
        /// </summary>
        protected abstract string PermissionNode { get; }

        /// <summary>
        /// 是否必须检查权限
        /// </summary>
        protected abstract bool MustCheckPermission { get; }
    }
}
