namespace Mirero.Framework.BillPushed.Dto
{
    public class EditQueryPageRequestUpperAndLowerDto
    {
        /// <summary>
        /// 上游单据名称
        /// </summary>
        public string SourceName { get; set; }

        public long SourceId { get; set; }

        /// <summary>
        /// 所查下游单据名称
        /// </summary>
        public List<string> TargetNames { get; set; }

        /// <summary>
        /// 下游单据名称
        /// </summary>
        public string TargetName { get; set; }

        public long TargetId { get; set; }

        /// <summary>
        /// 所查上游单据名称
        /// </summary>
        public List<string> SourceNames { get; set; }
    }
}
