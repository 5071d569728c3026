/*
 * Two shapes of a client activity entry. ClientActivityDto is the short form with client, node,
 * type and remark. UserClientActivityRecordDto is the stored record read back, with tenant,
 * creator and time added.
 */
using Abp.Application.Services.Dto;

namespace Mirero.Saas.ClientUserActivity
{
    public class ClientActivityDto
    {
        public string ClientId { get; set; }

        public string RecordNode { get; set; }

        public string ActivityType { get; set; }

        public string Remark { get; set; }
    }

    /// <summary>
    /// EntityDto&lt;long&gt; supplies the long Id, which matches UserClientActivityRecord's key.
    /// </summary>
    public class UserClientActivityRecordDto : EntityDto<long>
    {
        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public string TenancyName { get; set; }

        public string ClientId { get; set; }

        public bool IsInner { get; set; }

        public string RecordNode { get; set; }

        public string ActivityType { get; set; }

        public long? CreatorUserId { get; set; }

        public string CreatorUserName { get; set; }

        public DateTime CreationTime { get; set; }

        public string Remark { get; set; }
    }
}
