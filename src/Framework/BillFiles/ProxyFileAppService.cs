/*
 * Relays file uploads to object storage and streams stored files back to the caller. The upload
 * opens the posted form file and passes its stream, key, authorization and metadata to the
 * injected OSS client service. Each download overload builds a storage key from its route segments
 * and calls the single-key GetObjectAsync, which fetches the object and returns it as a download.
 * Auditing is disabled on the class and on every endpoint. Failures inside the try blocks reach
 * the caller as UserFriendlyException with the original message.
 */
using Abp.Auditing;
using Abp.UI;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Saas.Caih.Oss.Share;
using Mirero.Framework.BillFiles.Dto;
using Saas.Application.Services;
using Saas.Caih.Oss.Services;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Framework.BillFiles
{
    [DisableAuditing]
    public class ProxyFileAppService : AppServiceBase, IProxyFileAppService
    {
        protected readonly ICaihOssClientService _caihOssClientService; 

        public ProxyFileAppService(ICaihOssClientService caihOssClientService  )
        {
            _caihOssClientService  = caihOssClientService; 
        }

        protected override string PermissionNode => "";

        protected override bool MustCheckPermission => false; 

        /// <summary>
        /// 上传文件 只有后台代理上传才有效
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [DisableAuditing]
        [HttpPost("OssProxyClient")]
        public virtual async Task PostObjectAsync([FromForm] ProxyPostObjectDto input)
        {            
            // A missing or zero-length file is rejected before storage is contacted, and because
            // this check is outside the try block, its exception is not wrapped again by the catch
            // below.
            if (input.file == null || input.file.Length == 0)
            {
                throw new UserFriendlyException("文件为空", "file");
            }
            try
            {
                // The using block disposes the upload stream only after the awaited post has
                // finished, so the OSS client reads it while it is still open.
                using (var fileStream = input.file.OpenReadStream())
                {
                    await _caihOssClientService.PostObjectAsync(new PostObjectDto()
                    {
                        Key = input.Key,
                        Authorization = input.Authorization,
                        Content_Disposition = input.Content_Disposition,
                        x_oss_meta_tenant = input.x_oss_meta_tenant,
                        fileStream = fileStream
                    });
                }
                return;
            }
            catch (Exception ex)
            {
                // Only the message of the caught exception reaches the client; the new exception
                // does not carry the original as an inner exception.
                throw new UserFriendlyException(ex.Message);
            }
        }

        [DisableAuditing]
        [HttpGet("OssProxyClient/{key}")]
        public virtual async Task<FileStreamResult> GetObjectAsync(string key, [FromQuery] string Authorization)
        {
            // The key arrives in one route segment, decoded but for its slashes. Decoding those turns
            // e.g. "Tenant%2F7%2Fdoc" into "Tenant/7/doc".
            key = key.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
            try
            {
                // FileStreamResult disposes the returned stream after writing the response, and
                // the content type is octet-stream whatever the object is.
                return new FileStreamResult(await _caihOssClientService.GetObjectAsync(key, Authorization), "application/octet-stream");
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            } 
        }


        [DisableAuditing]
        [HttpGet("OssProxyClient/Tenant/{tenantid}/{module}/{billName}/{billId}")]
        public virtual async Task<FileStreamResult> GetObjectAsync(string tenantid, string module, string billName, string billId, [FromQuery] string Authorization)
        {
            // For example, tenant 7, module Sales, bill Order and id 42 give
            // "Tenant/7/Sales/Order/42", which then goes through the single-key overload.
            string key = $"Tenant/{tenantid}/{module}/{billName}/{billId}";
            return await GetObjectAsync(key, Authorization);
        }

        [DisableAuditing]
        [HttpGet("OssProxyClient/Tenant/{tenantid}/Other/{billId}")]
        public virtual async Task<FileStreamResult> GetObjectAsync(string tenantid, string billId, [FromQuery] string Authorization)
        {
            // This route has four segments after OssProxyClient and the module route has five, so
            // the literal "Other" segment never competes with a module name.
            string key = $"Tenant/{tenantid}/Other/{billId}";
            return await GetObjectAsync(key, Authorization);
        }


        [DisableAuditing]
        [HttpGet("OssProxyClient/Host/{module}/{billName}/{billId}")]
        public virtual async Task<FileStreamResult> GetObjectAsync(string module, string billName, string billId, [FromQuery] string Authorization)
        {
            // Host keys have no tenant segment, so they take the form "Host/Sales/Order/42".
            string key = $"Host/{module}/{billName}/{billId}";
            return await GetObjectAsync(key, Authorization);
        }


        /// <summary>
        /// This method needs its own name because GetObjectAsync(string, string) is already the
        /// single-key overload.
        /// </summary>
        [DisableAuditing]
        [HttpGet("OssProxyClient/Host/Other/{billId}")]
        public virtual async Task<FileStreamResult> GetObjectHostOtherAsync(string billId, [FromQuery] string Authorization)
        {
            string key = $"Host/Other/{billId}";
            return await GetObjectAsync(key, Authorization);
        }

    }
}
