/*
 * EF Core context that exposes one DbSet per persisted type, covering tenants, users and roles
 * through to bill links, files, notifications and linked-identity accounts.
 * SaasApplicationShareModule builds it with Npgsql options and hands it out as AbpDbContext. The
 * module also registers repositories for these entity types and calls EnsureCreated to build the
 * schema from them.
 */
using Abp.Configuration;
using Abp.EntityFrameworkCore;
using Abp.Notifications;
using Microsoft.EntityFrameworkCore;
using Mirero.BillFiles;
using Mirero.Framework;
using Mirero.Framework.WeixinBindDatas;
using Mirero.Framework.WeixinTicketDatas;
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.ClientUserActivity;
using Mirero.Saas.MultiTenancy;
using Mirero.SaasCore.ProcessConfs;
using Mirero.SaasCore.SameIdentitys;
using Mirero.UserManagerment.Users.UserNotifications;
using Mirero.SaasCore.Share.WeltenexDbTables;
using Saas.BillPushed.Domain;

namespace Mirero.Saas.EntityFrameworkCore
{
    public class SaasDbContext : AbpDbContext
    {
        /// <summary>
        /// MgTenantCache, TenantManager and the seeder query this set. Tenant has no tenant column,
        /// so no tenant scope narrows these reads.
        /// </summary>
        public DbSet<Tenant> Tenants { get; set; }

        public DbSet<User> Users { get; set; }

        public DbSet<Role> Roles { get; set; }

        public DbSet<UserRole> UserRoles { get; set; }

        public DbSet<RolePermission> RolePermissions { get; set; }

        public DbSet<Setting> Settings { get; set; }

        public DbSet<WeltenexConfigureEntity> WeltenexConfigures { get; set; }

        public DbSet<LinkDownBase> LinkDowns { get; set; }

        public DbSet<FlowLinkForestEntity> FlowLinkForests { get; set; }

        public DbSet<UserClientActivityRecord> UserClientActivityRecords { get; set; }

        public DbSet<UserNotificationInfo> UserNotifications { get; set; }

        public DbSet<TenantNotificationInfo> TenantNotifications { get; set; }

        public DbSet<WeixinTicketData> WeixinTicketDatas { get; set; }

        public DbSet<WeixinBindData> WeixinBindDatas { get; set; }

        public DbSet<WeltenexDbTableDo> WeltenexDbTables { get; set; }

        public DbSet<WeltenexDbTableColumnDo> WeltenexDbTableColumns { get; set; }

        /// <summary>
        /// TenantFileDapperRepository sums the Size of these rows to get its storage total.
        /// </summary>
        public DbSet<BillRelationFileEntity> BillRelationFiles { get; set; }

        public DbSet<UserLogin> UserLogins { get; set; }

        /// <summary>
        /// WeltenexSameIdentityManagerment loads these identities together with their accounts from
        /// the next set.
        /// </summary>
        public DbSet<WeltenexSameIdentityDo> WeltenexSameIdentitys { get; set; }

        public DbSet<WeltenexSameIdentityAccountDo> WeltenexSameIdentityAccounts { get; set; }

        public DbSet<NotificationLogging> NotificationLoggings { get; set; }

        /// <summary>
        /// Typed options let the module's factory pass in the Npgsql settings, which are built once
        /// from the default connection string.
        /// </summary>
        public SaasDbContext(DbContextOptions<SaasDbContext> options)
            : base(options)
        {
        }
    }
}
