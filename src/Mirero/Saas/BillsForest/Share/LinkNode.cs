namespace Mirero.Saas.BillsForest.Share
{
    public class LinkNode
    {
        public string BillName { get; set; }

        public string BillId { get; set; }
    }

    /// <summary>
    /// A bill with the bills below it.
    /// </summary>
    public class LinkNodeTree : LinkNode
    {
        public List<LinkNodeTree> Children { get; set; } = new List<LinkNodeTree>();
    }

    /// <summary>
    /// A bill tree with each bill's kind.
    /// </summary>
    public class BillFullLinkNodeTree : LinkNode
    {
        public int? BillType { get; set; }

        public List<BillFullLinkNodeTree> Children { get; set; }
    }
}
