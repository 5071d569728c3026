/*
 * Fields of one upload POST to the object store: form values and the stream sent as its file part.
 */
namespace Saas.Caih.Oss.Share
{
    public class PostObjectDto
    {
        public string Key { get; set; }

        public string Authorization { get; set; }

        public string Content_Disposition { get; set; }

        public string x_oss_meta_tenant { get; set; }

        public Stream fileStream { get; set; }
    }
}
