/*
 * Stores a client-activity record for a user in each of two tenants, plus one inserted directly
 * with TenantId -1, which matches no tenant. It then queries them as the host and as a tenant user
 * with different filters. All ClientIds begin with one fresh GUID and the query's ClientId
 * defaults to it, so the filter matches all three rows by substring.
 */
using Abp.UI;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.ClientUserActivity;
using Saas.Application.Services.Dtos;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class ClientActivityTests
    {
        private readonly SaasFixture _fixture;

        public ClientActivityTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task Records_are_stored_with_their_creator_and_found_across_tenants_by_each_filter()
        {
            var client = Guid.NewGuid().ToString("N");
            var first = await _fixture.CreateTenantAsync(null, "甲" + client);
            var second = await _fixture.CreateTenantAsync();
            var zhang = await _fixture.CreateUserAsync(first.Id, "张" + client);
            var li = await _fixture.CreateUserAsync(second.Id, "李" + client);
            await _fixture.AsUserAsync(zhang, () => _fixture.Resolve<UserClientActivityRecordAppService>().CreateActivityRecord(new ClientActivityDto { ClientId = client + "-pc", RecordNode = "保存单据", ActivityType = "Save", Remark = "备注一" }));
            await _fixture.AsUserAsync(li, () => _fixture.Resolve<UserClientActivityRecordAppService>().CreateActivityRecord(new ClientActivityDto { ClientId = client + "-app", RecordNode = "登录", ActivityType = "Login", Remark = "备注二" }));
            await _fixture.WithUnitOfWorkAsync(null, () => _fixture.Resolve<Abp.Domain.Repositories.IRepository<UserClientActivityRecord, long>>().InsertAsync(new UserClientActivityRecord { TenantId = -1, ClientId = client + "-gone" }));

            async Task<List<UserClientActivityRecordDto>> QueryAsync(QueryPagedRequestClientActivityDto input, User caller = null)
            {
                // The time window is set to five minutes either side of now, so only this run's
                // records fall inside it.
                input.ClientId ??= client;
                input.StartTime = DateTime.Now.AddMinutes(-5);
                input.EndTime = DateTime.Now.AddMinutes(5);
                input.ItemsPerPage = 10;
                List<UserClientActivityRecordDto> items = null;
                // Without a caller the query runs as a user with no tenant, which sees every
                // tenant's records.
                await _fixture.AsUserAsync(caller ?? new User(), async () => items = (await _fixture.Resolve<UserClientActivityRecordAppService>().GetAllPagedAsync(input)).Items.ToList());
                return items;
            }

            var all = await QueryAsync(new() { SortingProperty = "Id", Ascending = true });
            Assert.Equal(new[] { first.Id, second.Id, -1 }, all.Select(r => r.TenantId));
            // A record whose tenant does not exist is still returned, with the fixed name 失效租户.
            Assert.Equal("失效租户", all[2].TenantName);
            Assert.Equal((zhang.Id, zhang.UserChName, first.Name, first.TenancyName), (all[0].CreatorUserId, all[0].CreatorUserName, all[0].TenantName, all[0].TenancyName));
            // Queried as li, only the record from li's own tenant comes back.
            Assert.Equal(second.Id, Assert.Single(await QueryAsync(new(), li)).TenantId);
            // The tenancy filter matches the tenant's Name here and its TenancyName at 719. The
            // user filter matches UserName here and UserChName at 719.
            Assert.Equal(first.Id, Assert.Single(await QueryAsync(new() { TenancyName = first.Name, UserName = zhang.UserName })).TenantId);
            Assert.Single(await QueryAsync(new() { TenancyName = first.TenancyName, UserName = zhang.UserChName }));
            // Each field is matched by substring: "-a" finds "-app", "登" finds 登录 and "Log" finds
            // Login.
            Assert.Single(await QueryAsync(new() { ClientId = client + "-a", RecordNode = "登", ActivityType = "Log", Remark = "二" }));
            // Filtering by user name without naming a tenant is refused.
            var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => QueryAsync(new() { UserName = zhang.UserName }));
            Assert.Equal("指定查询用户名称,请选择租户!", refused.Message);
        }
    }
}
