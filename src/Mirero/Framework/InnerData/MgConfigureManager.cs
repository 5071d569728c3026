/*
 * Domain service that overwrites the Value of an existing configuration row found by Id, leaving
 * its other columns as stored.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Mirero.SaasCore.ProcessConfs;

namespace Mirero.Framework.InnerData
{
    public interface IMgConfigureManager : IDomainService
    {
        Task UpdateAsync(WeltenexConfigureEntity entity);
    }

    public class MgConfigureManager : DomainService, IMgConfigureManager
    {
        private readonly IRepository<WeltenexConfigureEntity> _repository;

        public MgConfigureManager(IRepository<WeltenexConfigureEntity> repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Stores the new Value of the row with that Id.
        /// </summary>
        public virtual async Task UpdateAsync(WeltenexConfigureEntity entity)
        {
            // GetAsync throws when no row has that Id.
            var row = await _repository.GetAsync(entity.Id);
            // No update call follows, so the change is saved through the unit of work's change
            // tracking when it completes.
            row.Value = entity.Value;
        }
    }
}
