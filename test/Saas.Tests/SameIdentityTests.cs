/*
 * Tests an application service that links user accounts across tenants under one shared
 * external-login identity. The first test seeds an identity record for the caller, links an
 * account in another tenant, then checks the listing, the last-used account, availability and the
 * mirrored external login before unlinking it. The second test checks each refusal by its exact
 * message and that refusals store nothing. Both tests create their own tenants and users through
 * the shared fixture, so neither relies on the other's data.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.SameIdentitys;
using Mirero.Saas.SameIdentitys.Dto;
using Mirero.SaasCore.SameIdentitys;
using Xunit;

namespace Saas.Tests
{
    /// <summary>
    /// Every class in the "Saas" collection shares one fixture instance, and xUnit runs the tests
    /// of one collection one at a time.
    /// </summary>
    [Collection("Saas")]
    public class SameIdentityTests
    {
        private readonly SaasFixture _fixture;

        public SameIdentityTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Runs one service call as the given user through the fixture and returns its result.
        /// </summary>
        private Task<T> AsAsync<T>(User user, Func<SameIdentityAppService, Task<T>> call) => _fixture.CallAsync(user, call);

        [Fact]
        public async Task Accounts_of_other_tenants_are_linked_with_their_credentials_listed_and_unlinked()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var other = await _fixture.CreateTenantAsync();
            var caller = await _fixture.CreateUserAsync(tenant.Id, "甲");
            var linked = await _fixture.CreateUserAsync(other.Id, "乙");
            var key = Guid.NewGuid().ToString("N");
            // Seeds the caller's identity outside any tenant (null). Without this record, adding
            // an account is refused, as the second test shows.
            await _fixture.WithUnitOfWorkAsync(null, () => _fixture.Resolve<IRepository<WeltenexSameIdentityDo>>().InsertAsync(new WeltenexSameIdentityDo { SameProvider = "WeChat", SameProviderKey = key, IdentityAccontEntities = { new() { TenantId = tenant.Id, UserId = caller.Id } } }));
            var add = new AddSameAccountDto { TenantId = other.Id, UserNameOrEmailOrPhone = linked.UserName, Password = SaasFixture.Password };

            // Linking yields two accounts, caller plus linked. Repeating the same add still yields
            // two, so a second link to that account is not added.
            Assert.Equal(2, (await AsAsync(caller, s => s.AddSameAccountAsync(add))).Count);
            Assert.Equal(2, (await AsAsync(caller, s => s.AddSameAccountAsync(add))).Count);
            var accounts = await AsAsync(caller, s => s.GetSameIdentityAccountsAsync());
            Assert.Equal("乙", accounts.Single(a => a.UserId == linked.Id).UserName);
            Assert.Equal(caller.Id, (await AsAsync(caller, s => s.GetLastIdentityAccountAsync())).UserId);
            Assert.True(await AsAsync(caller, s => s.IsAccountAvailableAsync(other.Id, linked.Id)));
            // Linking also gives the linked user, inside its own tenant, a login carrying the
            // seeded provider key.
            await _fixture.WithUnitOfWorkAsync(other.Id, async () => Assert.Equal(key, (await _fixture.Resolve<IRepository<UserLogin, long>>().SingleAsync(l => l.UserId == linked.Id)).ProviderKey));

            // The id passed here is the listed entry's Id, not the user's id.
            await _fixture.RunAsync<SameIdentityAppService>(caller, s => s.DeleteSameAccountAsync(accounts.Single(a => a.UserId == linked.Id).Id));
            // After unlinking, the availability check throws rather than returning false, and the
            // login from the earlier step is removed.
            await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(caller, s => s.IsAccountAvailableAsync(other.Id, linked.Id)));
            await _fixture.WithUnitOfWorkAsync(other.Id, async () => Assert.Equal(0, await _fixture.Resolve<IRepository<UserLogin, long>>().CountAsync(l => l.UserId == linked.Id)));
        }

        [Fact]
        public async Task Failed_logins_unknown_tenants_and_callers_without_identity_are_refused()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var caller = await _fixture.CreateUserAsync(tenant.Id);
            var target = await _fixture.CreateUserAsync(tenant.Id);

            async Task<string> RefusedAsync(int tenantId, string userName, string password = SaasFixture.Password) =>
                (await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(caller, s => s.AddSameAccountAsync(new AddSameAccountDto { TenantId = tenantId, UserNameOrEmailOrPhone = userName, Password = password })))).Message;

            // A correct password is still refused when the caller has no identity record.
            Assert.Equal("当前账户未认证绑定!", await RefusedAsync(tenant.Id, target.UserName));
            Assert.Equal("账户|密码错误!", await RefusedAsync(tenant.Id, target.UserName, "wrong"));
            Assert.Equal("账户|密码错误!", await RefusedAsync(tenant.Id, "nobody"));
            // Tenant 0 and the nonexistent tenant -1 are refused with different messages.
            Assert.Equal("请选择租户账户!", await RefusedAsync(0, target.UserName));
            Assert.Equal("租户已失效,请联系服务商!", await RefusedAsync(-1, target.UserName));
            // The refused calls left no link and no last account behind.
            Assert.Empty(await AsAsync(caller, s => s.GetSameIdentityAccountsAsync()));
            Assert.Null(await AsAsync(caller, s => s.GetLastIdentityAccountAsync()));
        }
    }
}
