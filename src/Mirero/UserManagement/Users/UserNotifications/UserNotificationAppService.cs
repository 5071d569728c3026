/*
 * Handles password changes for signed-in users and a forgotten-password flow in which a six-digit
 * code is sent by email or SMS, stored as a NotificationLogging row, checked, and then spent to
 * reset the password. The send methods resolve tenant and user through AuthenticationAsync and
 * insert an unverified code row. VerifyUserInfoAsync marks the latest unverified row as verified,
 * and RetrievePasswordAsync accepts any matching row not yet used and at most 30 minutes old, then
 * marks it used. Wrong codes are counted as failed access on the user in a separate unit of work,
 * so lockout builds up even though the request itself fails.
 */
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;
using Abp.Application.Services;
using Abp.Domain.Repositories;
using Mirero.Saas.MultiTenancy;
using Abp.Authorization;
using Abp.UI;
using Microsoft.AspNetCore.Identity;
using System.Threading.Tasks;
using System;
using Mirero.UserManagement.Users.Dtos;
using Microsoft.AspNetCore.Hosting;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Mirero.UserManagerment.Users.UserNotifications;
using System.Net.Mail;
using IO = System.IO;
using System.Net;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;
using Abp.Domain.Uow;
using Abp.Authorization.Users;
using Abp.IdentityFramework;
using Abp.Localization;
using System.Linq;
using System.Security.Cryptography;
using System.Transactions;

namespace Mirero.UserManagement.Users.UserNotifications
{
    /// <summary>
    /// The forgotten-password methods carry no authorization attribute, so they can be called
    /// before sign-in. Only ChangePasswordAsync requires a session.
    /// </summary>
    public class UserNotificationAppService : ApplicationService
    {
        /// <summary>
        /// Turns a tenant name into a tenant; a missing name means the host side, where tenantId is
        /// null.
        /// </summary>
        private readonly IMgTenantCache _tenantCache;
        private readonly UserManager _userManager;
        private readonly IPasswordHasher<User> _passwordHasher;
        /// <summary>
        /// Looks up users by user name plus either email or phone, as chosen by a boolean flag.
        /// </summary>
        private readonly INotificationRepository _notificationRepository;
        /// <summary>
        /// Stores the sent codes together with their state, channel and creation time; every send,
        /// check and throttle below queries this store.
        /// </summary>
        private readonly IRepository<NotificationLogging> _repository;
        protected readonly IConfiguration _configuration;
        protected readonly IUnitOfWorkManager _unitOfWorkManager;
        protected readonly ILocalizationManager localizationManager;

        public UserNotificationAppService(
            IMgTenantCache tenantCache,
            UserManager userManager,
            IPasswordHasher<User> passwordHasher,
            IWebHostEnvironment env,
            INotificationRepository notificationRepository,
            IRepository<NotificationLogging> repository,
            IUnitOfWorkManager unitOfWorkManager,
            ILocalizationManager localizationManager,
            IConfiguration configuration)
        {
            _tenantCache = tenantCache;
            _userManager = userManager;
            _passwordHasher = passwordHasher;
            _notificationRepository = notificationRepository;
            _repository = repository;
            _unitOfWorkManager = unitOfWorkManager;
            this.localizationManager = localizationManager;
            _configuration = configuration;
        }

