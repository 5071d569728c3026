// Replacement for Abp.Zero's setting store (Abp.ZeroCore is not served here): settings of the
// application, a tenant or a user, kept in the Setting table.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Configuration
{
    public class Setting : AuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long? UserId { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }

    [UnitOfWork]
    public class SettingStore : ISettingStore
    {
        private readonly IRepository<Setting, long> _settingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SettingStore(IRepository<Setting, long> settingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _settingRepository = settingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual List<SettingInfo> GetAllList(int? tenantId, long? userId)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                return _settingRepository.GetAll()
                    .Where(s => s.TenantId == tenantId && s.UserId == userId)
                    .Select(s => new SettingInfo(s.TenantId, s.UserId, s.Name, s.Value))
                    .ToList();
            }
        }

        /// <summary>
        /// The async methods here run the synchronous query or save and return an already finished
        /// task. Abp.Zero's store awaits the repository's async calls instead.
        /// </summary>
        public virtual Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId)
        {
            return Task.FromResult(GetAllList(tenantId, userId));
        }

        public virtual SettingInfo GetSettingOrNull(int? tenantId, long? userId, string name)
        {
            var setting = Find(tenantId, userId, name);
            return setting == null ? null : new SettingInfo(setting.TenantId, setting.UserId, setting.Name, setting.Value);
        }

        public virtual Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name)
        {
            return Task.FromResult(GetSettingOrNull(tenantId, userId, name));
        }

        public virtual void Create(SettingInfo setting)
        {
            _settingRepository.Insert(new Setting { TenantId = setting.TenantId, UserId = setting.UserId, Name = setting.Name, Value = setting.Value });
            _unitOfWorkManager.Current.SaveChanges();
        }

        public virtual Task CreateAsync(SettingInfo setting)
        {
            Create(setting);
            return Task.CompletedTask;
        }

        public virtual void Update(SettingInfo setting)
        {
            var entity = Find(setting.TenantId, setting.UserId, setting.Name);
            if (entity != null)
            {
                entity.Value = setting.Value;
                _unitOfWorkManager.Current.SaveChanges();
            }
        }

        public virtual Task UpdateAsync(SettingInfo setting)
        {
            Update(setting);
            return Task.CompletedTask;
        }

        public virtual void Delete(SettingInfo setting)
        {
            var entity = Find(setting.TenantId, setting.UserId, setting.Name);
            if (entity != null)
            {
                _settingRepository.Delete(entity);
                _unitOfWorkManager.Current.SaveChanges();
            }
        }

        public virtual Task DeleteAsync(SettingInfo setting)
        {
            Delete(setting);
            return Task.CompletedTask;
        }

        private Setting Find(int? tenantId, long? userId, string name)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                return _settingRepository.FirstOrDefault(s => s.TenantId == tenantId && s.UserId == userId && s.Name == name);
            }
        }
    }
}
