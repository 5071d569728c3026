/*
 * Dapper repository for configuration rows with int keys, built over ABP's generic repository; it
 * declares no queries of its own.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Mirero.SaasCore.ProcessConfs;

namespace Mirero.Framework.InnerData.Repositories
{
    public interface IMgConfDapperRepository : IDapperRepository<WeltenexConfigureEntity, int>
    {
    }

    public class MgConfDapperRepository : DapperRepositoryBase<WeltenexConfigureEntity, int>, IMgConfDapperRepository
    {
        public MgConfDapperRepository(IRepository<WeltenexConfigureEntity, int> repository)
            : base(repository)
        {
        }
    }
}
