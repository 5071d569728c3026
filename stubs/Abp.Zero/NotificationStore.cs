// Replacement for Abp.Zero's notification store (Abp.ZeroCore is not served here): the user
// notification members that Abp's UserNotificationManager calls, over the UserNotificationInfo and
// TenantNotificationInfo tables.
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.Notifications
{
    /// <summary>
    /// Because the class lists INotificationStore again, the interface maps to the new members
    /// below; every other member, such as inserting notifications or subscriptions, falls through
    /// to NullNotificationStore and stores nothing, unlike Abp.Zero's store, which saves them to
    /// its tables.
    /// </summary>
    [UnitOfWork]
    public class NotificationStore : NullNotificationStore, INotificationStore
    {
        private readonly IRepository<UserNotificationInfo, Guid> _userNotificationRepository;
        private readonly IRepository<TenantNotificationInfo, Guid> _tenantNotificationRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public NotificationStore(
            IRepository<UserNotificationInfo, Guid> userNotificationRepository,
            IRepository<TenantNotificationInfo, Guid> tenantNotificationRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _userNotificationRepository = userNotificationRepository;
            _tenantNotificationRepository = tenantNotificationRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        private IQueryable<UserNotificationInfo> UserNotifications(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            return _userNotificationRepository.GetAll().Where(n => n.UserId == user.UserId
                && (state == null || n.State == state.Value)
                && (startDate == null || n.CreationTime >= startDate.Value)
                && (endDate == null || n.CreationTime <= endDate.Value));
        }

        private IQueryable<UserNotificationInfoWithNotificationInfo> WithNotifications(IQueryable<UserNotificationInfo> userNotifications)
        {
            return from userNotification in userNotifications
                   join notification in _tenantNotificationRepository.GetAll() on userNotification.TenantNotificationId equals notification.Id
                   orderby userNotification.CreationTime descending
                   select new UserNotificationInfoWithNotificationInfo(userNotification, notification);
        }

        public new UserNotificationInfoWithNotificationInfo GetUserNotificationWithNotificationOrNull(int? tenantId, Guid userNotificationId)
        {
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                return WithNotifications(_userNotificationRepository.GetAll().Where(n => n.Id == userNotificationId)).FirstOrDefault();
            }
        }

        public new Task<UserNotificationInfoWithNotificationInfo> GetUserNotificationWithNotificationOrNullAsync(int? tenantId, Guid userNotificationId)
        {
            // This stub runs the query synchronously and wraps the result in a completed task,
            // while Abp.Zero's store awaits an asynchronous query.
            return Task.FromResult(GetUserNotificationWithNotificationOrNull(tenantId, userNotificationId));
        }

        public new async Task UpdateUserNotificationStateAsync(int? tenantId, Guid userNotificationId, UserNotificationState state)
        {
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var userNotification = await _userNotificationRepository.FirstOrDefaultAsync(userNotificationId);
                if (userNotification != null)
                {
                    userNotification.State = state;
                }
            }
        }

        public new async Task UpdateAllUserNotificationStatesAsync(UserIdentifier user, UserNotificationState state)
        {
            using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
            {
                foreach (var userNotification in await UserNotifications(user, null, null, null).ToListAsync())
                {
                    userNotification.State = state;
                }
            }
        }

        public new async Task DeleteUserNotificationAsync(int? tenantId, Guid userNotificationId)
        {
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                await _userNotificationRepository.DeleteAsync(userNotificationId);
            }
        }

        public new async Task DeleteAllUserNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
            {
                foreach (var userNotification in await UserNotifications(user, state, startDate, endDate).ToListAsync())
                {
                    await _userNotificationRepository.DeleteAsync(userNotification);
                }
            }
        }

        public new async Task<List<UserNotificationInfoWithNotificationInfo>> GetUserNotificationsWithNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue, DateTime? startDate = null, DateTime? endDate = null)
        {
            using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
            {
                return await WithNotifications(UserNotifications(user, state, startDate, endDate)).Skip(skipCount).Take(maxResultCount).ToListAsync();
            }
        }

        public new async Task<int> GetUserNotificationCountAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
            {
                return await UserNotifications(user, state, startDate, endDate).CountAsync();
            }
        }
    }
}
