/*
 * Records WeChat QR-code tickets and marks them as used. Create inserts a mapped copy and writes
 * the new Id back onto the caller's object. Marking a ticket used reloads the row by that Id and
 * sets its used flag, state and value.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Mirero.Framework.WeixinTicketDatas.Dos;
using Saas.Domain.Services;

namespace Mirero.Framework.WeixinTicketDatas.DomainService
{
    public class WeixinTicketDataManagerment : Abp.Domain.Services.DomainService, IWeixinTicketDataManagerment
    {
        private readonly IRepository<WeixinTicketData> _repository;

        public WeixinTicketDataManagerment(IRepository<WeixinTicketData> repository)
        {
            _repository = repository;
        }

        public virtual async Task CreateAsync(WeixinTicketDataDo ticketData)
        {
            ticketData.Id = await _repository.InsertAndGetIdAsync(ObjectMapper.Map<WeixinTicketData>(ticketData));
        }

        public virtual async Task IsUsedAsync(WeixinTicketDataDo ticketData)
        {
            // GetAsync throws when no ticket has that Id, so CreateAsync must have set the Id
            // first.
            var ticket = await _repository.GetAsync(ticketData.Id);
            ticket.IsUsed = true;
            ticket.State = ticketData.State;
            ticket.TicketValue = ticketData.TicketValue;
        }
    }
}