        #region  公共模块方法
        /// <summary>
        /// 修改当前登录用户密码
        /// </summary>
        [AbpAuthorize]
        public async Task<object> ChangePasswordAsync(ModifyPasswordInput input)
        {
            // Inputs are trimmed before the emptiness checks, so a password made only of spaces
            // counts as empty.
            input.CurrentPassword = input.CurrentPassword.Trim();
            input.NewPassword = input.NewPassword.Trim();
            input.ConfirmPassword = input.ConfirmPassword.Trim();
            if (string.IsNullOrWhiteSpace(input.CurrentPassword)
                || string.IsNullOrWhiteSpace(input.NewPassword)
                || string.IsNullOrWhiteSpace(input.ConfirmPassword))
            {
                throw new UserFriendlyException("密码不能为空");
            }
            // Compares the trimmed values, so an old and new password that differ only in outer
            // spaces are treated as the same.
            if (input.CurrentPassword == input.NewPassword)
            {
                throw new UserFriendlyException("新旧密码不能相同");
            }
            if (input.ConfirmPassword != input.NewPassword)
            {
                throw new UserFriendlyException("新密码与确认密码不一致");
            }

            // Needs a signed-in session; UserId.Value is read without a null check, and
            // [AbpAuthorize] requires a user.
            var user = await _userManager.GetUserByIdAsync(base.AbpSession.UserId.Value);
            // Only Failed is rejected, so a SuccessRehashNeeded result still lets the change go
            // ahead.
            var rs = _passwordHasher.VerifyHashedPassword(user, user.Password, input.CurrentPassword);
            if (rs == PasswordVerificationResult.Failed)
            {
                throw new UserFriendlyException("旧密码错误");
            }
            // Hashes with the injected hasher and writes the hash onto the user directly, then
            // saves it with UpdateAsync.
            var newPassword = _passwordHasher.HashPassword(user, input.NewPassword);
            user.Password = newPassword;
            await _userManager.UpdateAsync(user);
            return new { success = true, message = "" };
        }
        #endregion
        #region 忘记密码模块

        #region 通知地址模块
        /// <summary>
        /// 生成验证码
        /// </summary>
        /// <returns></returns>
        private async Task<string> CreateVerifyCodeAsync()
        {
            // The upper bound of GetInt32 is exclusive, so codes run from 100000 to 999998 and
            // always have six digits. The method is async but does no awaiting.
            return RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        }

