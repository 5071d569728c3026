/*
 * Dapper repository for WeChat bindings, built over ABP's generic repository; it declares no
 * queries of its own.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Saas.Dapper.Repositories;

namespace Mirero.Framework.WeixinBindDatas.Repositories
{
    public class WeixinBindDataDapperRepository : DapperRepositoryBase<WeixinBindData, int>, IWeixinBindDataDapperRepository
    {
        public WeixinBindDataDapperRepository(IRepository<WeixinBindData, int> repository)
            : base(repository)
        {
        }
    }
}
