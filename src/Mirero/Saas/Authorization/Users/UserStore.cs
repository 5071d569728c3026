/*
 * Looks up User rows by numeric id, by user name or by UserChName. Each public method runs in its
 * own unit of work and is virtual, so the interceptor can wrap it.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Mirero.Saas.Authorization.Users
{
    /// <summary>
    /// Finds users of the current tenant.
    /// </summary>
    public class UserStore : ITransientDependency
    {
        private readonly IRepository<User, long> _userRepository;

        public UserStore(IRepository<User, long> userRepository)
        {
            _userRepository = userRepository;
        }

        [UnitOfWork]
        public virtual Task<User> FindByIdAsync(string userId)
        {
            // long.Parse throws on a null, non-numeric or out-of-range id such as "abc". A valid
            // but unknown id returns null.
            return _userRepository.FirstOrDefaultAsync(long.Parse(userId));
        }

        [UnitOfWork]
        public virtual User FindById(string userId)
        {
            return _userRepository.FirstOrDefault(long.Parse(userId));
        }

        [UnitOfWork]
        public virtual Task<User> FindByNameAsync(string userName)
        {
            // The name must match exactly. If several rows match, whichever the database returns
            // first is used.
            return _userRepository.FirstOrDefaultAsync(u => u.UserName == userName);
        }

        [UnitOfWork]
        public virtual Task<User> FindByUserChNameAsync(string userChName)
        {
            return _userRepository.FirstOrDefaultAsync(u => u.UserChName == userChName);
        }
    }
}