        /// <summary>
        /// 邮箱发送
        /// </summary>
        /// <param name="to">用户收邮箱</param>
        /// <param name="code">验证码</param>
        /// <returns></returns>
        private async Task<bool> SentMailAsync(string to, string code, String title)
        {
            // The code is joined straight into the HTML body. The text always describes password
            // recovery, whatever title is passed in.
            String Body = @"
<head>
    <base target='_blank' />
    <style type='text/css'>::-webkit-scrollbar{ display: none; }</style>
    <style id='cloudAttachStyle' type='text/css'>#divNeteaseBigAttach, #divNeteaseBigAttach_bak{display:none;}</style>
    <style id='blockquoteStyle' type='text/css'>blockquote{display:none;}</style>
    <style type='text/css'>
        body{font - size:14px;font-family:arial,verdana,sans-serif;line-height:1.666;padding:0;margin:0;overflow:auto;white-space:normal;word-wrap:break-word;min-height:100px}
        td, input, button, select, body{font - family:Helvetica, 'Microsoft Yahei', verdana}
        pre {white - space:pre-wrap;white-space:-moz-pre-wrap;white-space:-pre-wrap;white-space:-o-pre-wrap;word-wrap:break-word;width:95%}
        th,td{font - family:arial,verdana,sans-serif;line-height:1.666}
        img{ border:0}
        header,footer,section,aside,article,nav,hgroup,figure,figcaption{display:block}
        blockquote{margin - right:0px}
    </style>
</head>
<body tabindex='0' role='listitem'>
<table width='700' border='0' align='center' cellspacing='0' style='width:700px;'>
    <tbody>
    <tr>
        <td>
            <div style='width:700px;margin:0 auto;border-bottom:1px solid #ccc;margin-bottom:30px;'>
                <table border='0' cellpadding='0' cellspacing='0' width='700' height='39' style='font:12px Tahoma, Arial, 宋体;'>
                    <tbody><tr><td width='210'></td></tr></tbody>
                </table>
            </div>
            <div style='width:680px;padding:0 10px;margin:0 auto;'>
                <div style='line-height:1.5;font-size:14px;margin-bottom:25px;color:#4d4d4d;'>
                    <strong style='display:block;margin-bottom:15px;'>尊敬的租户：<span style='color:#f60;font-size: 16px;'></span>您好！</strong>
                    <strong style='display:block;margin-bottom:15px;'>
                        您正在进行<span style='color: red'>密码找回</span>操作，请在验证码输入框中输入：<span style='color:#f60;font-size: 24px'>" + code + @"</span>，以完成操作。
                    </strong>
                </div>
                <div style='margin-bottom:30px;'>
                    <small style='display:block;margin-bottom:20px;font-size:12px;'>
                        <p style='color:#747474;'>
                            注意：此操作可能会修改您的密码、登录邮箱或绑定手机。如非本人操作，请及时登录并修改密码以保证帐户安全
                            <br>（工作人员不会向你索取此验证码，请勿泄漏！)
                        </p>
                    </small>
                </div>
            </div>
            <div style='width:700px;margin:0 auto;'>
                <div style='padding:10px 10px 0;border-top:1px solid #ccc;color:#747474;margin-bottom:20px;line-height:1.3em;font-size:12px;'>
                    <p>此为系统邮件，请勿回复<br>
                        请保管好您的邮箱，避免账号被他人盗用
                    </p>
                    <p>示例科技有限公司</p>
                </div>
            </div>
        </td>
    </tr>
    </tbody>
</table>
</body>
";
            // Starts as false and turns true only after SendMailAsync finishes, so any exception
            // in setup or sending yields false.
            Boolean sent = false;
            using MailMessage mailMsg = new MailMessage();
            using SmtpClient smtpClient = new SmtpClient();
            String emailAccount = "sender@mail.example";//发件人账号
            String emailCode = "<SMTP_AUTH_CODE>";//邮箱密钥
            try
            {
                mailMsg.From = new MailAddress("示例平台" + "<" + emailAccount + ">");
                mailMsg.To.Add(new MailAddress(to));
                mailMsg.BodyEncoding = System.Text.Encoding.UTF8;
                mailMsg.IsBodyHtml = true;
                mailMsg.SubjectEncoding = System.Text.Encoding.UTF8;
                mailMsg.Priority = MailPriority.Normal;
                mailMsg.Body = Body;
                mailMsg.Subject = title;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.Credentials = new System.Net.NetworkCredential(emailAccount, emailCode);
                // Host and port come from the Smtp configuration section, with fallbacks when a
                // key is missing. The port is parsed inside the try, so a non-numeric port also
                // ends in false, not an exception.
                smtpClient.Host = _configuration["Smtp:Host"] ?? "smtp.qq.com";
                smtpClient.Port = int.Parse(_configuration["Smtp:Port"] ?? "25");
                await smtpClient.SendMailAsync(mailMsg);
                sent = true;
            }
            catch (Exception)
            {
                sent = false;

            }

            return sent;
        }

        /// <summary>
        /// 邮箱忘记密码接口
        /// </summary>
        public async Task<object> EmailSendCodeAsync(VerifyInput input)
        {
            // Throws before any code is made if the tenant or the user and email pair does not
            // resolve.
            var user = await AuthenticationAsync(input);
            var Code = await CreateVerifyCodeAsync();
            // The code row is inserted before the mail is sent, so it stays stored as unverified
            // even when sending fails and the method returns success false.
            await _repository.InsertAsync(new NotificationLogging
            {
                UserId = user.Id,
                TenantId = user.TenantId.Value,
                Content = Code,
                State = CodeStatus.unverified,
                ContentType = ContentType.pwdVerifyCode,
                TransmissionType = input.TransmissionType
            });
            // The address comes from the input, and AuthenticationAsync has already matched it
            // against the user.
            if (await SentMailAsync(input.EmailAddress, Code, "示例平台邮箱验证码"))
            {
                return new { success = true, message = "" };
            }

            return new { success = false, message = "" };
        }
        #endregion

