// Stand-in for Abp.Dapper (not served here): the Dapper repository's query members, run over the EF
// repository's GetAll(), so that EF turns the predicates into SQL. A null predicate means all rows.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Abp.Dapper.Repositories
{
    public interface IDapperRepository<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
    {
        Task<TEntity> GetAsync(TPrimaryKey id);

        Task<IEnumerable<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);

        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// One page, counted from 0, sorted by the named property.
        /// </summary>
        Task<IEnumerable<TEntity>> GetAllPagedAsync(Expression<Func<TEntity, bool>> predicate, int pageNumber, int itemsPerPage, string sortingProperty, bool ascending = true);
    }

    public class DapperRepositoryBase<TEntity, TPrimaryKey> : IDapperRepository<TEntity, TPrimaryKey>, ITransientDependency
        where TEntity : class, IEntity<TPrimaryKey>
    {
        protected IRepository<TEntity, TPrimaryKey> Repository { get; }

        public DapperRepositoryBase(IRepository<TEntity, TPrimaryKey> repository)
        {
            Repository = repository;
        }

        protected IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> predicate)
        {
            // Results come through EF here, so the context tracks them and changes are saved with
            // the unit of work; Abp.Dapper's own queries return untracked objects.
            var query = Repository.GetAll();
            return predicate == null ? query : query.Where(predicate);
        }

        public virtual Task<TEntity> GetAsync(TPrimaryKey id)
        {
            return Repository.GetAsync(id);
        }

        public virtual async Task<IEnumerable<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await Query(predicate).ToListAsync();
        }

        public virtual Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return Query(predicate).FirstOrDefaultAsync();
        }

        public virtual Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return Query(predicate).CountAsync();
        }

        public virtual async Task<IEnumerable<TEntity>> GetAllPagedAsync(Expression<Func<TEntity, bool>> predicate, int pageNumber, int itemsPerPage, string sortingProperty, bool ascending = true)
        {
            var ordering = (string.IsNullOrWhiteSpace(sortingProperty) ? "Id" : sortingProperty) + (ascending ? " asc" : " desc");
            return await Query(predicate).OrderBy(ordering).Skip(pageNumber * itemsPerPage).Take(itemsPerPage).ToListAsync();
        }
    }
}
