// Replacement for Abp.Zero's login result (Abp.ZeroCore is not served here).
using System.Security.Claims;

namespace Abp.Authorization
{
    public class AbpLoginResult<TTenant, TUser>
    {
        public AbpLoginResultType Result { get; set; }

        public TTenant Tenant { get; set; }

        public TUser User { get; set; }

        /// <summary>
        /// The signed-in identity, set on success.
        /// </summary>
        public ClaimsIdentity Identity { get; set; }

        public AbpLoginResult(AbpLoginResultType result, TTenant tenant = default, TUser user = default)
        {
            Result = result;
            Tenant = tenant;
            User = user;
        }
    }
}
