/*
 * Covers the self-service password flows: changing a password, sending and verifying codes by
 * email and SMS, and retrieving a password with a code. Each test builds its own tenant and a user
 * with phone and email set. When a case needs a code of a given age, the test plants code records
 * directly in the NotificationLogging table. Results are checked through service errors, the
 * user's AccessFailedCount, the stored log rows and real logins.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Saas.Authorization;
using Mirero.Saas.Authorization.Users;
using Mirero.UserManagement.Users.Dtos;
using Mirero.UserManagement.Users.UserNotifications;
using Mirero.UserManagerment.Users.UserNotifications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class PasswordTests
    {
        private readonly SaasFixture _fixture;

        public PasswordTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<T> CallAsync<T>(User user, Func<UserNotificationAppService, Task<T>> call) => _fixture.CallAsync(user, call);

        private async Task<(User, string, VerifyInput)> UserAsync(string phone = "13812345678")
        {
            // The display name is made unique too, and it is what VerifyInput and
            // ChangeNewPassword pass as TenantName.
            var tenant = await _fixture.CreateTenantAsync(null, "租户" + Guid.NewGuid().ToString("N"));
            var user = await _fixture.CreateUserAsync(tenant.Id);
            (user.PhoneNumber, user.EmailAddress) = (phone, user.UserName + "@example.test");
            // Phone and email are written in a separate update under the tenant's filter, because
            // CreateUserAsync sets neither.
            await _fixture.WithUnitOfWorkAsync(tenant.Id, () => _fixture.Resolve<IRepository<User, long>>().UpdateAsync(user));
            return (user, tenant.TenancyName, new VerifyInput { TenantName = tenant.Name, UserName = user.UserName, Phone = phone, EmailAddress = user.EmailAddress, TransmissionType = TransmissionType.phone });
        }

        /// <summary>
        /// Plants a phone code record dated minutesAgo minutes back. TenantId.Value requires a
        /// tenant user, which UserAsync always creates.
        /// </summary>
        private Task LogCodeAsync(User user, string code, double minutesAgo) => _fixture.WithUnitOfWorkAsync(null, () => _fixture.Resolve<IRepository<NotificationLogging>>()
            .InsertAsync(new NotificationLogging { UserId = user.Id, TenantId = user.TenantId.Value, Content = code, TransmissionType = TransmissionType.phone, CreationTime = DateTime.Now.AddMinutes(-minutesAgo) }));

        [Fact]
        public async Task ChangePassword_checks_the_old_and_new_passwords_and_the_new_one_logs_in()
        {
            var (user, tenancyName, _) = await UserAsync();
            Task<object> ChangeAsync(string current, string next, string confirm) => CallAsync(user, s => s.ChangePasswordAsync(new ModifyPasswordInput { CurrentPassword = current, NewPassword = next, ConfirmPassword = confirm }));
            // Each of these must be refused: two wrong current passwords, an empty one, and a
            // correct current password with a mismatched confirmation.
            foreach (var (current, next, confirm) in new[] { ("wrong", "n1", "n1"), ("", "n1", "n1"), ("n1", "n1", "n1"), (SaasFixture.Password, "n1", "n2") })
            {
                await Assert.ThrowsAsync<UserFriendlyException>(() => ChangeAsync(current, next, confirm));
            }
            await ChangeAsync(SaasFixture.Password, "n1", "n1");
            // Logging in over HTTP with the new password shows that it was stored.
            await _fixture.LoginAsync(tenancyName, user.UserName, "n1");
        }

        [Fact]
        public async Task Codes_go_out_by_mail_and_sms_are_logged_verified_and_limited()
        {
            var (user, _, input) = await UserAsync();
            input.TransmissionType = TransmissionType.email;
            Assert.True(JObject.FromObject(await CallAsync(user, s => s.EmailSendCodeAsync(input))).Value<bool>("success"));
            input.TransmissionType = TransmissionType.phone;
            // The email send left exactly one log row for this user.
            Assert.Equal(1, await _fixture.CallAsync<IRepository<NotificationLogging>, int>(user, r => r.CountAsync(l => l.UserId == user.Id)));
            var sms = (await CallAsync(user, s => s.SMSSendCodeAsync(input))).ToString();
            // A second SMS sent right after the first is refused as too frequent.
            Assert.Equal("该业务操作过于频繁!", (await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.SMSSendCodeAsync(input)))).Message);

            input.Code = "000000";
            // A wrong code fails verification and raises the user's AccessFailedCount to 1.
            await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.VerifyUserInfoAsync(input)));
            Assert.Equal(1, (await _fixture.CallAsync<UserManager, User>(user, m => m.GetUserByIdAsync(user.Id))).AccessFailedCount);
            // The SMS send logged exactly one phone record, and its Content is the code that was
            // sent.
            input.Code = (await _fixture.CallAsync<IRepository<NotificationLogging>, NotificationLogging>(user, r => r.SingleAsync(l => l.UserId == user.Id && l.TransmissionType == TransmissionType.phone))).Content;
            // The SMS response text contains neither the code nor the phone number.
            Assert.DoesNotMatch(input.Code + "|" + input.Phone, sms);
            await CallAsync(user, s => s.VerifyUserInfoAsync(input));
            // The masked phone keeps only the first three and last two digits.
            Assert.Equal("138******78", await CallAsync(user, s => s.GetCellPhoneFragment(input)));
            // Six more phone records, each 1.5 minutes old, must make the next SMS send fail.
            for (var i = 0; i < 6; i++)
            {
                await LogCodeAsync(user, null, 1.5);
            }
            await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.SMSSendCodeAsync(input)));
        }

        [Fact]
        public async Task RetrievePassword_takes_a_fresh_right_code_and_five_wrong_codes_lock_the_user()
        {
            var (user, tenancyName, input) = await UserAsync("12345");
            // GetCellPhoneFragment refuses the five-digit phone number.
            await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.GetCellPhoneFragment(input)));
            // One code is 31 minutes old and one is 2 minutes old, and RetrievePassword rejects
            // the older one with the expired message.
            await LogCodeAsync(user, "111111", 31);
            await LogCodeAsync(user, "222222", 2);
            var retrieve = new ChangeNewPassword { TenantName = input.TenantName, UserName = user.UserName, Phone = input.Phone, TransmissionType = TransmissionType.phone, Code = "111111", NewPassword = "n1", ConfirmPassword = "n1" };

            Assert.Equal("验证码已过期!", (await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.RetrievePasswordAsync(retrieve)))).Message);
            // The fresh code is verified, then used to set the new password, which is then proved
            // by a login.
            retrieve.Code = input.Code = "222222";
            await CallAsync(user, s => s.VerifyUserInfoAsync(input));
            await CallAsync(user, s => s.RetrievePasswordAsync(retrieve));
            await _fixture.LoginAsync(tenancyName, user.UserName, "n1");
            // After the successful reset, five more calls with the same request are all refused,
            // and the login manager then reports the user as locked out.
            for (var i = 0; i < 5; i++)
            {
                await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync(user, s => s.RetrievePasswordAsync(retrieve)));
            }
            Assert.Equal(AbpLoginResultType.LockedOut, (await _fixture.Resolve<LogInManager>().LoginAsync(user.UserName, "n1", tenancyName)).Result);
        }
    }
}
