/*
 * Describes database tables for callers: a table with name, remark and columns, where each column
 * has a type and an optional reference to another table's column, plus a paged list request with
 * filter text. The profile maps the table and column shapes both ways to their domain objects and
 * maps the list request one way only.
 */
using Abp.Application.Services.Dto;
using AutoMapper;
using Mirero.SaasCore.Share.WeltenexDbTables;

namespace Mirero.Saas.Application.Share.WeltenexDbTables
{
    public class WeltenexDbTableDto : EntityDto
    {
        public string TableName { get; set; }

        public string Remark { get; set; }

        public List<WeltenexDbTableColumnDto> Columns { get; set; }
    }

    public class WeltenexDbTableColumnDto
    {
        public string ColumnName { get; set; }

        public string DataType { get; set; }

        public string Remark { get; set; }

        public string RefTableName { get; set; }

        public string RefColumnName { get; set; }

        public string RefKeyColumnName { get; set; }
    }

    public class WeltenexDbTableGetListInputDto : PagedResultRequestDto
    {
        public string Filter { get; set; }
    }

    public class WeltenexDbTableDtoAutoMapper : Profile
    {
        public WeltenexDbTableDtoAutoMapper()
        {
            // Columns converts through the column map below, because AutoMapper resolves element
            // maps from the whole configuration.
            CreateMap<WeltenexDbTableDto, WeltenexDbTableDo>().ReverseMap();
            CreateMap<WeltenexDbTableColumnDto, WeltenexDbTableColumnDo>().ReverseMap();
            CreateMap<WeltenexDbTableGetListInputDto, WeltenexDbTableGetListInputDo>();
        }
    }
}
