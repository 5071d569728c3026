/*
 * Application service interface for user notifications, declaring no members.
 */
using Abp.Application.Services;

namespace Saas.Notifications
{
    public interface IUserNotificationsAppService : IApplicationService
    {
    }
}
