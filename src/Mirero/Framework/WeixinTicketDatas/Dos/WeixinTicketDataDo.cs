/*
 * Same fields as the ticket entity, used as the domain-side object.
 */
namespace Mirero.Framework.WeixinTicketDatas.Dos
{
    public class WeixinTicketDataDo : WeixinTicketData
    {
    }
}
