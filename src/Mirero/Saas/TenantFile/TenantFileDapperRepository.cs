/*
 * Dapper repository for bill relation files. It adds one storage total, computed with an EF Core
 * query.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Mirero.BillFiles;

namespace Mirero.Saas.TenantFile
{
    public interface ITenantFileDapperRepository : IDapperRepository<BillRelationFileEntity, long>
    {
        /// <summary>
        /// The bytes the current tenant's files take.
        /// </summary>
        Task<long> GetTenantFilesUseSizeAsync();
    }

    public class TenantFileDapperRepository : DapperRepositoryBase<BillRelationFileEntity, long>, ITenantFileDapperRepository
    {
        public TenantFileDapperRepository(IRepository<BillRelationFileEntity, long> repository)
            : base(repository)
        {
        }

        public virtual Task<long> GetTenantFilesUseSizeAsync()
        {
            // Sums Size over GetAll, which ABP tenant filters narrow wherever the entity uses
            // them. When there are no files, the result is 0.
            return Repository.GetAll().SumAsync(f => f.Size);
        }
    }
}
