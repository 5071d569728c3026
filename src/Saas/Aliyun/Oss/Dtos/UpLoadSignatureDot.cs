namespace Saas.Aliyun.Oss.Dtos
{
    /// <summary>
    /// 上传签名: what a client posts, with the file, to Url.
    /// </summary>
    public class UpLoadSignatureDot
    {
        public long Id { get; set; }

        public string Url { get; set; }

        public string Key { get; set; }

        public string Authorization { get; set; }

        public string Content_Disposition { get; set; }

        public string x_oss_meta_tenant { get; set; }

        public string Provider { get; set; }
    }
}
