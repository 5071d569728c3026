/*
 * Read, create and update shapes for a tenant over the same three fields. Only the read and update
 * forms carry an Id.
 */
using Abp.Application.Services.Dto;

namespace Mirero.Saas.MultiTenancy.Dto
{
    /// <summary>
    /// EntityDto without a type argument gives an int Id, which matches Tenant's key.
    /// </summary>
    public class TenantDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }
    }

    public class CreateTenantDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }
    }

    public class UpdateTenantDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }
    }
}
