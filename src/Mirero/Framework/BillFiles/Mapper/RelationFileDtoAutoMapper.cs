/*
 * Registers AutoMapper maps, matched by member name, into the bill relation-file DTO from three
 * source types. It also maps the load DTO both into the relation-file entity and into the upload
 * DTO.
 */
using AutoMapper;
using Mirero.BillFiles;
using Mirero.Framework.BillFiles.Dto;
using Saas.Tenants.File.Share.Do;
using Saas.Tenants.File.Share.Dto;

namespace Mirero.Framework.BillFiles.Mapper
{
    public class RelationFileDtoAutoMapper : Profile
    {
        public RelationFileDtoAutoMapper()
        {
            CreateMap<BillFileDto, BillRelationFileDto>();

            CreateMap<RelationFileDo, BillRelationFileDto>();

            CreateMap<BillRelationFileEntity, BillRelationFileDto>();

            CreateMap<LoadBillFileDto, BillRelationFileEntity>();
            CreateMap<LoadBillFileDto, UpLoadBillFileDto>();
        }
    }

}
