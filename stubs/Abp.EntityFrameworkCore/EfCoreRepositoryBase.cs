// Stand-in for Abp.EntityFrameworkCore (not served here): the repository over the current unit of
// work's DbContext, and its registration for every DbSet of a context.
using System.Linq.Expressions;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Repositories
{
    public class EfCoreRepositoryBase<TEntity, TPrimaryKey> : AbpRepositoryBase<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        public EfCoreRepositoryBase(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        public virtual AbpDbContext Context
        {
            get
            {
                if (_currentUnitOfWorkProvider.Current is not EfCoreUnitOfWork unitOfWork)
                {
                    throw new AbpException("A DbContext can only be used inside a unit of work!");
                }
                return unitOfWork.GetOrCreateDbContext();
            }
        }

        public virtual DbSet<TEntity> Table => Context.Set<TEntity>();

        public override IQueryable<TEntity> GetAll()
        {
            return Table;
        }

        public override IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            // A null selector array throws in Aggregate here, while ABP's repository returns the
            // plain query when the selectors are null or empty.
            return propertySelectors.Aggregate(GetAll(), (query, selector) => query.Include(selector));
        }

        public override Task<IQueryable<TEntity>> GetAllAsync()
        {
            return Task.FromResult(GetAll());
        }

        public override TEntity Insert(TEntity entity)
        {
            return Table.Add(entity).Entity;
        }

        public override TPrimaryKey InsertAndGetId(TEntity entity)
        {
            // ABP's repository saves here only when the entity still has no key after Insert, but
            // this stub always calls SaveChanges, so pending changes of other entities in the same
            // context are written too.
            Insert(entity);
            Context.SaveChanges();
            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            Insert(entity);
            await Context.SaveChangesAsync();
            return entity.Id;
        }

        public override TEntity Update(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override void Delete(TEntity entity)
        {
            Table.Remove(entity);
        }

        public override void Delete(TPrimaryKey id)
        {
            var entity = FirstOrDefault(id);
            if (entity != null)
            {
                Delete(entity);
            }
        }
    }

    public class EfCoreRepositoryBase<TEntity> : EfCoreRepositoryBase<TEntity, int>, IRepository<TEntity>
        where TEntity : class, IEntity<int>
    {
        public EfCoreRepositoryBase(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
            : base(currentUnitOfWorkProvider)
        {
        }
    }

    public static class EfCoreRepositoryRegistrar
    {
        /// <summary>
        /// Registers IRepository&lt;T, TKey&gt; (and IRepository&lt;T&gt; for int keys) for each DbSet of the context.
        /// </summary>
        public static void RegisterForDbContext(Type dbContextType, IIocManager iocManager)
        {
            var entityTypes = dbContextType.GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0]);
            foreach (var entityType in entityTypes)
            {
                var keyType = EntityHelper.GetPrimaryKeyType(entityType);
                var services = new List<Type> { typeof(IRepository<,>).MakeGenericType(entityType, keyType) };
                var implementation = typeof(EfCoreRepositoryBase<,>).MakeGenericType(entityType, keyType);
                if (keyType == typeof(int))
                {
                    services.Add(typeof(IRepository<>).MakeGenericType(entityType));
                    implementation = typeof(EfCoreRepositoryBase<>).MakeGenericType(entityType);
                }
                iocManager.IocContainer.Register(Component.For(services).ImplementedBy(implementation).LifestyleTransient());
            }
        }
    }
}
