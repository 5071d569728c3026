/*
 * Request shapes for moving items by id into a folder, and for a paged, sorted request that
 * carries a bill name, a bill id and a path.
 */
using Saas.Application.Services.Dto;

namespace Mirero.Saas.BillFiles.Dto
{
    public class FilesMoveDto
    {
        public List<long> Ids { get; set; }

        /// <summary>
        /// 目标文件夹
        /// </summary>
        public string Path { get; set; }
    }

    public class RelationFilePagedSortingResultRequestDto : PagedSortingResultRequestDto
    {
        public string BillName { get; set; }

        public string BillId { get; set; }

        public string Path { get; set; }
    }
}
