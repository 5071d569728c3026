/*
 * Sends a bill file through the whole path: a signature from the RelationFile service, a multipart
 * post to the signed URL, then listing, sizes, moves, downloads over every route and deletion. A
 * tenant user and the host admin both upload, and the test checks that neither a forged signature
 * nor an altered or expired one opens a file. The record count at the end equals the count in the
 * middle because two folders are added and one file and one folder are deleted.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class BillFileTests
    {
        private const string Files = "/api/services/app/RelationFile/";
        private readonly SaasFixture _fixture;

        public BillFileTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Uses GET when there is no body and POST otherwise. Success must be the opposite of
        /// fails, and the method returns the error message for an expected failure or the result
        /// otherwise.
        /// </summary>
        private async Task<JToken> CallAsync(HttpClient client, string action, object body = null, bool fails = false)
        {
            var response = await _fixture.SendAsync(client, body == null ? HttpMethod.Get : HttpMethod.Post, Files + action, body);
            Assert.True(response.Value<bool>("success") != fails);
            return fails ? response["error"]["message"] : response["result"];
        }

        private async Task<string> PostAsync(HttpClient client, JToken signature, string text, bool fails = false)
        {
            // The signature supplies the object key, its Authorization and the URL to post to. The
            // text is sent as a text/plain file part.
            var form = new MultipartFormDataContent { { new StringContent(signature.Value<string>("key")), "Key" }, { new StringContent(signature.Value<string>("authorization")), "Authorization" } };
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text)) { Headers = { ContentType = new MediaTypeHeaderValue("text/plain") } }, "file", "f.txt");
            var response = JObject.Parse(await (await client.PostAsync(signature.Value<string>("url"), form)).Content.ReadAsStringAsync());
            Assert.True(response.Value<bool>("success") != fails);
            // Returns key?Authorization=..., which can be appended to /OssProxyClient/ to read the
            // object back.
            return signature.Value<string>("key") + "?Authorization=" + signature.Value<string>("authorization");
        }

        [Fact]
        public async Task A_bill_file_goes_through_the_proxy_into_the_store_and_is_listed_moved_fetched_by_every_route_and_deleted()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var user = await _fixture.CreateUserAsync(tenant.Id);
            var client = await _fixture.LoginAsync(tenant.TenancyName, user.UserName);
            var bill = new { billName = "PurchaseOrder", billId = "R1", path = "/" };

            // The extension check comes before the bill lookup: an .exe under an unknown bill
            // reports the extension, and only a .txt reaches the unknown-bill error.
            Assert.Equal("非常规文档文件,禁止上传!", await CallAsync(client, "UpLoadBillFile", new { billName = "Nope", fileName = "a.exe" }, true));
            Assert.Equal("业务单据[Nope]不存在!", await CallAsync(client, "UpLoadBillFile", new { billName = "Nope", fileName = "a.txt" }, true));
            var folder = await CallAsync(client, "CreateDicOfBill", new { bill.billName, bill.billId, bill.path, fileName = "docs" });
            var upload = await CallAsync(client, "UpLoadBillFile", new { bill.billName, bill.billId, bill.path, fileName = "合同.txt" });
            var key = await PostAsync(client, upload["signature"], "bill file");
            // A second post on the same signature, this time with an empty body, must fail.
            await PostAsync(client, upload["signature"], "", true);
            var other = await PostAsync(client, (await CallAsync(client, "FileUpLoad", new { fileName = "o.txt" }))["signature"], "other file");
            Assert.Equal("CaihOss", (await CallAsync(client, "FileUpLoadTest", new { billName = "PurchaseOrder", billType = 101, fileName = "t.txt" })).Value<string>("provider"));
            // Waits so the store's upload callbacks are recorded before sizes are read.
            await Task.Delay(500);

            var id = upload.Value<long>("id");
            // "bill file" is 9 UTF-8 bytes.
            Assert.Equal(9, (await CallAsync(client, "Get?fileId=" + id)).Value<long>("size"));
            var usable = await CallAsync(client, "GetTenantUsableSize");
            // Four records: the docs folder, 合同.txt, o.txt and t.txt. Sizes 9 and 10 ("other
            // file") give 19; t.txt was never posted.
            Assert.Equal((4L, 19L), (usable.Value<long>("count"), usable.Value<long>("size")));
            // Under R1 at "/" there are the docs folder and 合同.txt.
            Assert.Equal(2, (await CallAsync(client, "GetAllPaged?BillName=PurchaseOrder&BillId=R1&Path=/&ItemsPerPage=10&SortingProperty=FileName&Ascending=true")).Value<int>("totalCount"));
            Assert.Equal("/docs", (await CallAsync(client, "Move", new { ids = new[] { id }, path = "/docs" }))[0].Value<string>("path"));
            await CallAsync(client, "CreateDicOfBill", new { bill.billName, billId = "R2", bill.path, fileName = "archive" });
            // A second bill, R2, gets its own docs folder without clashing with R1's, and that
            // folder is moved into R2's archive.
            await CallAsync(client, "Move", new { ids = new[] { (await CallAsync(client, "CreateDicOfBill", new { bill.billName, billId = "R2", bill.path, fileName = "docs" })).Value<long>("id") }, path = "/archive" });
            Assert.Equal("/nope文件夹不存在!", await CallAsync(client, "Move", new { ids = new[] { id }, path = "/nope" }, true));
            // R1 now holds the docs folder at "/" and the moved file at "/docs"; R2's folders are
            // not listed.
            Assert.Equal(new[] { "/", "/docs" }, (await CallAsync(client, "GetBillFiles?billId=R1&billName=PurchaseOrder")).Select(f => f.Value<string>("path")).OrderBy(p => p));
            Assert.Equal("bill file", await client.GetStringAsync((string)await CallAsync(client, "GetDownUrl?fileId=" + id)));
            Assert.Equal("bill file", await client.GetStringAsync("/OssProxyClient/" + key));
            Assert.Equal("other file", await client.GetStringAsync("/OssProxyClient/" + other));
            var host = await _fixture.LoginAsync("", "admin");
            // The host uploads once under a bill and once with no bill.
            foreach (var (action, billName) in new[] { ("UpLoadBillFile", "PurchaseInvoice"), ("FileUpLoad", "") })
            {
                var link = await PostAsync(host, (await CallAsync(host, action, new { billName, fileName = "h.txt" }))["signature"], "host file");
                // The expiry is far ahead but the hex is not the HMAC, so the tenant's post over
                // the host's key is refused.
                await PostAsync(client, JObject.FromObject(new { key = link.Split('?')[0], authorization = "9999999999:00", url = "/OssProxyClient" }), "forged", true);
                // The host's content is unchanged, and the host's signed link also works from the
                // tenant client.
                Assert.Equal("host file", await client.GetStringAsync("/OssProxyClient/" + link));
                // "=" becomes "=1", which puts a 1 in front of the expiry. The HMAC covers
                // key:expiry, so the altered link is refused.
                Assert.False((await client.GetAsync("/OssProxyClient/" + link.Replace("=", "=1"))).IsSuccessStatusCode);
            }
            // A URL signed with an expiry one second in the past is refused.
            Assert.False((await client.GetAsync(await _fixture.CallAsync<Saas.Tenants.File.IBillRelationFiles, string>(user, f => f.DownUrlAsync(id, DateTime.Now.AddSeconds(-1))))).IsSuccessStatusCode);
            // The docs folder still holds the file moved at 544, so it cannot be deleted until 562
            // removes the file.
            Assert.Equal("当前文件夹不为空，请删除文件夹内文件！", await CallAsync(client, "BatchDelete", new { ids = new[] { folder.Value<long>("id") } }, true));
            await _fixture.SendAsync(client, HttpMethod.Delete, Files + "Delete?id=" + id);
            await CallAsync(client, "BatchDelete", new { ids = new[] { folder.Value<long>("id") } });
            // 4 + 2 R2 folders − file − docs folder = 4.
            Assert.Equal(4, (await CallAsync(client, "GetTenantUsableSize")).Value<long>("count"));
        }
    }
}
