// Stand-in for Abp.EntityFrameworkCore (not served here): the DbContext base that applies ABP's data
// filters from its unit of work at query time, fills audit fields (for the session's user) and a
// missing TenantId (the unit of work's tenant) on save.
using System.Linq.Expressions;
using System.Reflection;
using Abp.Configuration.Startup;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext : DbContext
    {
        /// <summary>
        /// The unit of work that owns this context; its filter state is read whenever a query runs.
        /// </summary>
        public IActiveUnitOfWork UnitOfWork { get; set; }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public IMultiTenancyConfig MultiTenancyConfig { get; set; }

        protected AbpDbContext(DbContextOptions options)
            : base(options)
        {
        }

        protected bool IsSoftDeleteFilterEnabled => UnitOfWork?.IsFilterEnabled(AbpDataFilters.SoftDelete) ?? true;

        protected bool IsMayHaveTenantFilterEnabled => UnitOfWork?.IsFilterEnabled(AbpDataFilters.MayHaveTenant) ?? true;

        protected bool IsMustHaveTenantFilterEnabled => UnitOfWork?.IsFilterEnabled(AbpDataFilters.MustHaveTenant) ?? true;

        protected int? CurrentTenantId => UnitOfWork != null ? UnitOfWork.GetTenantId() : AbpSession.TenantId;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            var configure = typeof(AbpDbContext).GetMethod(nameof(ConfigureGlobalFilters), BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => t.BaseType == null).ToList())
            {
                configure.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        protected void ConfigureGlobalFilters<TEntity>(ModelBuilder modelBuilder)
            where TEntity : class
        {
            Expression<Func<TEntity, bool>> filter = null;
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                filter = e => !IsSoftDeleteFilterEnabled || !((ISoftDelete)e).IsDeleted;
            }
            if (typeof(IMayHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                filter = And(filter, e => !IsMayHaveTenantFilterEnabled || ((IMayHaveTenant)e).TenantId == CurrentTenantId);
            }
            if (typeof(IMustHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                filter = And(filter, e => !IsMustHaveTenantFilterEnabled || ((IMustHaveTenant)e).TenantId == CurrentTenantId);
            }
            if (filter != null)
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
            }
        }

        private static Expression<Func<TEntity, bool>> And<TEntity>(Expression<Func<TEntity, bool>> left, Expression<Func<TEntity, bool>> right)
        {
            if (left == null)
            {
                return right;
            }
            var body = Expression.AndAlso(left.Body, ReplacingExpressionVisitor.Replace(right.Parameters[0], left.Parameters[0], right.Body));
            return Expression.Lambda<Func<TEntity, bool>>(body, left.Parameters[0]);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Unlike ABP's own AbpDbContext, which also raises entity change and domain events while
        /// saving, this stub only sets the tenant and audit fields and turns deletes into soft
        /// deletes; no events are published.
        /// </summary>
        protected virtual void ApplyAbpConcepts()
        {
            var userId = AbpSession.UserId;
            var tenantId = CurrentTenantId;
            var auditFields = UnitOfWork?.AuditFieldConfiguration;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        // ABP's own context throws here when an IMustHaveTenant entity still has
                        // TenantId 0 and there is no current tenant, but this stub saves such an
                        // entity with TenantId 0.
                        if (entry.Entity is IMustHaveTenant mustHaveTenant && mustHaveTenant.TenantId == 0 && tenantId.HasValue)
                        {
                            mustHaveTenant.TenantId = tenantId.Value;
                        }
                        if (entry.Entity is IMayHaveTenant mayHaveTenant && !mayHaveTenant.TenantId.HasValue)
                        {
                            mayHaveTenant.TenantId = tenantId;
                        }
                        EntityAuditingHelper.SetCreationAuditProperties(MultiTenancyConfig, entry.Entity, AbpSession.TenantId, userId, auditFields);
                        break;
                    case EntityState.Modified:
                        EntityAuditingHelper.SetModificationAuditProperties(MultiTenancyConfig, entry.Entity, AbpSession.TenantId, userId, auditFields);
                        break;
                    case EntityState.Deleted:
                        if (entry.Entity is ISoftDelete softDelete)
                        {
                            entry.State = EntityState.Modified;
                            softDelete.IsDeleted = true;
                            EntityAuditingHelper.SetDeletionAuditProperties(MultiTenancyConfig, entry.Entity, AbpSession.TenantId, userId, auditFields);
                        }
                        break;
                }
            }
        }
    }
}
