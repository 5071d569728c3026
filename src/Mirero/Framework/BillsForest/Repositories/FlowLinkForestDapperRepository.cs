/*
 * Dapper repository for bill links, built over ABP's generic repository for the same entity; it
 * declares no queries of its own.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;

namespace Mirero.Framework.BillsForest.Repositories
{
    public interface IFlowLinkForestDapperRepository : IDapperRepository<FlowLinkForestEntity, long>
    {
    }

    public class FlowLinkForestDapperRepository : DapperRepositoryBase<FlowLinkForestEntity, long>, IFlowLinkForestDapperRepository
    {
        public FlowLinkForestDapperRepository(IRepository<FlowLinkForestEntity, long> repository)
            : base(repository)
        {
        }
    }
}
