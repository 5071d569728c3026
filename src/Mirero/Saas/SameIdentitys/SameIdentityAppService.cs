/*
 * Lets a signed-in user manage a list of accounts in other tenants that are linked to one external
 * identity, stored as an identity record with a provider, a provider key and its account entries.
 * Each public method loads that record through the identity manager, keyed by the session's tenant
 * and user; GetValueOrDefault turns a missing session value into 0. Adding an account checks the
 * target tenant and the target credentials, registers the identity's provider and key as an
 * external login on the target user, and then saves the new entry. Deleting removes the entry
 * first and then that external login inside the account's tenant. The remaining methods only read
 * the record.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.UI;
using Mirero.Saas.Authorization;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;
using Mirero.Saas.SameIdentitys.Dto;
using Mirero.Saas.SameIdentitys.Management;
using Mirero.SaasCore.SameIdentitys;
using Microsoft.AspNetCore.Identity;
using Saas.Weixin.OAuth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Mirero.Saas.SameIdentitys
{
    /// <summary>
    /// 第三方认证
    /// </summary>
    [AbpAuthorize]
    public class SameIdentityAppService : ApplicationService, ISameIdentityAppService, Abp.Dependency.ISingletonDependency
    {
        /// <summary>
        /// Used only in DeleteSameAccountAsync, to switch the tenant filter of the current unit of
        /// work so a user in another tenant can be read.
        /// </summary>
        protected readonly IUnitOfWorkManager _unitOfWorkManager;
        protected readonly IRepository<User, long> _userRepository; 
        /// <summary>
        /// Loads, updates and deletes identity records together with their account entries.
        /// </summary>
        protected readonly IWeltenexSameIdentityManagerment _weltenexSameIdentityManagerment;
        protected readonly IMgTenantCache _tenantCache;
        protected readonly AbpLoginResultTypeHelper AbpLoginResultTypeHelper;
        protected readonly UserManager _userManager;
        private readonly LogInManager _logInManager;
        public SameIdentityAppService(
            IWeltenexSameIdentityManagerment weltenexSameIdentityManagerment,
            IMgTenantCache tenantCache,
            AbpLoginResultTypeHelper abpLoginResultTypeHelper,
            LogInManager logInManager,
            UserManager userManager,
            IWXAuthService iWXAuthService,
            IRepository<User, long> userRepository,
            IUnitOfWorkManager unitOfWorkManager
            )
        {
            _weltenexSameIdentityManagerment = weltenexSameIdentityManagerment;
            _tenantCache = tenantCache;
            AbpLoginResultTypeHelper = abpLoginResultTypeHelper;
            _logInManager = logInManager;
            _userManager = userManager;
            _userRepository = userRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// 删除账户
        /// </summary>
        public virtual async Task DeleteSameAccountAsync(long id)
        {
            // The id must belong to the caller's own account list, so an id from another identity
            // fails with the same message as a missing identity or an unknown id.
            var sameIdentity = await _weltenexSameIdentityManagerment.GetSameIdentityAsync(AbpSession.TenantId.GetValueOrDefault(), AbpSession.UserId.GetValueOrDefault());

            var account = sameIdentity?.IdentityAccontEntities.FirstOrDefault(u => u.Id == id);
            if (account == null)
            {
                throw new UserFriendlyException("账户异常,请重新绑定!");
            }

            // The entry is deleted before the external login is removed. If the user can no longer
            // be found afterwards, only the entry goes away.
            await _weltenexSameIdentityManagerment.DeleteSameIdentityAsync(account.Id);

            // SetTenantId returns a disposable, so the previous tenant filter comes back when the
            // using block ends.
            using (_unitOfWorkManager.Current.SetTenantId(account.TenantId))
            {
                var user = await _userRepository.FirstOrDefaultAsync(u => u.Id == account.UserId);
                if (user != null)
                {
                    // Removes the login with the same provider and key that AddSameAccountAsync
                    // added.
                    await _userManager.RemoveLoginAsync(user, sameIdentity.SameProvider, sameIdentity.SameProviderKey);
                }
            }

        }

        /// <summary>
        /// 当前账户下添加第三方认证账户
        /// </summary>
        public virtual async Task<List<WeltenexSameIdentityAccountDto>> AddSameAccountAsync(AddSameAccountDto inputDto)
        {
            // A tenant id of 0 is treated as no tenant chosen.
            if (inputDto.TenantId == 0)
            {
                throw new UserFriendlyException("请选择租户账户!");
            }

            // A null from the tenant cache means the tenant is unknown or no longer available.
            var tenant = await _tenantCache.GetOrNullAsync(inputDto.TenantId);

            if (tenant == null)
            {
                throw new UserFriendlyException("租户已失效,请联系服务商!");
            }

            // The password is checked against the user in the target tenant. With shouldLockout
            // set, repeated failures can lock that user, which then shows up as LockedOut below.
            var loginResult = await _logInManager.MgLoginAsync(inputDto.UserNameOrEmailOrPhone, inputDto.Password, tenant.TenancyName, shouldLockout: true);

            switch (loginResult.Result)
            {
                case AbpLoginResultType.Success:

                    // This is the record of the session's user, not of the user who just logged
                    // in.
                    var sameIdentity = await _weltenexSameIdentityManagerment.GetSameIdentityAsync(AbpSession.TenantId.GetValueOrDefault(), AbpSession.UserId.GetValueOrDefault());

                    if (sameIdentity == null)
                    {
                        throw new UserFriendlyException("当前账户未认证绑定!");
                    }

                    //重复判断
                    if (!sameIdentity.IdentityAccontEntities.Any(u => u.TenantId == tenant.Id && u.UserId == loginResult.User.Id))
                    {
                        // The external login is added before the link record is saved, and a failure
                        // stops the call. The provider name also serves as the display name.
                        (await _userManager.AddLoginAsync(loginResult.User, new UserLoginInfo(sameIdentity.SameProvider, sameIdentity.SameProviderKey, sameIdentity.SameProvider))).CheckErrors(LocalizationManager);

                        // The display name of the entry is taken from UserChName.
                        sameIdentity.IdentityAccontEntities.Add(new WeltenexSameIdentityAccountDo()
                        {
                            TenantId = tenant.Id,
                            TenantName = tenant.TenancyName,
                            UserId = loginResult.User.Id,
                            UserName = loginResult.User.UserChName
                        });

                        // The record is saved only when an entry was added. If the pair is already
                        // linked, nothing is written and the current list is still returned.
                        await _weltenexSameIdentityManagerment.UpdateAsync(sameIdentity);
                    }

                    // Returns the whole list, new entry included.
                    return ObjectMapper.Map<List<WeltenexSameIdentityAccountDto>>(sameIdentity.IdentityAccontEntities);
                // Unknown user and wrong password give the same message, so the caller cannot tell
                // them apart. Any result not listed here goes to the default message.
                case AbpLoginResultType.InvalidUserNameOrEmailAddress:
                    throw new UserFriendlyException("账户|密码错误!");
                case AbpLoginResultType.InvalidPassword:
                    throw new UserFriendlyException("账户|密码错误!");
                case AbpLoginResultType.UserIsNotActive:
                    throw new UserFriendlyException("账户已过期!");
                case AbpLoginResultType.InvalidTenancyName:
                    throw new UserFriendlyException("租户不存在!");
                case AbpLoginResultType.TenantIsNotActive:
                    throw new UserFriendlyException("租户已过期!");
                case AbpLoginResultType.UserEmailIsNotConfirmed:
                    throw new UserFriendlyException("请完善账户信息!");
                case AbpLoginResultType.UnknownExternalLogin:
                    throw new UserFriendlyException("账户不存在!");
                case AbpLoginResultType.LockedOut:
                    throw new UserFriendlyException("账户已锁定,请联系管理员!");
                case AbpLoginResultType.UserPhoneNumberIsNotConfirmed:
                    throw new UserFriendlyException("请完善账户信息!");
                default:
                    throw new UserFriendlyException("账户异常");
            }
        }


        /// <summary>
        /// Either returns true or throws; it never returns false. The user id is only compared with
        /// the linked entries, and no user lookup is done.
        /// </summary>
        public virtual async Task<bool> IsAccountAvailableAsync(int tenantId, long userId)
        {

            if (tenantId == 0)
            {
                throw new UserFriendlyException("请选择租户账户!");
            }

            var tenant = await _tenantCache.GetOrNullAsync(tenantId);

            if (tenant == null)
            {
                throw new UserFriendlyException("租户已失效,请联系服务商!");
            }

            var sameIdentity = await _weltenexSameIdentityManagerment.GetSameIdentityAsync(AbpSession.TenantId.GetValueOrDefault(), AbpSession.UserId.GetValueOrDefault());

            // For the check to pass, the tenant and the user must both match the same entry. For
            // example, an entry (tenant 2, user 10) passes for (2, 10) but fails for (2, 11).
            if (sameIdentity == null || !sameIdentity.IdentityAccontEntities.Any(u => u.TenantId == tenantId && u.UserId == userId))
            {
                throw new UserFriendlyException("账户异常,请重新绑定!");
            }

            return true;
        }

        /// <summary>
        /// 获取第三方账户列表
        /// </summary>
        public virtual async Task<List<WeltenexSameIdentityAccountDto>> GetSameIdentityAccountsAsync()
        {
            // With no identity record the result is an empty list, not null.
            var result = new List<WeltenexSameIdentityAccountDto>();

            var sameIdentity = await _weltenexSameIdentityManagerment.GetSameIdentityAsync(AbpSession.TenantId.GetValueOrDefault(), AbpSession.UserId.GetValueOrDefault());
            if (sameIdentity == null) { return result; }

            return ObjectMapper.Map<List<WeltenexSameIdentityAccountDto>>(sameIdentity.IdentityAccontEntities);
        }

        /// <summary>
        /// 获取上次切换账户信息
        /// </summary>
        public virtual async Task<WeltenexSameIdentityAccountDto> GetLastIdentityAccountAsync()
        {

            var sameIdentity = await _weltenexSameIdentityManagerment.GetSameIdentityAsync(AbpSession.TenantId.GetValueOrDefault(), AbpSession.UserId.GetValueOrDefault());

            // With no identity record the result is null.
            if (sameIdentity == null) { return null; }

            // LastAccont holds an entry Id. For example, with LastAccont 7 and entries with ids 3
            // and 5, nothing matches and the entry with id 3 is returned.
            var account = sameIdentity.IdentityAccontEntities
                .Where(u => u.Id == sameIdentity.LastAccont)
                .FirstOrDefault();

            if (account == null)
            {
                account = sameIdentity.IdentityAccontEntities.FirstOrDefault();
            }

            // If the account list is empty, account is still null here and null is handed to the
            // mapper.
            return ObjectMapper.Map<WeltenexSameIdentityAccountDto>(account);
        }

    }
}
