/*
 * Domain service for users: lookups by id or phone, saving changes, password change, role names,
 * external logins, and the failed-attempt lockout that LogInManager drives. The lockout keeps a
 * per-user counter and an end time on the user row. Each failure raises the counter, reaching the
 * limit clears it and sets the end time, and a successful login clears it. Every write method
 * returns IdentityResult.Success once its repository call completes; none of them returns a
 * failure result.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Mirero.Saas.Authorization.Roles;

namespace Mirero.Saas.Authorization.Users
{
    public class UserManager : DomainService
    {
        /// <summary>
        /// Failed attempts that lock a user, and for how long.
        /// </summary>
        public const int MaxFailedAccessAttempts = 5;
        public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

        private readonly UserStore _userStore;
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<Role> _roleRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<UserLogin, long> _userLoginRepository;
        private readonly IPasswordHasher<User> _passwordHasher;

        public UserManager(
            UserStore userStore,
            IRepository<User, long> userRepository,
            IRepository<Role> roleRepository,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<UserLogin, long> userLoginRepository,
            IPasswordHasher<User> passwordHasher)
        {
            _userStore = userStore;
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _userRoleRepository = userRoleRepository;
            _userLoginRepository = userLoginRepository;
            _passwordHasher = passwordHasher;
        }

        public virtual Task<User> FindByIdAsync(string userId)
        {
            // Passes the id as a string to the user store, which does the lookup.
            return _userStore.FindByIdAsync(userId);
        }

        [UnitOfWork]
        public virtual Task<User> GetUserByIdAsync(long userId)
        {
            // GetAsync throws when no user has that id.
            return _userRepository.GetAsync(userId);
        }

        /// <summary>
        /// The user of the tenant with that phone number.
        /// </summary>
        [UnitOfWork]
        public virtual async Task<User> FindByUserPhoneAsync(int? tenantId, string phoneNumber)
        {
            // Limits the search to that tenant's users, or to host users when tenantId is null; if
            // several users share the number, one of them is returned.
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                return await _userRepository.FirstOrDefaultAsync(u => u.PhoneNumber == phoneNumber);
            }
        }

        [UnitOfWork]
        public virtual async Task<IdentityResult> UpdateAsync(User user)
        {
            await _userRepository.UpdateAsync(user);
            return IdentityResult.Success;
        }

        [UnitOfWork]
        public virtual Task<IdentityResult> ChangePasswordAsync(User user, string newPassword)
        {
            // The new hash replaces the old one before saving, and the plain password is not
            // stored on the user.
            user.Password = _passwordHasher.HashPassword(user, newPassword);
            return UpdateAsync(user);
        }

        [UnitOfWork]
        public virtual Task<IList<string>> GetRolesAsync(User user)
        {
            // Joins memberships to roles by id, so a membership whose role row is missing adds no
            // name.
            var roleNames = from userRole in _userRoleRepository.GetAll()
                            join role in _roleRepository.GetAll() on userRole.RoleId equals role.Id
                            where userRole.UserId == user.Id
                            select role.Name;
            // The query runs here; the Task only wraps the finished list.
            return Task.FromResult<IList<string>>(roleNames.ToList());
        }

        public virtual Task<bool> IsLockedOutAsync(User user)
        {
            // The end must be strictly later than now, so a lock expires by itself without any
            // write.
            return Task.FromResult(user.LockoutEndDateUtc.HasValue && user.LockoutEndDateUtc.Value > DateTime.UtcNow);
        }

        /// <summary>
        /// Counts a failed attempt; the fifth locks the user for five minutes.
        /// </summary>
        [UnitOfWork]
        public virtual async Task<IdentityResult> AccessFailedAsync(User user)
        {
            // Trace: four failures raise the count from 0 to 4; the fifth makes it 5, which meets
            // the limit, so the count returns to 0 and the end is set five minutes ahead.
            user.AccessFailedCount++;
            if (user.AccessFailedCount >= MaxFailedAccessAttempts)
            {
                // Resetting the count here means five new failures after the lock expires are
                // needed to lock the user again.
                user.AccessFailedCount = 0;
                user.LockoutEndDateUtc = DateTime.UtcNow.Add(LockoutDuration);
            }
            await _userRepository.UpdateAsync(user);
            return IdentityResult.Success;
        }

        [UnitOfWork]
        public virtual async Task<IdentityResult> AddLoginAsync(User user, UserLoginInfo login)
        {
            // The login row takes the user's tenant, so it is stored beside the user it belongs
            // to.
            await _userLoginRepository.InsertAsync(new UserLogin { TenantId = user.TenantId, UserId = user.Id, LoginProvider = login.LoginProvider, ProviderKey = login.ProviderKey });
            return IdentityResult.Success;
        }

        [UnitOfWork]
        public virtual async Task<IdentityResult> RemoveLoginAsync(User user, string loginProvider, string providerKey)
        {
            // Deletes only rows matching user, provider and key together; no match deletes nothing
            // and still reports success.
            await _userLoginRepository.DeleteAsync(l => l.UserId == user.Id && l.LoginProvider == loginProvider && l.ProviderKey == providerKey);
            return IdentityResult.Success;
        }

        [UnitOfWork]
        public virtual async Task<IdentityResult> ResetAccessFailedCountAsync(User user)
        {
            // LogInManager calls this after a successful login, so earlier failures do not count
            // toward the next lock.
            user.AccessFailedCount = 0;
            await _userRepository.UpdateAsync(user);
            return IdentityResult.Success;
        }
    }
}
