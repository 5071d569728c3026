using Abp.Domain.Services;
using Mirero.Framework.WeixinBindDatas.Dos;
using Mirero.Framework.WeixinTicketDatas.Dos;

namespace Saas.Domain.Services
{
    public interface IWeixinTicketDataManagerment : IDomainService
    {
        /// <summary>
        /// Stores the ticket and gives the Do its new Id.
        /// </summary>
        Task CreateAsync(WeixinTicketDataDo ticketData);

        /// <summary>
        /// Stores the ticket as used, with its State and TicketValue.
        /// </summary>
        Task IsUsedAsync(WeixinTicketDataDo ticketData);
    }

    public interface IWeixinBindDataManagerment : IDomainService
    {
        Task<WeixinBindDataDo> CreateAsync(WeixinBindDataDo bindData);

        Task<WeixinBindDataDo> UpdateAsync(WeixinBindDataDo bindData);

        Task<WeixinBindDataDo> GetUserBindDataAsync(int? tenantId, long userId);

        /// <summary>
        /// Removes the user's bindings in the session's tenant.
        /// </summary>
        Task UntieWeChatAsync(long userId);
    }
}
