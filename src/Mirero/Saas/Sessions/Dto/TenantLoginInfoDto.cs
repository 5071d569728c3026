/*
 * Minimal tenant view: an int Id, the tenancy name and the display name.
 */
using Abp.Application.Services.Dto;

namespace Mirero.Saas.Sessions.Dto
{
    public class TenantLoginInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
