// Stand-in for Abp.EntityFrameworkCore (not served here): a unit of work holding one DbContext,
// in one database transaction when transactional, saving and committing on complete.
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Abp.EntityFrameworkCore.Uow
{
    public class EfCoreUnitOfWork : UnitOfWorkBase
    {
        private readonly IIocResolver _iocResolver;
        private readonly IMultiTenancyConfig _multiTenancyConfig;
        private AbpDbContext _dbContext;
        private IDbContextTransaction _transaction;

        public EfCoreUnitOfWork(
            IIocResolver iocResolver,
            IMultiTenancyConfig multiTenancyConfig,
            IConnectionStringResolver connectionStringResolver,
            IUnitOfWorkDefaultOptions defaultOptions,
            IUnitOfWorkFilterExecuter filterExecuter)
            : base(connectionStringResolver, defaultOptions, filterExecuter)
        {
            _iocResolver = iocResolver;
            _multiTenancyConfig = multiTenancyConfig;
        }

        public virtual AbpDbContext GetOrCreateDbContext()
        {
            if (_dbContext == null)
            {
                // ABP's EF Core unit of work keeps a context per DbContext type and connection
                // string, but this stub resolves a single AbpDbContext and never uses the
                // connection string resolver it passes to the base class.
                _dbContext = _iocResolver.Resolve<AbpDbContext>();
                _dbContext.UnitOfWork = this;
                _dbContext.AbpSession = AbpSession;
                _dbContext.MultiTenancyConfig = _multiTenancyConfig;
                if (Options.IsTransactional == true)
                {
                    _transaction = _dbContext.Database.BeginTransaction();
                }
            }

            return _dbContext;
        }

        public override void SaveChanges()
        {
            _dbContext?.SaveChanges();
        }

        public override async Task SaveChangesAsync()
        {
            if (_dbContext != null)
            {
                await _dbContext.SaveChangesAsync();
            }
        }

        protected override void CompleteUow()
        {
            SaveChanges();
            _transaction?.Commit();
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();
            if (_transaction != null)
            {
                await _transaction.CommitAsync();
            }
        }

        protected override void DisposeUow()
        {
            _transaction?.Dispose();
            if (_dbContext != null)
            {
                _iocResolver.Release(_dbContext);
                _dbContext.Dispose();
            }
        }
    }
}
