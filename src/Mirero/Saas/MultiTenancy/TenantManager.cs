/*
 * Domain service that loads tenants by key or by tenancy name.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;

namespace Mirero.Saas.MultiTenancy
{
    public class TenantManager : DomainService
    {
        private readonly IRepository<Tenant> _tenantRepository;

        public TenantManager(IRepository<Tenant> tenantRepository)
        {
            _tenantRepository = tenantRepository;
        }

        [UnitOfWork]
        public virtual Task<Tenant> GetByIdAsync(int id)
        {
            // GetAsync throws EntityNotFoundException for an unknown id. FindByTenancyNameAsync
            // instead returns null when no tenancy name matches exactly.
            return _tenantRepository.GetAsync(id);
        }

        [UnitOfWork]
        public virtual Task<Tenant> FindByTenancyNameAsync(string tenancyName)
        {
            return _tenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
        }
    }
}