        /// <summary>
        /// 忘记密码用户信息校验
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<object> VerifyUserInfoAsync(VerifyInput input)
        {
            // Trimming happens before AuthenticationAsync, so a null Code fails here, before any
            // user lookup.
            input.Code = input.Code.Trim();
            var user = await AuthenticationAsync(input);
            // Reads every unverified code row for this user, tenant and channel synchronously,
            // with no time limit.
            var laterLog = _repository.GetAllList(o => o.UserId == user.Id
            && o.TenantId == (int)user.TenantId
            && o.ContentType == ContentType.pwdVerifyCode
            && o.TransmissionType == input.TransmissionType
            && o.State == CodeStatus.unverified).ToList();
            // After reversing, FirstOrDefault picks the last row in the order the repository
            // returned, used here as the latest code.
            laterLog.Reverse();
            var entity = laterLog.FirstOrDefault();
            // Lockout is checked before the code is compared, so a locked user gets the same
            // message even with a correct code.
            if (await _userManager.IsLockedOutAsync(user))
            {
                throw new UserFriendlyException("验证码错误次数过多，请稍后再试!");
            }
            // Only the latest unverified code is accepted; an older code from the same channel
            // counts as an error and adds a failed attempt.
            if (entity == null || entity.Content != input.Code)
            {
                await RegisterFailedCodeAttemptAsync(user);
                throw new UserFriendlyException("验证码错误");
            }
            // A correct code clears the failed-access count, so earlier misses no longer move the
            // user toward lockout.
            await _userManager.ResetAccessFailedCountAsync(user);
            entity.State =CodeStatus.been_verified;
            await _repository.UpdateAsync(entity);
            return new { success = true, message = "" };
        }

        /// <summary>
        /// 邮箱-重置密码接口
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<object> RetrievePasswordAsync(ChangeNewPassword input)
        {
            input.ConfirmPassword = input.ConfirmPassword.Trim();
            input.NewPassword = input.NewPassword.Trim();
            // Resolves the tenant by name the same way AuthenticationAsync does, but then finds
            // the user only by phone, whatever the channel.
            var tenant = await _tenantCache.MgGetOrNullAsync(input.TenantName);
            var tenantId = tenant?.Id;
            // An empty tenant name is allowed and means host users. A non-empty name that does not
            // resolve is rejected.
            if (!tenantId.HasValue && !string.IsNullOrWhiteSpace(input.TenantName))
            {
                throw new UserFriendlyException("租户不存在!");
            }
            var user = await _userManager.FindByUserPhoneAsync(tenantId, input.Phone);
            // The tenant scope starts after the user lookup and lasts until return, covering the
            // code query, password change and save.
            using var tran = _unitOfWorkManager.Current.SetTenantId(tenantId);
            if (user == null)
            {
                throw new UserFriendlyException("用户预留手机号不匹配!");
            }
            if (await _userManager.IsLockedOutAsync(user))
            {
                throw new UserFriendlyException("验证码错误次数过多，请稍后再试!");
            }
            // Accepts rows that are unverified or verified but not yet used, so the code can be
            // spent without calling VerifyUserInfoAsync first. Filtering on Content lets a code
            // match any earlier row it equals, not only the latest.
            var list = await _repository.GetAllListAsync(o => o.UserId == user.Id
                                                && o.TenantId == user.TenantId.GetValueOrDefault()
                                                && o.ContentType == ContentType.pwdVerifyCode
                                                && o.State != CodeStatus.been_used
                                                && o.TransmissionType == input.TransmissionType
                                                && o.Content == input.Code);
            // Among matching rows, the newest by CreationTime decides the expiry check.
            var logging = list?.OrderByDescending(u => u.CreationTime)
                .FirstOrDefault();
            if (logging == null)
            {
                await RegisterFailedCodeAttemptAsync(user);
                throw new UserFriendlyException("验证码错误！");
            }
            // Codes expire 30 minutes after creation, measured against local time. For example, a
            // code created at 10:00 is refused at 10:31. An expired code does not add a failed
            // attempt.
            if ((DateTime.Now - logging.CreationTime).TotalMinutes > 30)
            {
                throw new UserFriendlyException("验证码已过期!");
            }
            // The password checks come after the code checks, so a valid code with bad passwords
            // is rejected but left unused.
            if (string.IsNullOrWhiteSpace(input.NewPassword) || string.IsNullOrWhiteSpace(input.ConfirmPassword))
            {
                throw new UserFriendlyException("密码不能为空");
            }
            if (input.ConfirmPassword != input.NewPassword)
            {
                throw new UserFriendlyException("新密码与确认密码不一致");
            }
            // CheckErrors throws when the identity result is not successful, so the steps below
            // run only after the password has really changed.
            CheckErrors(await _userManager.ChangePasswordAsync(user, input.NewPassword));
            await _userManager.ResetAccessFailedCountAsync(user);
            // Marking the row used stops it from matching the query above again. The change is
            // saved by the explicit SaveChangesAsync.
            logging.State = CodeStatus.been_used;
            await _unitOfWorkManager.Current.SaveChangesAsync();
            return new { success = true, message = "" };
        }

