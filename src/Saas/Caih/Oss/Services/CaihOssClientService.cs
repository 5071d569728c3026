/*
 * Talks to the object store over HTTP at the configured Endpoint: uploads go as a multipart form
 * POST, reads as a GET on the escaped key with an Authorization header. One static HttpClient
 * serves every instance of this transient service.
 */
using Abp.Dependency;
using Saas.Caih.Oss.Share;
using Saas.Tenants.File;

namespace Saas.Caih.Oss.Services
{
    /// <summary>
    /// 对象存储客户端
    /// </summary>
    public interface ICaihOssClientService
    {
        Task PostObjectAsync(PostObjectDto input);

        Task<Stream> GetObjectAsync(string key, string authorization);
    }

    public class CaihOssClientService : ICaihOssClientService, ITransientDependency
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly SaasTenantFileOptions _options;

        public CaihOssClientService(SaasTenantFileOptions options)
        {
            _options = options;
        }

        public virtual async Task PostObjectAsync(PostObjectDto input)
        {
            // Null text fields are sent as empty strings. The file part is named after the key's
            // last segment, or file when Key is null; disposing the form at the end also disposes
            // the caller's fileStream.
            using var form = new MultipartFormDataContent
            {
                { new StringContent(input.Key ?? ""), "key" },
                { new StringContent(input.Authorization ?? ""), "Authorization" },
                { new StringContent(input.Content_Disposition ?? ""), "Content-Disposition" },
                { new StringContent(input.x_oss_meta_tenant ?? ""), "x-oss-meta-tenant" },
                { new StreamContent(input.fileStream), "file", Path.GetFileName(input.Key ?? "file") }
            };
            var response = await HttpClient.PostAsync(_options.Endpoint, form);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"对象存储上传失败: {(int)response.StatusCode}");
            }
        }

        public virtual async Task<Stream> GetObjectAsync(string key, string authorization)
        {
            // Trailing slashes are trimmed from Endpoint and each key segment is escaped while
            // slashes stay: key Tenant/3/a b.pdf gives {Endpoint}/Tenant/3/a%20b.pdf. A null key
            // throws here.
            var request = new HttpRequestMessage(HttpMethod.Get, _options.Endpoint.TrimEnd('/') + "/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString)));
            // Added as given, without the header parser checking the value's form.
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            // Returns once headers arrive, so the body is streamed to the caller, who then owns
            // the stream; any non-success status gives the same exception naming the key.
            var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"对象[{key}]不存在");
            }
            return await response.Content.ReadAsStreamAsync();
        }
    }
}
