/*
 * Declares AutoMapper maps from Tenant to its login-info and plain DTOs, and from the create and
 * update DTOs back onto Tenant.
 */
using AutoMapper;
using Mirero.Saas.MultiTenancy;
using Mirero.Saas.Sessions.Dto;

namespace Mirero.Saas.MultiTenancy.Dto
{
    internal class TenantMapProfile : Profile
    {
        public TenantMapProfile()
        {
            CreateMap<Tenant, TenantLoginInfoDto>();
            CreateMap<Tenant, TenantDto>();
            CreateMap<CreateTenantDto, Tenant>();
            CreateMap<UpdateTenantDto, Tenant>();
        }
    }
}
