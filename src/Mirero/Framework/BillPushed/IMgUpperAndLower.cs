/*
 * Contract for finding a bill's downstream links and its upstream links, both read from the one
 * query input type.
 */
using Abp.Application.Services;
using Mirero.Framework.BillPushed.Dto;
using Mirero.Saas.BillPushed.Domain;
using Saas.BillPushed.Domain;

namespace Mirero.Framework.BillPushed
{
    public interface IMgUpperAndLower : IApplicationService
    {
        Task<List<LinkDownBase>> GetLowerReachesAsync(EditQueryPageRequestUpperAndLowerDto input);

        Task<List<LinkUpBase>> GetUpperReachesAsync(EditQueryPageRequestUpperAndLowerDto input);
    }
}
