// Replacement for Abp.Zero's user base class (Abp.ZeroCore is not served here).
using Abp.Domain.Entities;

namespace Abp.Authorization.Users
{
    public abstract class AbpUserBase : Entity<long>
    {
        public string PhoneNumber { get; set; }
    }
}
