/*
 * Registers one name-matched AutoMapper map from the flow-link forest entity to its DTO.
 */
using AutoMapper;
using Mirero.Framework.BillsForest.Dto;

namespace Mirero.Framework.BillsForest.Mapper
{
    public class FlowLinkForestDtoAutoMapper : Profile
    {
        public FlowLinkForestDtoAutoMapper()
        {
            CreateMap<FlowLinkForestEntity, FlowLinkForestDto>();
        }
    }
}
