using Abp.Domain.Entities;

namespace Mirero.SaasCore.SameIdentitys
{
    /// <summary>
    /// 第三方认证身份 and the accounts linked to it.
    /// </summary>
    public class WeltenexSameIdentityDo : Entity
    {
        public string SameProvider { get; set; }

        public string SameProviderKey { get; set; }

        /// <summary>
        /// 上次切换的账户 Id
        /// </summary>
        public int? LastAccont { get; set; }

        public List<WeltenexSameIdentityAccountDo> IdentityAccontEntities { get; set; } = new List<WeltenexSameIdentityAccountDo>();
    }

    /// <summary>
    /// 关联账户
    /// </summary>
    public class WeltenexSameIdentityAccountDo : Entity
    {
        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public long UserId { get; set; }

        public string UserName { get; set; }
    }
}
