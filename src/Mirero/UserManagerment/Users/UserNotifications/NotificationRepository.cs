/*
 * Finds one user by user name and tenant Id, optionally also by e-mail address or phone number,
 * through the user repository; each overload returns the first matching User as AbpUserBase, or
 * null when none matches.
 */
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Mirero.Saas.Authorization.Users;

namespace Mirero.UserManagerment.Users.UserNotifications
{
    public interface INotificationRepository
    {
        /// <summary>
        /// The user of that name in the tenant, or null.
        /// </summary>
        Task<AbpUserBase> GetUserAsync(string userName, int tenantId);

        /// <summary>
        /// The same, when its e-mail address (isEmail) or phone number is also the one given.
        /// </summary>
        Task<AbpUserBase> GetUserAsync(string userName, int tenantId, string emailOrPhone, bool isEmail);
    }

    public class NotificationRepository : INotificationRepository, ITransientDependency
    {
        private readonly IRepository<User, long> _userRepository;

        public NotificationRepository(IRepository<User, long> userRepository)
        {
            _userRepository = userRepository;
        }

        /// <summary>
        /// Virtual so that ABP's interceptor can wrap the call in a unit of work.
        /// </summary>
        [UnitOfWork]
        public virtual async Task<AbpUserBase> GetUserAsync(string userName, int tenantId)
        {
            // The tenant Id is compared explicitly, so a host user with a null TenantId never
            // matches.
            return await _userRepository.FirstOrDefaultAsync(u => u.UserName == userName && u.TenantId == tenantId);
        }

        [UnitOfWork]
        public virtual async Task<AbpUserBase> GetUserAsync(string userName, int tenantId, string emailOrPhone, bool isEmail)
        {
            // isEmail picks the column: true compares EmailAddress and false compares PhoneNumber,
            // so a phone number passed with isEmail true finds nothing.
            return await _userRepository.FirstOrDefaultAsync(u => u.UserName == userName && u.TenantId == tenantId
                && (isEmail ? u.EmailAddress == emailOrPhone : u.PhoneNumber == emailOrPhone));
        }
    }
}
