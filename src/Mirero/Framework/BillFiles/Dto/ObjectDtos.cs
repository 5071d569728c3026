/*
 * Two request shapes for object storage: a form post carrying an object key, header values and the
 * uploaded file, and a notify body giving a stored object's key, size, type and tenant.
 */
using Microsoft.AspNetCore.Http;

namespace Mirero.Framework.BillFiles.Dto
{
    public class ProxyPostObjectDto
    {
        public string Key { get; set; }

        public string Authorization { get; set; }

        public string Content_Disposition { get; set; }

        public string x_oss_meta_tenant { get; set; }

        public IFormFile file { get; set; }
    }

    /// <summary>
    /// 对象存储上传完成的回调
    /// </summary>
    public class OssNotifyDto
    {
        public string Key { get; set; }

        public long Size { get; set; }

        public string MimeType { get; set; }

        public string Tenant { get; set; }
    }
}
