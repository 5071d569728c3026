/*
 * Paging and sorting request: page, page size, name of the property to sort by and its direction,
 * none of them validated here.
 */
namespace Saas.Application.Services.Dto
{
    public class PagedSortingResultRequestDto
    {
        /// <summary>
        /// 页码，从 0 开始
        /// </summary>
        public int PageNumber { get; set; }

        public int ItemsPerPage { get; set; }

        public string SortingProperty { get; set; }

        public bool Ascending { get; set; }
    }
}
