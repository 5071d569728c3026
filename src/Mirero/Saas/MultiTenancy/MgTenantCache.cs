/*
 * Answers tenant lookups by querying the tenant repository on every call, and keeps nothing
 * between calls. Each method projects through Items and takes the first match, inside its own unit
 * of work. It returns null when nothing matches.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Mirero.Saas.MultiTenancy
{
    /// <summary>
    /// Looks tenants up by id, by tenancy name (GetOrNull) or by display name (MgGetOrNull).
    /// </summary>
    public interface IMgTenantCache
    {
        TenantCacheItem GetOrNull(string tenancyName);

        TenantCacheItem MgGetOrNull(string name);

        Task<TenantCacheItem> GetOrNullAsync(int tenantId);

        Task<TenantCacheItem> MgGetOrNullAsync(string name);
    }

    public class MgTenantCache : IMgTenantCache, ITransientDependency
    {
        private readonly IRepository<Tenant> _tenantRepository;

        public MgTenantCache(IRepository<Tenant> tenantRepository)
        {
            _tenantRepository = tenantRepository;
        }

        /// <summary>
        /// Selects only Id, TenancyName and Name. Every other TenantCacheItem member stays at its
        /// default value.
        /// </summary>
        private IQueryable<TenantCacheItem> Items => _tenantRepository.GetAll()
            .Select(t => new TenantCacheItem { Id = t.Id, TenancyName = t.TenancyName, Name = t.Name });

        [UnitOfWork]
        public virtual TenantCacheItem GetOrNull(string tenancyName)
        {
            return Items.FirstOrDefault(t => t.TenancyName == tenancyName);
        }

        [UnitOfWork]
        public virtual TenantCacheItem MgGetOrNull(string name)
        {
            // Matches the display name exactly. If several tenants share it, whichever row the
            // database returns first wins.
            return Items.FirstOrDefault(t => t.Name == name);
        }

        [UnitOfWork]
        public virtual Task<TenantCacheItem> GetOrNullAsync(int tenantId)
        {
            // This is a lookup by key, so an unknown id such as 0 yields null rather than an
            // exception.
            return Items.FirstOrDefaultAsync(t => t.Id == tenantId);
        }

        [UnitOfWork]
        public virtual Task<TenantCacheItem> MgGetOrNullAsync(string name)
        {
            return Items.FirstOrDefaultAsync(t => t.Name == name);
        }
    }
}
