/*
 * ABP module that sets up the PostgreSQL persistence and seeds it. PreInitialize sets options and
 * swaps services. Initialize registers the context, the password hasher, the Dapper repositories
 * and the EF repositories. PostInitialize creates the schema and then seeds. Initialize reads the
 * connection string that SaasWebHostModule sets in its own PreInitialize; this works because ABP
 * runs every module's PreInitialize before any Initialize.
 */
using Abp.Authorization;
using Abp.AutoMapper;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Dapper.Repositories;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Modules;
using Abp.Notifications;
using Castle.MicroKernel.Registration;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Mirero.Saas.Authorization;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Configuration;
using Mirero.Saas.EntityFrameworkCore;

namespace Mirero.Saas
{
    /// <summary>
    /// Brings in AutoMapper and the PostgreSQL persistence, turns multi-tenancy on and registers the
    /// setting provider, the setting and notification stores and the permission checker.
    /// </summary>
    [DependsOn(typeof(AbpAutoMapperModule))]
    public class SaasApplicationShareModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Lets Npgsql write local and unspecified DateTime values, such as the seeder's
            // DateTime.Now, to timestamp columns. It must be set before Npgsql is first used.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            Configuration.MultiTenancy.IsEnabled = true;
            Configuration.Settings.Providers.Add<AppSettingProvider>();
            // Each call replaces ABP's default implementation of that interface, and the container
            // creates a fresh instance on every resolve.
            Configuration.ReplaceService<IUnitOfWork, EfCoreUnitOfWork>(DependencyLifeStyle.Transient);
            Configuration.ReplaceService<ISettingStore, SettingStore>(DependencyLifeStyle.Transient);
            Configuration.ReplaceService<IPermissionChecker, PermissionChecker>(DependencyLifeStyle.Transient);
            Configuration.ReplaceService<INotificationStore, NotificationStore>(DependencyLifeStyle.Transient);
        }

        public override void Initialize()
        {
            // Built once here and captured by the factory below, so every context shares these
            // options.
            var options = new DbContextOptionsBuilder<SaasDbContext>().UseNpgsql(Configuration.DefaultNameOrConnectionString).Options;
            IocManager.IocContainer.Register(
                Component.For<AbpDbContext>().UsingFactoryMethod(() => new SaasDbContext(options)).LifestyleTransient(),
                Component.For<IPasswordHasher<User>>().ImplementedBy<PasswordHasher<User>>().LifestyleTransient(),
                Component.For(typeof(IDapperRepository<,>)).ImplementedBy(typeof(DapperRepositoryBase<,>)).LifestyleTransient());
            EfCoreRepositoryRegistrar.RegisterForDbContext(typeof(SaasDbContext), IocManager);
        }

        public override void PostInitialize()
        {
            using (var context = IocManager.ResolveAsDisposable<AbpDbContext>())
            {
                // EnsureCreated creates the database and its tables only when the database is
                // missing. An existing database is left unchanged.
                context.Object.Database.EnsureCreated();
            }
            // Seeding comes last because it needs the tables created above.
            IocManager.Resolve<SaasDbSeeder>().Seed();
        }
    }
}
