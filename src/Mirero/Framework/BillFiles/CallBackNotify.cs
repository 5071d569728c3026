/*
 * Receives file-upload callback notifications and hands each one, unchanged, to the injected
 * upload-callback handler. The service is registered as a singleton, so a single instance and its
 * captured handler serve every call.
 */
using Abp.Application.Services;
using Abp.Dependency;
using Mirero.Framework.BillFiles.Dto;
using Saas.Tenants.File.Services;
using System.Threading.Tasks;

namespace Mirero.Framework.BillFiles
{
    /// <summary>
    /// 回调
    /// </summary>
    public class CallBackNotify : ApplicationService, ISingletonDependency
    {
        protected readonly IUpLoadCallBack _upLoadCallBack;

        public CallBackNotify(IUpLoadCallBack upLoadCallBack)
        {
            _upLoadCallBack = upLoadCallBack;
        }

        /// <summary>
        /// 文件上传回调
        /// </summary>
        /// <returns></returns>
        public virtual async Task OssNotify(OssNotifyDto notify)
        {
            await _upLoadCallBack.CallBackReady(notify);
        }
    }

}
