using Abp.Domain.Entities;

namespace Saas.BillPushed.Domain
{
    /// <summary>
    /// 下推关系: a link from a source bill to the target bill pushed down from it.
    /// </summary>
    public class LinkDownBase : Entity<long>
    {
        public int SourceType { get; set; }

        public long SourceId { get; set; }

        public int TargetType { get; set; }

        public long TargetId { get; set; }
    }
}
