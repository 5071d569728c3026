/*
 * Tests WeChat binding and login through the profile service and its callback endpoint. A scan is
 * simulated by posting a SCAN event to WxCallBack. The callback only answers success, so the
 * outcome is read from the last captured log line that mentions the openid. Binding uses a
 * per-user QR ticket, while login uses an anonymous ticket or an OAuth code. Both are then
 * resolved to the users bound to that openid.
 */
using System.Text;
using Abp.UI;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Sessions;
using Mirero.Saas.Sessions.Dto;
using Newtonsoft.Json.Linq;
using Saas.Weixin.OAuth;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class ProfileWeixinTests
    {
        private readonly SaasFixture _fixture;

        public ProfileWeixinTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<T> AsAsync<T>(User user, Func<ProfileAppService, Task<T>> call) => _fixture.CallAsync(user, call);

        private async Task<string> ScanAsync(string ticket, string openId)
        {
            // Only the openid and the ticket vary; the rest is a fixed SCAN event.
            var xml = $"<xml><ToUserName>gh_1</ToUserName><FromUserName>{openId}</FromUserName><CreateTime>1765700000</CreateTime><MsgType>event</MsgType><Event>SCAN</Event><EventKey>k</EventKey><Ticket>{ticket}</Ticket></xml>";
            // The query carries a fixed signature with a fixed timestamp and nonce, and the test
            // requires the plain success answer.
            var response = await _fixture.NewClient().PostAsync("/api/services/app/Profile/WxCallBack?timestamp=1&nonce=2&signature=27ce6ee145368d3f5cd3c1dfedf926b960b1bb9a", new StringContent(xml, Encoding.UTF8, "text/xml"));
            Assert.Equal("success", await response.Content.ReadAsStringAsync());
            // Log lines can come from any request, so the search matches on the openid and takes
            // the latest line.
            return _fixture.Log.Lines.Last(l => l.Contains(openId));
        }

        private async Task<string> BindAsync(User user, string openId)
        {
            var qr = JObject.FromObject(await AsAsync<object>(user, s => s.GetMyQrCodeTicketAsync()));
            // The scan's log line must end with the bind-success message naming the user, and the
            // ticket id is returned for later checks.
            Assert.EndsWith($"用户[{user.UserName}]绑定成功", await ScanAsync(qr.Value<string>("qrTicket"), openId));
            return qr.Value<string>("id");
        }

        [Fact]
        public async Task A_scanned_bind_ticket_binds_the_user_and_is_used_and_untie_removes_it()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var user = await _fixture.CreateUserAsync(tenant.Id, "张三", new[] { "Pages" });
            var openId = "o" + Guid.NewGuid().ToString("N");
            var ticketId = await BindAsync(user, openId);

            // After the scan the ticket is reported as used, while id 0 is refused.
            Assert.True(await AsAsync(user, s => s.CheckWeixinTicketUsed(int.Parse(ticketId))));
            await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(user, s => s.CheckWeixinTicketUsed(0)));
            // An unknown ticket produces the expired-QR message for this openid.
            Assert.EndsWith("二维码已失效！", await ScanAsync("unknown", openId));
            // A POST with neither query nor body is not answered with success.
            Assert.False((await _fixture.NewClient().PostAsync("/api/services/app/Profile/WxCallBack", null)).IsSuccessStatusCode);
            var profile = await AsAsync(user, s => s.GetCurrentUserProfileForEdit(user.Id));
            // The WeChat name shown is a fixed prefix plus the last six characters of the openid.
            Assert.Equal((user.UserName, tenant.Name, true, "微信用户" + openId[^6..]), (profile.UserName, profile.TenancyName, profile.IsBindWechat, profile.wechatName));
            await _fixture.RunAsync<ProfileAppService>(user, s => s.UntieMyWeChatAsync());
            Assert.False((await AsAsync(user, s => s.GetCurrentUserProfileForEdit(user.Id))).IsBindWechat);
        }

        [Fact]
        public async Task Login_tickets_from_a_scan_or_an_oauth_code_list_the_bindings_of_that_openid()
        {
            var code = Guid.NewGuid().ToString("N");
            // The openid comes from the OAuth service for a random code, so that same code can
            // later be exchanged for a login ticket.
            var openId = (await _fixture.Resolve<IWXAuthService>().Authorize(code)).openid;
            var user = await _fixture.CreateUserAsync(null);
            await BindAsync(user, openId);
            var anonymous = new User();

            var qr = JObject.FromObject(await AsAsync<object>(anonymous, s => s.GetWxLoginQrCode()));
            Assert.EndsWith("微信登录成功", await ScanAsync(qr.Value<string>("qrTicket"), openId));
            Assert.Equal(user.Id, Assert.Single(await AsAsync(anonymous, s => s.WxTicketGetUserList(qr.Value<string>("qrTicket")))).UserId);
            // Exchanging the OAuth code makes the code itself usable as a ticket for
            // WxTicketGetUserList.
            await AsAsync<object>(anonymous, s => s.GetWeChatCodeToTicket(code));
            Assert.Equal(user.Id, Assert.Single(await AsAsync(anonymous, s => s.WxTicketGetUserList(code))).UserId);
            await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(anonymous, s => s.WxTicketGetUserList("unknown")));
        }

        [Fact]
        public async Task Permission_trees_and_the_js_api_signature()
        {
            var user = await _fixture.CreateUserAsync(null, null, new[] { "Pages.Administration" });

            // The edit tree lists only the one permission this user's role was granted.
            Assert.Equal(new[] { "Pages.Administration" }, (await AsAsync(user, s => s.GetPermissionsTreeForEdit())).Permissions.Select(p => p.Name));
            Assert.Equal(5, (await AsAsync(user, s => s.GetAllPermissionsTreeAsync())).GrantedPermissionNames.Count);
            var signature = await AsAsync(user, s => s.GetWeiXinJsApiSignatureAsync(new WeiXinJsApiUrlDto { StrUrl = "http://127.0.0.1/page" }));
            // The signature result echoes the URL it was asked to sign.
            Assert.Equal("http://127.0.0.1/page", signature.StrUrl);
        }
    }
}
