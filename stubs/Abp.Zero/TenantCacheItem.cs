// Replacement for Abp.Zero's cached tenant (Abp.ZeroCore is not served here).
namespace Abp.MultiTenancy
{
    public class TenantCacheItem
    {
        public int Id { get; set; }

        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
