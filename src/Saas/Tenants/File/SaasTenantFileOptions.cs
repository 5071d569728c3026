using Abp.Dependency;
using Microsoft.Extensions.Configuration;

namespace Saas.Tenants.File
{
    /// <summary>
    /// 文件库设置: the section TenantFile of appsettings.json.
    /// </summary>
    public class SaasTenantFileOptions : ISingletonDependency
    {
        public SaasTenantFileOptions(IConfiguration configuration)
        {
            configuration.GetSection("TenantFile").Bind(this);
        }

        public string DefaultProvider { get; set; }

        /// <summary>
        /// 对象存储地址
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// 签名密钥, shared with the object store
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// 禁止上传的扩展名，如 .exe. Get-only, so that property injection leaves the bound list alone.
        /// </summary>
        public List<string> BlockedExtensions { get; } = new List<string>();
    }
}
