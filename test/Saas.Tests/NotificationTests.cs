/*
 * Checks the user-notification service against seeded data. One tenant notification carrying bill
 * data is fanned out to three per-user rows whose states and creation times are set by hand. The
 * tests then read, delete, page, date-filter and bulk-update those rows, and confirm that another
 * user cannot reach them. Each call runs under a chosen user through the fixture.
 */
using Abp.Domain.Repositories;
using Abp.Notifications;
using Abp.UI;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Notifications;
using Newtonsoft.Json;
using Saas.Notifications;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class NotificationTests
    {
        /// <summary>
        /// Set once when the type is first used, so every seeded time and filter bound is measured
        /// from the same midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;
        private readonly SaasFixture _fixture;

        public NotificationTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private async Task<(User, Guid[])> UserWithNotificationsAsync()
        {
            var user = await _fixture.CreateUserAsync(null);
            var data = new BillNotificationData { BillName = "PurchaseOrder", BillId = "R1", Message = "请审核" };
            // The data is stored as JSON together with its assembly-qualified type name, which is
            // what later lets a BillNotificationData be read back.
            var notification = new TenantNotificationInfo { NotificationName = "Bill", Data = JsonConvert.SerializeObject(data), DataTypeName = typeof(BillNotificationData).AssemblyQualifiedName };
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            // The seeded rows are: ids[0] unread at Today+1h, ids[1] unread at Today-2d, and
            // ids[2] read at Today+2h. The ordering asserts below follow from these times.
            var states = new[] { (UserNotificationState.Unread, Today.AddHours(1)), (UserNotificationState.Unread, Today.AddDays(-2)), (UserNotificationState.Read, Today.AddHours(2)) };
            await _fixture.WithUnitOfWorkAsync(null, async () =>
            {
                await _fixture.Resolve<IRepository<TenantNotificationInfo, Guid>>().InsertAsync(notification);
                for (var i = 0; i < ids.Length; i++)
                {
                    await _fixture.Resolve<IRepository<UserNotificationInfo, Guid>>().InsertAsync(new UserNotificationInfo(ids[i]) { UserId = user.Id, TenantNotificationId = notification.Id, State = states[i].Item1, CreationTime = states[i].Item2 });
                }
            });
            return (user, ids);
        }

        private Task<T> AsAsync<T>(User user, Func<UserNotificationsAppService, Task<T>> call) => _fixture.CallAsync(user, call);

        [Fact]
        public async Task One_notification_is_read_and_deleted_only_by_its_user()
        {
            var (user, ids) = await UserWithNotificationsAsync();
            var other = await _fixture.CreateUserAsync(null);

            await _fixture.RunAsync<UserNotificationsAppService>(user, s => s.ReadUserNotificationAsync(ids[0]));
            await _fixture.RunAsync<UserNotificationsAppService>(user, s => s.DeleteUserNotificationAsync(ids[1]));
            // Reading ids[0] and deleting ids[1] leaves two read rows, ids[0] and ids[2].
            Assert.Equal(2, await AsAsync(user, s => s.GetUserNotificationCountAsync(UserNotificationState.Read)));
            foreach (var call in new Func<UserNotificationsAppService, Task>[] { s => s.GetUserNotificationAsync(ids[0]), s => s.ReadUserNotificationAsync(ids[2]), s => s.DeleteUserNotificationAsync(ids[0]) })
            {
                // For get, read and delete alike, another user gets the not-found message for rows
                // that exist but belong to someone else.
                Assert.Equal("消息不存在", (await Assert.ThrowsAsync<UserFriendlyException>(() => _fixture.RunAsync(other, call))).Message);
            }
            await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(user, s => s.GetUserNotificationAsync(ids[1])));
        }

        [Fact]
        public async Task Lists_and_counts_follow_state_dates_and_paging_and_read_all_and_delete_all_follow_their_filters()
        {
            var (user, ids) = await UserWithNotificationsAsync();

            // Listed newest first: ids[2] at +2h, then ids[0] at +1h, then ids[1] at -2d.
            Assert.Equal(new[] { ids[2], ids[0], ids[1] }, (await AsAsync(user, s => s.GetUserNotificationsAsync())).Select(n => n.Id));
            // Unread only, skipping 0 and taking 1, gives the newest unread row, ids[0].
            Assert.Equal(new[] { ids[0] }, (await AsAsync(user, s => s.GetUserNotificationsAsync(UserNotificationState.Unread, 0, 1))).Select(n => n.Id));
            // The window from Today-3d to Today keeps only ids[1], which was created two days
            // back.
            Assert.Equal(new[] { ids[1] }, (await AsAsync(user, s => s.GetUserNotificationsAsync(null, 0, 5, Today.AddDays(-3), Today))).Select(n => n.Id));

            // Deletes unread rows from Today onward, which removes only ids[0].
            await _fixture.RunAsync<UserNotificationsAppService>(user, s => s.DeleteAllUserNotificationsAsync(UserNotificationState.Unread, Today));
            Assert.Equal(new[] { ids[2], ids[1] }, (await AsAsync(user, s => s.GetUserNotificationsAsync())).Select(n => n.Id));
            await _fixture.RunAsync<UserNotificationsAppService>(user, s => s.ReadAllUserNotificationAsync());
            Assert.Equal(2, await AsAsync(user, s => s.GetUserNotificationCountAsync(UserNotificationState.Read)));
            // With the bound given as the third argument, rows before Today are deleted, which
            // removes ids[1].
            await _fixture.RunAsync<UserNotificationsAppService>(user, s => s.DeleteAllUserNotificationsAsync(null, null, Today));
            Assert.Equal(new[] { ids[2] }, (await AsAsync(user, s => s.GetUserNotificationsAsync())).Select(n => n.Id));
        }

        [Fact]
        public async Task Bill_notifications_carry_the_bill_and_opening_one_reads_it()
        {
            var (user, ids) = await UserWithNotificationsAsync();

            // Two unread rows exist, and with these page arguments the single item returned is the
            // older one, ids[1].
            var page = await AsAsync(user, s => s.GetUserBusinessBillNotificationList(UserNotificationState.Unread, 1, 1));
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(ids[1], Assert.Single(page.Items).UserNotificationId);
            // Opening a bill notification returns the deserialized bill data and, as the next
            // assert shows, marks the row read.
            var opened = await AsAsync(user, s => s.GetBusinessBillNotification(ids[0]));
            Assert.Equal(("PurchaseOrder", "R1", "请审核"), (opened.billNotificationData.BillName, opened.billNotificationData.BillId, opened.billNotificationData.Message));
            Assert.Equal(UserNotificationState.Read, (await AsAsync(user, s => s.GetUserNotificationAsync(ids[0]))).State);
        }
    }
}
