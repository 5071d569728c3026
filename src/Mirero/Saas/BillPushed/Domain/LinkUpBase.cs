using Saas.BillPushed.Domain;

namespace Mirero.Saas.BillPushed.Domain
{
    /// <summary>
    /// 上游关系: a push-down link seen from its target bill.
    /// </summary>
    public class LinkUpBase : LinkDownBase
    {
    }
}
