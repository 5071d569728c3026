/*
 * Queries push-down links between bills, one row per source-to-target link, from either end. Both
 * methods filter the IRepository handed to the base class through EF Core; the upward query reads
 * the same rows and copies each into a LinkUpBase, so one table answers both directions.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Mirero.Saas.BillPushed.Domain;
using Saas.BillPushed.Domain;

namespace Saas.BillPushed.Service.Repositories
{
    public interface ILinkDownDapperRepository : IDapperRepository<LinkDownBase, long>
    {
        /// <summary>
        /// The links from that source bill to bills of the target type.
        /// </summary>
        Task<List<LinkDownBase>> GetAllLinkDownAsync(int sourceType, long sourceId, int targetType);

        /// <summary>
        /// The links from bills of the source type to that target bill.
        /// </summary>
        Task<List<LinkUpBase>> GetAllLinkUpAsync(int sourceType, int targetType, long targetId);
    }

    public class LinkDownDapperRepository : DapperRepositoryBase<LinkDownBase, long>, ILinkDownDapperRepository
    {
        public LinkDownDapperRepository(IRepository<LinkDownBase, long> repository)
            : base(repository)
        {
        }

        public virtual Task<List<LinkDownBase>> GetAllLinkDownAsync(int sourceType, long sourceId, int targetType)
        {
            return Repository.GetAll()
                .Where(l => l.SourceType == sourceType && l.SourceId == sourceId && l.TargetType == targetType)
                .ToListAsync();
        }

        /// <summary>
        /// Matches on the target bill and both types while the source id is left open, so every
        /// bill of sourceType pushed into targetId is returned; each row keeps its Id and all four
        /// link values.
        /// </summary>
        public virtual Task<List<LinkUpBase>> GetAllLinkUpAsync(int sourceType, int targetType, long targetId)
        {
            return Repository.GetAll()
                .Where(l => l.SourceType == sourceType && l.TargetType == targetType && l.TargetId == targetId)
                .Select(l => new LinkUpBase { Id = l.Id, SourceType = l.SourceType, SourceId = l.SourceId, TargetType = l.TargetType, TargetId = l.TargetId })
                .ToListAsync();
        }
    }
}
