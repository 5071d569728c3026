/*
 * Tests three separate features against the running host. The first is a per-user UI theme setting
 * changed over HTTP. The second is the current tenant profile with its trial end. The third is the
 * XML reply of the WeChat event endpoint. The theme test logs in two users of one tenant and
 * compares what the configuration endpoint reports to each.
 */
using System.Text;
using Mirero.Saas.Sessions;
using Mirero.Saas.MultiTenancy;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class ProfileAndConfigurationTests
    {
        private readonly SaasFixture _fixture;

        public ProfileAndConfigurationTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ChangeUiTheme_changes_only_that_users_theme()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var user = await _fixture.CreateUserAsync(tenant.Id);
            var other = await _fixture.CreateUserAsync(tenant.Id);
            var client = await _fixture.LoginAsync(tenant.TenancyName, user.UserName);
            var otherClient = await _fixture.LoginAsync(tenant.TenancyName, other.UserName);

            // Only the first user changes the theme.
            await _fixture.SendAsync(client, HttpMethod.Post, "/api/services/app/Configuration/ChangeUiTheme", new { theme = "blue" });

            var mine = await _fixture.SendAsync(client, HttpMethod.Get, "/AbpUserConfiguration/GetAll");
            var theirs = await _fixture.SendAsync(otherClient, HttpMethod.Get, "/AbpUserConfiguration/GetAll");
            Assert.Equal("blue", mine["result"]["setting"]["values"].Value<string>("App.UiTheme"));
            // The other user still reads red, so the change was stored for one user only.
            Assert.Equal("red", theirs["result"]["setting"]["values"].Value<string>("App.UiTheme"));
        }

        [Fact]
        public async Task GetCurrentTenantProfile_gives_the_tenant_the_trial_end_only_in_a_trial_and_null_to_the_host()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var trialEnd = new DateTime(2027, 1, 31);
            var trialTenant = await _fixture.CreateTenantAsync();
            (trialTenant.IsInTrialPeriod, trialTenant.SubscriptionEndUtc) = (true, trialEnd);
            await _fixture.WithUnitOfWorkAsync(null, () => _fixture.Resolve<Abp.Domain.Repositories.IRepository<Tenant>>().UpdateAsync(trialTenant));
            var user = await _fixture.CreateUserAsync(tenant.Id);
            var trialUser = await _fixture.CreateUserAsync(trialTenant.Id);
            var service = _fixture.Resolve<IProfileTenantAppSercice>();

            // A tenant outside a trial gets a profile whose trial end is null.
            await _fixture.AsUserAsync(user, async () => Assert.Null((await service.GetCurrentTenantProfileAsync()).TrialPeriodEndUtc));
            await _fixture.AsUserAsync(trialUser, async () => Assert.Equal(trialEnd, (await service.GetCurrentTenantProfileAsync()).TrialPeriodEndUtc));
            // A new User has no tenant, so the call runs as the host and gets no profile at all.
            await _fixture.AsUserAsync(new Mirero.Saas.Authorization.Users.User(), async () => Assert.Null(await service.GetCurrentTenantProfileAsync()));
        }

        [Theory]
        [InlineData("GET")]
        [InlineData("POST")]
        public async Task WeiXin_event_answers_the_posted_xml_under_root_xml(string method)
        {
            // The same XML body is sent with either verb.
            var request = new HttpRequestMessage(new HttpMethod(method), "/api/services/app/WeiXinEventOpen/Event?msg_signature=s&timestamp=1&nonce=n")
            {
                Content = new StringContent("<event><MsgType>event</MsgType></event>", Encoding.UTF8, "application/xml")
            };

            var response = await _fixture.NewClient().SendAsync(request);

            // The reply is XML whose root element is named xml, and the MsgType child is carried
            // over.
            Assert.Equal("application/xml", response.Content.Headers.ContentType.MediaType);
            var xml = System.Xml.Linq.XElement.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("xml", xml.Name.LocalName);
            Assert.Equal("event", xml.Element("MsgType").Value);
        }
    }
}
