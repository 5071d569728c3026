/*
 * Stored entity for one client activity. The ABP base fills CreationTime and CreatorUserId on
 * insert, while CreatorUserName is a plain column beside them.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Mirero.Saas.ClientUserActivity
{
    /// <summary>
    /// 用户客户端操作记录
    /// </summary>
    public class UserClientActivityRecord : CreationAuditedEntity<long>, IMustHaveTenant
    {
        /// <summary>
        /// IMustHaveTenant requires this field, and ABP filters reads by it.
        /// </summary>
        public int TenantId { get; set; }

        public string ClientId { get; set; }

        public bool IsInner { get; set; }

        public string RecordNode { get; set; }

        public string ActivityType { get; set; }

        /// <summary>
        /// 创建人中文名称
        /// </summary>
        public string CreatorUserName { get; set; }

        public string Remark { get; set; }
    }
}
