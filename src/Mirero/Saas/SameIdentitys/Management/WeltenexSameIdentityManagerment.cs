/*
 * Domain service over linked identities. One WeltenexSameIdentityDo groups accounts, each of which
 * is a tenant id paired with a user id. Lookup finds the identity holding a given account, update
 * writes the identity at once, and delete removes a single account row by its id.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Microsoft.EntityFrameworkCore;
using Mirero.SaasCore.SameIdentitys;

namespace Mirero.Saas.SameIdentitys.Management
{
    public interface IWeltenexSameIdentityManagerment : IDomainService
    {
        /// <summary>
        /// The identity that has that account linked, or null.
        /// </summary>
        Task<WeltenexSameIdentityDo> GetSameIdentityAsync(int tenantId, long userId);

        /// <summary>
        /// Stores the identity with its new accounts.
        /// </summary>
        Task UpdateAsync(WeltenexSameIdentityDo sameIdentity);

        Task DeleteSameIdentityAsync(int accountId);
    }

    public class WeltenexSameIdentityManagerment : DomainService, IWeltenexSameIdentityManagerment
    {
        private readonly IRepository<WeltenexSameIdentityDo> _identityRepository;
        private readonly IRepository<WeltenexSameIdentityAccountDo> _accountRepository;

        public WeltenexSameIdentityManagerment(IRepository<WeltenexSameIdentityDo> identityRepository, IRepository<WeltenexSameIdentityAccountDo> accountRepository)
        {
            _identityRepository = identityRepository;
            _accountRepository = accountRepository;
        }

        public virtual Task<WeltenexSameIdentityDo> GetSameIdentityAsync(int tenantId, long userId)
        {
            // The Include makes the returned identity carry all its accounts, not just the
            // matching one. An account linked to no identity gives null.
            return _identityRepository.GetAllIncluding(i => i.IdentityAccontEntities)
                .FirstOrDefaultAsync(i => i.IdentityAccontEntities.Any(a => a.TenantId == tenantId && a.UserId == userId));
        }

        public virtual async Task UpdateAsync(WeltenexSameIdentityDo sameIdentity)
        {
            await _identityRepository.UpdateAsync(sameIdentity);
            // Saving here writes the change before the method returns, instead of at the end of
            // the unit of work.
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        public virtual Task DeleteSameIdentityAsync(int accountId)
        {
            // Only the account row is removed; its identity row remains.
            return _accountRepository.DeleteAsync(accountId);
        }
    }
}
