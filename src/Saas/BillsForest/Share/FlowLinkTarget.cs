namespace Saas.BillsForest.Share
{
    /// <summary>
    /// A bill linked to another, either way.
    /// </summary>
    public class FlowLinkTarget
    {
        public string BillName { get; set; }

        public string BillId { get; set; }

        /// <summary>
        /// True for a downstream bill, false for an upstream one.
        /// </summary>
        public bool IsNext { get; set; }
    }
}
