/*
 * Exposes the session user's notifications through IUserNotificationManager. Methods that act on
 * one notification first load it under the session tenant, and they go on only if its UserId
 * matches the session user. Bulk deletes, mark-all-read, lists and counts are scoped by a
 * UserIdentifier built from the session. The business-bill methods map each notification's Data
 * onto BillNotificationData. The class-level AbpAuthorize requires a logged-in user, which the
 * AbpSession.UserId.Value calls depend on, since Value throws when UserId is null.
 */
using Abp;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Notifications;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Mirero.Saas.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;

namespace Saas.Notifications
{
    [AbpAuthorize]
    public class UserNotificationsAppService : ApplicationService, IUserNotificationsAppService,ITransientDependency
    {
        protected readonly IUserNotificationManager _userNotificationManager;

        public UserNotificationsAppService(
           IUserNotificationManager userNotificationManager)
        {
            _userNotificationManager = userNotificationManager;
        }

        public virtual async Task<UserNotification> GetUserNotificationAsync(Guid notificationId)
        {
            var userNotification = await _userNotificationManager.GetUserNotificationAsync(AbpSession.TenantId, notificationId);
            // A missing notification and another user's notification give the same message, so the
            // caller cannot tell whether the id exists for someone else.
            if (userNotification == null || userNotification.UserId != AbpSession.UserId)
            {
                throw new UserFriendlyException("消息不存在");
            }

            return userNotification;
        }

        public virtual async Task DeleteUserNotificationAsync(Guid  notificationId)
        {
            var userNotification = await _userNotificationManager.GetUserNotificationAsync(AbpSession.TenantId, notificationId);
            if (userNotification == null || userNotification.UserId != AbpSession.UserId)
            {
                throw new UserFriendlyException("消息不存在");
            }
            // Delete happens only after the ownership check above has passed, and it uses the same
            // tenant and id.
            await _userNotificationManager.DeleteUserNotificationAsync(AbpSession.TenantId, notificationId);
        }
        public virtual async Task ReadUserNotificationAsync(Guid  notificationId )
        {
            var userNotification = await _userNotificationManager.GetUserNotificationAsync(AbpSession.TenantId, notificationId);
            if (userNotification == null || userNotification.UserId != AbpSession.UserId)
            {
                throw new UserFriendlyException("消息不存在");
            }
            // The read state is written only for a notification the session user owns.
            await _userNotificationManager.UpdateUserNotificationStateAsync(AbpSession.TenantId, notificationId, UserNotificationState.Read);
            
        }

        public virtual async Task ReadAllUserNotificationAsync()
        {
            await _userNotificationManager.UpdateAllUserNotificationStatesAsync(new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value), UserNotificationState.Read);
        }

        public virtual async Task DeleteAllUserNotificationsAsync(UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            // State and date filters are passed through unchanged, together with the session
            // user's identifier.
            await _userNotificationManager.DeleteAllUserNotificationsAsync(new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value), state, startDate, endDate);
        }

        public virtual async Task<List<UserNotification>> GetUserNotificationsAsync(
    UserNotificationState? state = null,
    int skipCount = 0,
    int maxResultCount = int.MaxValue,
    DateTime? startDate = null,
    DateTime? endDate = null
)
        {
            return await _userNotificationManager.GetUserNotificationsAsync(
                new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value),
                state,
                skipCount,
                maxResultCount,
                startDate, endDate
                );
        }


        /// <summary>
        /// skipCount and maxResultCount are accepted here but not passed on, so the count covers
        /// every notification that matches the state and dates, whatever the paging.
        /// </summary>
        public virtual async Task<int> GetUserNotificationCountAsync(
        UserNotificationState? state = null,
        int skipCount = 0,
        int maxResultCount = int.MaxValue,
        DateTime? startDate   = null,
        DateTime? endDate = null
        )
        {
            return await _userNotificationManager.GetUserNotificationCountAsync(
                new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value),
                state,
                startDate, endDate
                );
        }

        [HttpGet]
        public async Task<UserBusinessBillNotificationGetListOutputDto> GetBusinessBillNotification(Guid notificationId)
        {  
             
            // This lookup is synchronous, and a missing or foreign notification raises
            // AbpException rather than the UserFriendlyException used in the methods above.
            var userNotification = _userNotificationManager.GetUserNotification(AbpSession.TenantId, notificationId);
            if (userNotification == null || userNotification.UserId != AbpSession.UserId)
            {
                throw new AbpException("未找到消息");
            } 
            // Data is serialized to JSON and then deserialized, so whatever data object was stored
            // is mapped by property name onto BillNotificationData; properties with no match keep
            // their default values.
            var ndto = new UserBusinessBillNotificationGetListOutputDto()
            { 
                UserNotificationId = userNotification.Id,
                CreationTime = userNotification.Notification.CreationTime,
                billNotificationData = JsonConvert.DeserializeObject<BillNotificationData>(JsonConvert.SerializeObject(userNotification.Notification.Data))
            };

            //标记消息已读
            await _userNotificationManager.UpdateUserNotificationStateAsync(AbpSession.TenantId, notificationId, UserNotificationState.Read);
            // State is set here because the loaded notification still holds the state it had
            // before the update call.
            ndto.State = UserNotificationState.Read;
            return ndto;


        }



        /// <summary>
        /// Builds one page of bill notifications plus a total for paging. For example, with 25
        /// matches, skipCount 20 and maxResultCount 10, Items holds 5 entries and TotalCount is 25.
        /// </summary>
        public async Task<PagedResultDto<UserBusinessBillNotificationGetListOutputDto>> GetUserBusinessBillNotificationList(
         UserNotificationState? state = null,
         int skipCount = 0,
         int maxResultCount = int.MaxValue,
         DateTime? startDate = null,
         DateTime? endDate = null
        )
        {
            var resultItems = new List<UserBusinessBillNotificationGetListOutputDto>();


            var userNotificationAll = await _userNotificationManager.GetUserNotificationsAsync(
               new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value),
               state,
               skipCount,
               maxResultCount,
               startDate,
               endDate
           );
            // Each item keeps its own stored state, unlike GetBusinessBillNotification, which
            // marks the notification read.
            foreach (var item in userNotificationAll)
            {
                resultItems.Add(new UserBusinessBillNotificationGetListOutputDto()
                {
                    UserNotificationId = item.Id,
                    State = item.State,
                    CreationTime = item.Notification.CreationTime,
                    billNotificationData = JsonConvert.DeserializeObject<BillNotificationData>(JsonConvert.SerializeObject(item.Notification.Data))
                });
            }

            // The page and the total come from two separate calls that use the same state and date
            // filters but no paging for the count.
            var result = new PagedResultDto<UserBusinessBillNotificationGetListOutputDto>
            {
                Items = resultItems,
                TotalCount = await _userNotificationManager.GetUserNotificationCountAsync(new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value), state, startDate, endDate)
            };
            return result;
        }




    }
}
