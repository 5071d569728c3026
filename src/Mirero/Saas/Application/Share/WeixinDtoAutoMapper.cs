/*
 * Registers AutoMapper maps for the WeChat domain services: both directions between the ticket and
 * binding entities and their domain objects, plus user to current-profile and permission to
 * flat-permission maps.
 */
using Abp.Authorization;
using AutoMapper;
using Mirero.Framework.WeixinBindDatas;
using Mirero.Framework.WeixinBindDatas.Dos;
using Mirero.Framework.WeixinTicketDatas;
using Mirero.Framework.WeixinTicketDatas.Dos;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Roles.Dto;
using Mirero.Saas.Sessions.Dto;

namespace Mirero.Saas.Application.Share
{
    public class WeixinDtoAutoMapper : Profile
    {
        public WeixinDtoAutoMapper()
        {
            CreateMap<WeixinTicketData, WeixinTicketDataDo>();
            CreateMap<WeixinTicketDataDo, WeixinTicketData>();
            CreateMap<WeixinBindData, WeixinBindDataDo>();
            CreateMap<WeixinBindDataDo, WeixinBindData>();
            CreateMap<User, CurrentUserProfileDto>();
            CreateMap<Permission, FlatPermissionDto>();
        }
    }
}
