/*
 * Dapper repository interfaces for WeChat ticket and binding data, both keyed by int, with no
 * extra members.
 */
using Abp.Dapper.Repositories;
using Mirero.Framework.WeixinBindDatas;
using Mirero.Framework.WeixinTicketDatas;

namespace Saas.Dapper.Repositories
{
    public interface IWeixinTicketDataDapperRepository : IDapperRepository<WeixinTicketData, int>
    {
    }

    public interface IWeixinBindDataDapperRepository : IDapperRepository<WeixinBindData, int>
    {
    }
}
