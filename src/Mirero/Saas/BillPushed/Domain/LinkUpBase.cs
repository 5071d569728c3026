namespace Mirero.Saas.BillPushed.Domain
{
    /// <summary>
    /// 上游关系: a push-down link seen from its target bill.
    /// </summary>
    public class LinkUpBase
    {
        public long Id { get; set; }

        public int SourceType { get; set; }

        public long SourceId { get; set; }

        public int TargetType { get; set; }

        public long TargetId { get; set; }
    }
}
