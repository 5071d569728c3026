/*
 * Filters for the paged client activity log: a time window, text filters on tenant, user, client,
 * record node, activity type and remark, plus the inherited paging and sorting.
 */
using Saas.Application.Services.Dto;

namespace Saas.Application.Services.Dtos
{
    /// <summary>
    /// 客户端操作记录查询条件
    /// </summary>
    public class QueryPagedRequestClientActivityDto : PagedSortingResultRequestDto
    {
        /// <summary>
        /// Not nullable, so an unset bound arrives as DateTime.MinValue.
        /// </summary>
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>
        /// 租户名称或中文名称
        /// </summary>
        public string TenancyName { get; set; }

        /// <summary>
        /// 用户名称或中文名称
        /// </summary>
        public string UserName { get; set; }

        public string ClientId { get; set; }

        public string RecordNode { get; set; }

        public string ActivityType { get; set; }

        public string Remark { get; set; }
    }
}
