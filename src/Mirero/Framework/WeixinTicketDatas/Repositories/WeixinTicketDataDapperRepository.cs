/*
 * Dapper repository for WeChat tickets, built over ABP's generic repository; it declares no
 * queries of its own.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Saas.Dapper.Repositories;

namespace Mirero.Framework.WeixinTicketDatas.Repositories
{
    public class WeixinTicketDataDapperRepository : DapperRepositoryBase<WeixinTicketData, int>, IWeixinTicketDataDapperRepository
    {
        public WeixinTicketDataDapperRepository(IRepository<WeixinTicketData, int> repository)
            : base(repository)
        {
        }
    }
}
