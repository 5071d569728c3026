/*
 * Checks sign-in and permissions against the shared host that the "Saas" collection fixture
 * provides. Login goes over HTTP through TokenAuth, and lockout is checked by calling LogInManager
 * directly. Granted permissions are read from the user-configuration endpoint, and the permission
 * list and tree come from PermissionAppService, run as a chosen user. Every test except the first
 * makes its own tenant or user through the fixture, so other tests' data does not change what it
 * asserts; the first test signs in as admin of the default tenant.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Mirero.Authorization.Permissions.Dtos;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Authorization;
using Mirero.Saas.MultiTenancy;
using Newtonsoft.Json.Linq;
using Saas.Roles;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class AuthorizationTests
    {
        private readonly SaasFixture _fixture;

        public AuthorizationTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task Login_refuses_a_wrong_password_and_the_right_one_opens_an_authorized_session()
        {
            var anonymous = _fixture.NewClient();
            // A wrong password comes back inside the ABP JSON envelope with success false, so the
            // test reads that flag and does not expect an exception.
            var refused = await _fixture.SendAsync(anonymous, HttpMethod.Post, "/api/TokenAuth/Authenticate",
                new { tenancyName = Tenant.DefaultTenantName, userNameOrEmailAddress = "admin", password = "wrong" });
            Assert.False(refused.Value<bool>("success"));
            // The client has sent no token, so the envelope marks the call as unAuthorizedRequest.
            var unauthorized = await _fixture.SendAsync(anonymous, HttpMethod.Get, "/api/services/app/ProfileTenantAppSercice/GetCurrentTenantProfile");
            Assert.True(unauthorized.Value<bool>("unAuthorizedRequest"));

            // LoginAsync returns a client that carries the token issued for admin, and later calls
            // on it run in that session.
            var client = await _fixture.LoginAsync(Tenant.DefaultTenantName, "admin");
            var profile = await _fixture.SendAsync(client, HttpMethod.Get, "/api/services/app/ProfileTenantAppSercice/GetCurrentTenantProfile");
            Assert.Equal(Tenant.DefaultTenantName, profile["result"].Value<string>("tenancyName"));
        }

        [Fact]
        public async Task Login_locks_the_user_at_the_fifth_wrong_password()
        {
            // A host user (tenant null), so LoginAsync at 439 is called without a tenancy name.
            var user = await _fixture.CreateUserAsync(null);
            var logInManager = _fixture.Resolve<LogInManager>();
            // i runs from 1 to 4, so exactly four wrong passwords give InvalidPassword and leave
            // the account open.
            for (var i = 1; i < 5; i++)
            {
                Assert.Equal(AbpLoginResultType.InvalidPassword, (await logInManager.LoginAsync(user.UserName, "wrong")).Result);
            }
            // The fifth wrong password is the first one answered with LockedOut.
            Assert.Equal(AbpLoginResultType.LockedOut, (await logInManager.LoginAsync(user.UserName, "wrong")).Result);
        }

        [Fact]
        public async Task User_configuration_grants_a_user_only_what_its_roles_grant()
        {
            var tenant = await _fixture.CreateTenantAsync();
            // A second user in the same tenant is granted MgConfigure.Select through its role, so
            // the assertion below also shows that one user's grants do not leak to another.
            await _fixture.CreateUserAsync(tenant.Id, null, new[] { "Pages", "Pages.Administration.MgConfigure.Select" });
            var user = await _fixture.CreateUserAsync(tenant.Id, null, new[] { "Pages", "Pages.Administration" });
            var client = await _fixture.LoginAsync(tenant.TenancyName, user.UserName);

            var configuration = await _fixture.SendAsync(client, HttpMethod.Get, "/AbpUserConfiguration/GetAll");

            var granted = ((JObject)configuration["result"]["auth"]["grantedPermissions"]).Properties().Select(p => p.Name);
            // Granting Pages.Administration does not bring in its children, so exactly these two
            // names are expected, sorted because the JSON object's property order is not relied
            // on.
            Assert.Equal(new[] { "Pages", "Pages.Administration" }, granted.OrderBy(n => n));
        }

        [Fact]
        public async Task GetAllPermissions_lists_each_parent_before_its_children_with_its_depth()
        {
            var user = await _fixture.CreateUserAsync(null);
            await _fixture.AsUserAsync(user, async () =>
            {
                // AsUserAsync runs the call under that user's session, and the flat list comes
                // back parent before child.
                var items = _fixture.Resolve<PermissionAppService>().GetAllPermissions().Items;

                Assert.Equal(new[] { "Pages", "Pages.Administration", "Pages.Administration.MgConfigure", "Pages.Administration.MgConfigure.Select", "Pages.Administration.MgConfigure.Update" }, items.Select(p => p.Name));
                // The levels are depths from the root, so Select and Update both sit at 3 under
                // MgConfigure at 2.
                Assert.Equal(new[] { 0, 1, 2, 3, 3 }, items.Select(p => p.Level));
            });
        }

        [Fact]
        public async Task GetCurrentAllPermissionsTree_gives_admin_every_root_and_others_their_roles_grants_once()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var admin = await _fixture.CreateUserAsync(tenant.Id);
            // The user is renamed to admin and saved inside a unit of work for its own tenant, so
            // the tree service treats it as that tenant's admin.
            admin.UserName = "admin";
            await _fixture.WithUnitOfWorkAsync(tenant.Id, () => _fixture.Resolve<IRepository<User, long>>().UpdateAsync(admin));
            Task<ListResultDto<TreePermissionDto>> TreeAsync(User user) =>
                _fixture.CallAsync<PermissionAppService, ListResultDto<TreePermissionDto>>(user, s => s.GetCurrentAllPermissionsTree());

            // Admin gets a single root whose only chain runs Pages, then Administration, then
            // MgConfigure.
            Assert.Equal("Pages.Administration.MgConfigure", Assert.Single((await TreeAsync(admin)).Items).Children.Single().Children.Single().Name);
            // Pages is named in both permission arrays, yet "Pages0" requires exactly one root
            // called Pages with zero children, so duplicate grants are merged.
            Assert.Equal("Pages0", Assert.Single((await TreeAsync(await _fixture.CreateUserAsync(tenant.Id, null, new[] { "Pages" }, new[] { "Pages" }))).Items.Select(p => p.Name + p.Children.Count)));
            // A user granted only Pages.Administration still gets exactly one root item.
            Assert.Single((await TreeAsync(await _fixture.CreateUserAsync(tenant.Id, null, new[] { "Pages.Administration" }))).Items);
        }
    }
}
