/*
 * Transfer shape of one source-to-target bill link with its id, and the paged, sortable request
 * for listing such links.
 */
using Abp.Application.Services.Dto;
using Saas.Application.Services.Dto;

namespace Mirero.Framework.BillsForest.Dto
{
    public class FlowLinkForestDto : EntityDto<long>
    {
        public string SourceBillName { get; set; }

        public string SourceBillId { get; set; }

        public string TargetBillName { get; set; }

        public string TargetBillId { get; set; }
    }

    /// <summary>
    /// Adds nothing to the base paging and sorting fields.
    /// </summary>
    public class FlowLinkForestPagedSortingResultRequestDto : PagedSortingResultRequestDto
    {
    }
}
