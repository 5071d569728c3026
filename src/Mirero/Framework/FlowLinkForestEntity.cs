using Abp.Domain.Entities;

namespace Mirero.Framework
{
    /// <summary>
    /// 单据联查关系: a link from a source bill to a target bill, by bill name and id.
    /// </summary>
    public class FlowLinkForestEntity : Entity<long>
    {
        public string SourceBillName { get; set; }

        public string SourceBillId { get; set; }

        public string TargetBillName { get; set; }

        public string TargetBillId { get; set; }
    }
}
