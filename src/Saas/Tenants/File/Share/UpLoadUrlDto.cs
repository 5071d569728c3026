using Saas.Aliyun.Oss.Dtos;

namespace Saas.Tenants.File.Share
{
    /// <summary>
    /// 上传地址: the signature with the record and the store it is for.
    /// </summary>
    public class UpLoadUrlDto
    {
        public UpLoadUrlDto(UpLoadSignatureDot signature)
        {
            Signature = signature;
        }

        public UpLoadSignatureDot Signature { get; set; }

        public long Id { get; set; }

        public int TenantId { get; set; }

        public string Provider { get; set; }
    }

    public class FileUseSizeDto
    {
        public int Count { get; set; }

        public long Size { get; set; }
    }
}