        protected virtual void CheckErrors(IdentityResult identityResult)
        {
            identityResult.CheckErrors(localizationManager);
        }

        /// <summary>
        /// 记录一次验证码错误（独立事务提交，达到上限后锁定用户）
        /// </summary>
        private async Task RegisterFailedCodeAttemptAsync(User user)
        {
            // RequiresNew gives the failed-attempt update its own transaction. It commits even
            // though the caller throws right after and its own unit of work rolls back.
            using (var uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            {
                // The new unit of work does not inherit the caller's tenant scope, so the user's
                // tenant is set again here.
                using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
                {
                    // The user is reloaded inside the new unit of work, so AccessFailedAsync
                    // changes an entity tracked by that unit of work and not the caller's copy.
                    var current = await _userManager.GetUserByIdAsync(user.Id);
                    await _userManager.AccessFailedAsync(current);
                }
                // Without CompleteAsync the new transaction would be discarded and the failed
                // count would not go up.
                await uow.CompleteAsync();
            }
        }
        #endregion
        #region 共有方法

        protected async Task<User> AuthenticationAsync(VerifyInput input)
        {
            // Returns null for an empty or unknown name. The next check tells these two cases
            // apart.
            var tenant = await _tenantCache.MgGetOrNullAsync(input.TenantName);
            var tenantId = tenant?.Id;
            if (!tenantId.HasValue && !string.IsNullOrWhiteSpace(input.TenantName))
            {
                throw new UserFriendlyException("租户不存在!");
            }
            // The tenant scope covers the repository lookup below and ends when this method
            // returns.
            using var tran = _unitOfWorkManager.Current.SetTenantId(tenantId);

            User user = new User();
            // Email requests match user name with EmailAddress (flag true); every other channel
            // matches user name with Phone (flag false). A host request passes tenant id 0 through
            // GetValueOrDefault.
            if (input.TransmissionType ==TransmissionType.email)
            {
                user = (User)await _notificationRepository.GetUserAsync(input.UserName, tenantId.GetValueOrDefault(), input.EmailAddress, true);
                if (user == null)
                {
                    throw new UserFriendlyException("用户不存在或用户邮箱不匹配!");
                }
            }
            else
            {

                user = (User)await _notificationRepository.GetUserAsync(input.UserName, tenantId.GetValueOrDefault(), input.Phone, false);
                if (user == null)
                {
                    throw new UserFriendlyException("用户预留手机号不匹配!");
                }
            }

            return user;
        }
        public async Task<string> GetCellPhoneFragment(VerifyAccountInput input)
        {
            // Unlike AuthenticationAsync, a tenant is required here, and an empty tenant name is
            // rejected as not existing.
            var tenant = await _tenantCache.MgGetOrNullAsync(input.TenantName);
            var tenantId = tenant?.Id;
            if (!tenantId.HasValue)
            {
                throw new UserFriendlyException("租户不存在!");
            }
            using var tran = _unitOfWorkManager.Current.SetTenantId(tenantId);
            var user = await _notificationRepository.GetUserAsync(input.UserName, tenantId.Value);
            if (user == null)
            {
                throw new UserFriendlyException("用户不存在!");
            }
            // Accepts only 11-digit numbers starting with 1; anything else is refused, not masked.
            Regex oRegex = new Regex(@"^1[0-9]{10}$");
            if (!oRegex.IsMatch(user.PhoneNumber))
            {
                throw new UserFriendlyException("该用户所预留的手机号非11位正常手机号，请联系管理员！");
            }
            // Keeps the first three and last two digits: 13812345678 becomes 138******78.
            return user.PhoneNumber.Substring(0, 3) + "******" + user.PhoneNumber.Substring(9);
        }

        /// <summary>
        /// 短信验证码发送
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<object> SMSSendCodeAsync(VerifyInput input)
        {
            // Resolves the user by the phone in the input, which the SMS is later sent to.
            var user = await AuthenticationAsync(input);
            using var tran = _unitOfWorkManager.Current.SetTenantId(user.TenantId);
            // Builds today's range by formatting and reparsing local time. The strict comparisons
            // below leave out rows stamped exactly at 00:00:00 or 23:59:59.
            var startTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
            var endTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd 23:59:59"));
            // Counts only today's unverified rows for this channel; rows already verified or used
            // do not count toward the limit.
            var laterLog = _repository.GetAllList(o => o.UserId == user.Id
                                        && o.TenantId == (int)user.TenantId
                                        && o.ContentType == ContentType.pwdVerifyCode
                                        && o.State == CodeStatus.unverified
                                        && o.TransmissionType == input.TransmissionType
                                        && o.CreationTime > startTime
                                     && o.CreationTime < endTime).ToList();
            laterLog.Reverse();
            var entity = laterLog.FirstOrDefault();
            // The default of 1.1 minutes makes a user with no earlier row today pass the
            // one-minute gap check.
            double minute = 1.1;
            if (entity != null)
                minute = (DateTime.Now - entity.CreationTime).TotalMinutes;
            // Blocks when more than five unverified codes exist today or the latest is under a
            // minute old. With five rows the request passes and a sixth is added; with six it is
            // refused.
            if (laterLog.Count > 5 || minute < 1)
            {
                throw new UserFriendlyException("该业务操作过于频繁!");
            }
            var Code = await CreateVerifyCodeAsync();


            #region
            CommonResponse response = new CommonResponse();
            // The access key pair is read from the Aliyun configuration section for the
            // cn-hangzhou region profile.
            IClientProfile profile = DefaultProfile.GetProfile("cn-hangzhou", _configuration["Aliyun:AccessKeyId"], _configuration["Aliyun:AccessKeySecret"]);
            DefaultAcsClient client = new DefaultAcsClient(profile);
            CommonRequest request = new CommonRequest();
            request.Method = MethodType.POST;
            request.Domain = "dysmsapi.aliyuncs.com";
            request.Version = "2017-05-25";
            request.Action = "SendSms";
            request.AddQueryParameters("SignName", "示例平台");
            request.AddQueryParameters("TemplateCode", "<SMS_TEMPLATE_CODE>");
            request.AddQueryParameters("PhoneNumbers", input.Phone);
            // The code is passed as a JSON template parameter under the key code.
            request.AddQueryParameters("TemplateParam", "{\"code\":\"" + Code + "\"}");
            try
            {
                // The code row is inserted only after GetCommonResponse returns without a
                // ServerException or ClientException. Other exceptions are not caught and
                // propagate.
                response = client.GetCommonResponse(request);
                await _repository.InsertAsync(new NotificationLogging
                {
                    UserId = user.Id,
                    TenantId = user.TenantId.Value,
                    Content = Code,
                    State = CodeStatus.unverified,
                    ContentType = ContentType.pwdVerifyCode,
                    TransmissionType = input.TransmissionType
                });
                // Returns the provider's response body, decoded with Encoding.Default and parsed
                // as JSON, to the caller as it is, not as the success/message shape used
                // elsewhere.
                return new Newtonsoft.Json.JsonSerializer().Deserialize(
              new Newtonsoft.Json.JsonTextReader(new IO.StringReader(System.Text.Encoding.Default.GetString(response.HttpResponse.Content))));
            }
            catch (ServerException serverException)
            {
                // Both failure branches put the full exception text into the message returned to
                // the caller.
                return new { success = false, message = "短信发送失败！原因：" + serverException };
            }
            catch (ClientException clientException)
            {
                return new { success = false, message = "短信发送失败！原因：" + clientException };
            }
            #endregion
        }
        #endregion
    }
}
