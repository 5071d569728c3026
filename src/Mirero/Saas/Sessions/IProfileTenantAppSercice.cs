/*
 * Application-service contract that returns the current tenant's profile as a
 * CurrentTenantProfileDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Mirero.Saas.Sessions.Dto;

namespace Mirero.Saas.Sessions
{
    public interface IProfileTenantAppSercice : IApplicationService
    {
        Task<CurrentTenantProfileDto> GetCurrentTenantProfileAsync();
    }
}
