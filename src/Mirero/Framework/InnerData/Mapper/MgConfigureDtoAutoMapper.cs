/*
 * Registers the configuration maps the configuration service uses: entity to DTO, entity to domain
 * object, and domain object back to DTO.
 */
using AutoMapper;
using Mirero.SaasCore.ProcessConfs;

namespace Mirero.Framework.InnerData.Mapper
{
    public class MgConfigureDtoAutoMapper : Profile
    {
        public MgConfigureDtoAutoMapper()
        {
            CreateMap<WeltenexConfigureEntity, WeltenexConfigureDto>();
            CreateMap<WeltenexConfigureEntity, MgConfigureDo>();
            CreateMap<MgConfigureDo, WeltenexConfigureDto>();
        }
    }

}
