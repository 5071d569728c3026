/*
 * Exercises the configuration-parameter service with users that hold set permissions. It covers
 * paging, batch value writes, checking values against each row's ValueType, and refusing writes
 * without the update permission. Rows are seeded directly through the repository. The service is
 * then resolved and called inside AsUserAsync, so authorization sees the test user. Stored values
 * are read back afterwards in separate units of work, which shows what was actually committed.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Framework.InnerData;
using Mirero.Saas.Authorization.Users;
using Mirero.SaasCore.ProcessConfs;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class MgConfigureTests
    {
        /// <summary>
        /// These permission names are granted on top of the base MgConfigure permission: Select is
        /// used for reading and Update for writing.
        /// </summary>
        private const string Select = "Pages.Administration.MgConfigure.Select", Update = "Pages.Administration.MgConfigure.Update";
        private readonly SaasFixture _fixture;

        public MgConfigureTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private async Task<List<WeltenexConfigureEntity>> InsertAsync(params (string ValueType, string Value)[] rows)
        {
            // Each row gets a GUID-based Name, so seeding never clashes with rows left by other
            // tests in the shared database.
            var entities = rows.Select(r => new WeltenexConfigureEntity { Name = "c" + Guid.NewGuid().ToString("N"), Label = "参数", ValueType = r.ValueType, Value = r.Value }).ToList();
            var repository = _fixture.Resolve<IRepository<WeltenexConfigureEntity>>();
            // Inserted with a null tenant id, so the rows belong to the host.
            await _fixture.WithUnitOfWorkAsync(null, async () => entities.ForEach(e => repository.InsertAndGetId(e)));
            return entities;
        }

        private async Task<string> ValueAsync(int id) => (await _fixture.CallAsync<IRepository<WeltenexConfigureEntity>, WeltenexConfigureEntity>(new User(), r => r.GetAsync(id))).Value;

        private Task<User> ConfigureUserAsync(params string[] permissions)
        {
            // All permissions go into one string array, so CreateUserAsync makes a single role
            // holding the base permission plus the extras.
            return _fixture.CreateUserAsync(null, null, new[] { "Pages.Administration.MgConfigure" }.Concat(permissions).ToArray());
        }

        [Fact]
        public async Task GetAllPaged_gives_a_sorted_page_and_the_total()
        {
            var rows = await InsertAsync(("int", "1"), ("int", "2"), ("int", "3"));
            var user = await ConfigureUserAsync(Select);
            var page = await _fixture.CallAsync<IMgConfigureAppService, PagedResultDto<WeltenexConfigureDto>>(user, s => s.GetAllPagedAsync(new EditQueryPageRequestWeltenexConfigureDto { PageNumber = 1, ItemsPerPage = 2, SortingProperty = "Id" }));

            // TotalCount is compared with a live repository count rather than 3, because the table
            // may hold rows from other tests.
            Assert.Equal(await _fixture.CallAsync<IRepository<WeltenexConfigureEntity>, int>(user, r => r.CountAsync()), page.TotalCount);
            Assert.Equal(rows[0].Id, page.Items[0].Id);
        }

        [Fact]
        public async Task BatchSetValue_and_BatchUpdate_store_each_value_and_skip_id_0()
        {
            var rows = await InsertAsync(("bool", "true"), ("float", "1.5"), ("string", "a"));
            var user = await ConfigureUserAsync(Update);
            await _fixture.AsUserAsync(user, async () =>
            {
                var service = _fixture.Resolve<IMgConfigureAppService>();
                // The entry with Id 0 matches no row, and the test expects it to be skipped
                // without an error.
                await service.BatchSetValueAsync(new List<SetConfValueDto> { new() { Id = rows[0].Id, Value = "false" }, new() { Id = 0, Value = "x" } });
                await service.BatchUpdateAsync(new List<UpdateWeltenexConfigureDto> { new() { Id = rows[1].Id, Value = "2.25" }, new() { Id = rows[2].Id, Value = "b" } });
            });

            // Each value is stored as the given string, so for example the float row changes from
            // 1.5 to 2.25.
            Assert.Equal(new[] { "false", "2.25", "b" }, await Task.WhenAll(rows.Select(r => ValueAsync(r.Id))));
        }

        [Fact]
        public async Task A_value_that_does_not_parse_is_refused_and_nothing_of_the_call_is_stored()
        {
            var rows = await InsertAsync(("int", "1"), ("int", "2"));
            var user = await ConfigureUserAsync(Update);
            var service = _fixture.Resolve<IMgConfigureAppService>();
            // The int row rejects 1.5. The exception leaves AsUserAsync before CompleteAsync, so
            // the accepted 5 on the first row is discarded too.
            var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => _fixture.AsUserAsync(user, () => service.BatchUpdateAsync(new List<UpdateWeltenexConfigureDto> { new() { Id = rows[0].Id, Value = "5" }, new() { Id = rows[1].Id, Value = "1.5" } })));
            Assert.Equal("配置的Value不合法", refused.Message);

            // Both rows still hold their seeded values, 1 and 2.
            Assert.Equal(new[] { "1", "2" }, await Task.WhenAll(rows.Select(r => ValueAsync(r.Id))));
        }

        [Fact]
        public async Task A_user_without_the_update_permission_cannot_update()
        {
            var rows = await InsertAsync(("int", "1"));
            var user = await ConfigureUserAsync(Select);
            var service = _fixture.Resolve<IMgConfigureAppService>();
            // Both write methods are refused for a user who holds Select only.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => _fixture.AsUserAsync(user, () => service.BatchUpdateAsync(new List<UpdateWeltenexConfigureDto> { new() { Id = rows[0].Id, Value = "2" } })));
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => _fixture.AsUserAsync(user, () => service.BatchSetValueAsync(new List<SetConfValueDto> { new() { Id = rows[0].Id, Value = "2" } })));
        }
    }
}
