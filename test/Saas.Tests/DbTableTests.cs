/*
 * Drives the database-table registry service in-process through the fixture in two tests. The
 * first does a full create, update, list and delete round trip on two uniquely named
 * registrations. The second checks that refreshing copied values touches only one tenant's rows.
 * Every call goes through CallAsync, so each call gets its own unit of work under the session of a
 * new User, which has no tenant and id 0.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Saas.Application.Share.WeltenexDbTables;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.ClientUserActivity;
using Mirero.Saas.WeltenexDbTables;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class DbTableTests
    {
        private readonly SaasFixture _fixture;

        public DbTableTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<T> CallAsync<T>(Func<WeltenexDbTableAppService, Task<T>> call) => _fixture.CallAsync(new User(), call);

        [Fact]
        public async Task Registered_tables_are_created_updated_listed_and_deleted_and_real_columns_read()
        {
            // A GUID suffix makes the prefix unique, so the Filter below matches only the two
            // tables registered here, even in a shared database.
            var name = "T" + Guid.NewGuid().ToString("N");
            var created = await CallAsync(s => s.CreateAsync(new WeltenexDbTableDto { TableName = name + "a", Columns = new() { new() { ColumnName = "A" } } }));
            await CallAsync(s => s.CreateAsync(new WeltenexDbTableDto { TableName = name + "b", Columns = new() }));
            // The update sends a whole new column list, and the asserts below show that column A
            // is gone and only B remains.
            await CallAsync(s => s.UpdateAsync(new WeltenexDbTableDto { Id = created.Id, TableName = name + "a", Remark = "改", Columns = new() { new() { ColumnName = "B" } } }));

            // MaxResultCount 1 limits Items to one entry, while TotalCount still counts both
            // matching tables, 2.
            var page = await CallAsync(s => s.GetPagedList(new WeltenexDbTableGetListInputDto { Filter = name, MaxResultCount = 1 }));
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(("改", "B"), (page.Items.Single().Remark, page.Items.Single().Columns.Single().ColumnName));
            // GetTableStructure reads the registered columns back by table name, so it sees the
            // replaced list as well.
            Assert.Equal("B", (await CallAsync(s => s.GetTableStructure(name + "a"))).Single().ColumnName);
            await CallAsync(s => s.DeleteAsync(created.Id));
            // After deletion, Get on the removed id raises UserFriendlyException.
            await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(s => s.Get(created.Id)));
            // GetColumns reads the columns of a real database table, and on PostgreSQL the Users
            // table reports UserChName as text.
            Assert.Contains(await CallAsync(s => s.GetColumns("Users")), c => c.ColumnName == "UserChName" && c.DataType == "text");
        }

        [Fact]
        public async Task AllUpdateRedundantData_refreshes_the_copies_in_that_tenants_rows_only()
        {
            var tenant = await _fixture.CreateTenantAsync();
            var user = await _fixture.CreateUserAsync(tenant.Id, "新名");
            var records = _fixture.Resolve<IRepository<UserClientActivityRecord, long>>();
            // Both rows point at the same user and hold the same stale name, and they differ only
            // in TenantId.
            var mine = new UserClientActivityRecord { TenantId = tenant.Id, CreatorUserId = user.Id, CreatorUserName = "旧名" };
            var theirs = new UserClientActivityRecord { TenantId = tenant.Id + 1, CreatorUserId = user.Id, CreatorUserName = "旧名" };
            await _fixture.WithUnitOfWorkAsync(null, async () => { await records.InsertAsync(mine); await records.InsertAsync(theirs); });
            // This registration declares CreatorUserName as a copy of Users.UserChName, joined
            // through CreatorUserId.
            await CallAsync(s => s.CreateAsync(new WeltenexDbTableDto { TableName = "UserClientActivityRecords", Columns = new() { new() { ColumnName = "CreatorUserName", RefTableName = "Users", RefColumnName = "UserChName", RefKeyColumnName = "CreatorUserId" } } }));

            // The refresh is limited to the given tenant, and the two repository reads below show
            // that only mine changed.
            await _fixture.RunAsync<WeltenexDbTableAppService>(new User(), s => s.AllUpdateRedundantData(tenant.Id, (int)user.Id, "Users"));

            Assert.Equal("新名", (await _fixture.CallAsync<IRepository<UserClientActivityRecord, long>, UserClientActivityRecord>(new User(), r => r.GetAsync(mine.Id))).CreatorUserName);
            Assert.Equal("旧名", (await _fixture.CallAsync<IRepository<UserClientActivityRecord, long>, UserClientActivityRecord>(new User(), r => r.GetAsync(theirs.Id))).CreatorUserName);
        }
    }
}
