/*
 * Checks a login for a tenant's user or a host user and returns a result code, the tenant and user
 * found, and on success a claims identity. Two public entry points differ only in which user
 * fields may match the given name, and both run the shared private check in a new unit of work.
 * The check resolves the tenant, switches the unit of work to it and finds the user. It then tests
 * lockout, password and active state in that order, counting failures and clearing the count
 * through UserManager.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using System.Transactions;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Identity;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;

namespace Mirero.Saas.Authorization
{
    public class LogInManager : ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly TenantManager _tenantManager;
        private readonly IRepository<User, long> _userRepository;
        private readonly UserManager _userManager;
        private readonly IPasswordHasher<User> _passwordHasher;

        public LogInManager(
            IUnitOfWorkManager unitOfWorkManager,
            TenantManager tenantManager,
            IRepository<User, long> userRepository,
            UserManager userManager,
            IPasswordHasher<User> passwordHasher)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _tenantManager = tenantManager;
            _userRepository = userRepository;
            _userManager = userManager;
            _passwordHasher = passwordHasher;
        }

        /// <summary>
        /// Checks the password of a user of the tenant (the host when tenancyName is empty). Runs in a
        /// unit of work of its own, so that a failed attempt is counted even when the caller then fails.
        /// </summary>
        [UnitOfWork(TransactionScopeOption.RequiresNew)]
        public virtual Task<AbpLoginResult<Tenant, User>> LoginAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName = null, bool shouldLockout = true)
        {
            return LoginAsync(u => u.UserName == userNameOrEmailAddress || u.EmailAddress == userNameOrEmailAddress, plainPassword, tenancyName, shouldLockout);
        }

        /// <summary>
        /// The same, for a user named by user name, e-mail address or phone number.
        /// </summary>
        [UnitOfWork(TransactionScopeOption.RequiresNew)]
        public virtual Task<AbpLoginResult<Tenant, User>> MgLoginAsync(string userNameOrEmailOrPhone, string plainPassword, string tenancyName = null, bool shouldLockout = true)
        {
            return LoginAsync(u => u.UserName == userNameOrEmailOrPhone || u.EmailAddress == userNameOrEmailOrPhone || u.PhoneNumber == userNameOrEmailOrPhone, plainPassword, tenancyName, shouldLockout);
        }

        /// <summary>
        /// The predicate chooses the matching fields; all results come from this one method.
        /// </summary>
        private async Task<AbpLoginResult<Tenant, User>> LoginAsync(Expression<Func<User, bool>> userPredicate, string plainPassword, string tenancyName, bool shouldLockout)
        {
            Tenant tenant = null;
            // A null, empty or whitespace tenancy name means the host, so tenant stays null and
            // the user lookup runs with a null tenant id.
            if (!string.IsNullOrWhiteSpace(tenancyName))
            {
                tenant = await _tenantManager.FindByTenancyNameAsync(tenancyName);
                if (tenant == null)
                {
                    // An unknown or inactive tenant returns before any user lookup, so no failed
                    // attempt is counted.
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.InvalidTenancyName);
                }
                if (!tenant.IsActive)
                {
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.TenantIsNotActive, tenant);
                }
            }

            // Limits the user query to the chosen tenant's users, or to host users when tenant is
            // null.
            using (_unitOfWorkManager.Current.SetTenantId(tenant?.Id))
            {
                // If the name matches several rows, for example one user's name equal to another's
                // e-mail, only one of them is checked.
                var user = await _userRepository.FirstOrDefaultAsync(userPredicate);
                if (user == null)
                {
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.InvalidUserNameOrEmailAddress, tenant);
                }
                // A locked user is refused before the password is tested, so the attempt is
                // neither counted nor extends the lock.
                if (await _userManager.IsLockedOutAsync(user))
                {
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.LockedOut, tenant, user);
                }
                if (_passwordHasher.VerifyHashedPassword(user, user.Password, plainPassword) == PasswordVerificationResult.Failed)
                {
                    // Trace: with four failures stored, this fifth one makes AccessFailedAsync
                    // reset the count to 0 and lock for five minutes, so LockedOut is returned
                    // instead of InvalidPassword.
                    if (shouldLockout)
                    {
                        await _userManager.AccessFailedAsync(user);
                        if (await _userManager.IsLockedOutAsync(user))
                        {
                            return new AbpLoginResult<Tenant, User>(AbpLoginResultType.LockedOut, tenant, user);
                        }
                    }
                    // When shouldLockout is false, the failure is not counted at all.
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.InvalidPassword, tenant, user);
                }
                // Because this check follows the password check, an inactive user gets
                // UserIsNotActive only with the right password.
                if (!user.IsActive)
                {
                    return new AbpLoginResult<Tenant, User>(AbpLoginResultType.UserIsNotActive, tenant, user);
                }

                // Only a full success clears the failure count.
                await _userManager.ResetAccessFailedCountAsync(user);
                var identity = new ClaimsIdentity(new[]
                {
                    new Claim(AbpClaimTypes.UserId, user.Id.ToString()),
                    new Claim(AbpClaimTypes.UserName, user.UserName)
                }, "Password");
                // Host users, whose TenantId is null, get no tenant claim.
                if (user.TenantId.HasValue)
                {
                    identity.AddClaim(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
                }
                return new AbpLoginResult<Tenant, User>(AbpLoginResultType.Success, tenant, user) { Identity = identity };
            }
        }
    }
}
