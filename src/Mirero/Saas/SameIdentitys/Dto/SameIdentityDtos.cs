/*
 * Shapes for a linked account and for a request to add one by login name, email or phone with a
 * password. Also holds the AutoMapper profile for the account entity.
 */
using Abp.Application.Services.Dto;
using AutoMapper;
using Mirero.SaasCore.SameIdentitys;

namespace Mirero.Saas.SameIdentitys.Dto
{
    public class WeltenexSameIdentityAccountDto : EntityDto
    {
        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public long UserId { get; set; }

        public string UserName { get; set; }
    }

    public class AddSameAccountDto
    {
        public int TenantId { get; set; }

        public string UserNameOrEmailOrPhone { get; set; }

        public string Password { get; set; }
    }

    public class SameIdentityDtoAutoMapper : Profile
    {
        public SameIdentityDtoAutoMapper()
        {
            // AutoMapper copies members that have matching names.
            CreateMap<WeltenexSameIdentityAccountDo, WeltenexSameIdentityAccountDto>();
        }
    }
}
