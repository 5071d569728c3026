/*
 * Contract for reading bill links: a paged list of all links, and, for one bill, its next and
 * previous linked bills, related targets, and trees of linked bills.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Mirero.Framework.BillsForest.Dto;
using Mirero.Saas.BillsForest.Share;
using Saas.BillsForest.Share;

namespace Mirero.Framework
{
    public interface IFlowLinkForestAppService : IApplicationService
    {
        Task<PagedResultDto<FlowLinkForestDto>> GetAllPagedAsync(FlowLinkForestPagedSortingResultRequestDto input);

        /// <summary>
        /// Each per-bill lookup takes the bill's id first and its name second, the same pair stored
        /// on both ends of a link.
        /// </summary>
        Task<List<LinkNode>> GetBillLinkNextAsync(string billId, string billName);

        Task<List<LinkNode>> GetBillLinkPrevAsync(string billId, string billName);

        Task<List<FlowLinkTarget>> GetBillAboutTargetAsync(string billId, string billName);

        Task<List<BillFullLinkNodeTree>> GetBillForestAsync(string billId, string billName);

        Task<BillFullLinkNodeTree> GetBillChildTreeAsync(string billId, string billName);

        Task<List<BillFullLinkNodeTree>> GetBillParentTreeAsync(string billId, string billName);
    }
}
