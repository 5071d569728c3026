using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Mirero.BillFiles;
using Mirero.Framework.BillFiles.Dto;

namespace Saas.Tenants.File.Services
{
    public interface IUpLoadCallBack : IDomainService
    {
        /// <summary>
        /// The store has the object: its record takes the object's size.
        /// </summary>
        Task CallBackReady(OssNotifyDto notify);
    }

    public class UpLoadCallBack : DomainService, IUpLoadCallBack
    {
        private readonly IRepository<BillRelationFileEntity, long> _repository;

        public UpLoadCallBack(IRepository<BillRelationFileEntity, long> repository)
        {
            _repository = repository;
        }

        public virtual async Task CallBackReady(OssNotifyDto notify)
        {
            // The store calls with no session, so the record is looked for in every tenant.
            using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var file = await _repository.FirstOrDefaultAsync(f => f.Key == notify.Key);
                if (file != null)
                {
                    file.Size = notify.Size;
                }
            }
        }
    }
}
