/*
 * Root ABP module of the web host. It depends on the application and ASP.NET Core modules, and
 * sets the connection string and the controllers.
 */
using Abp.AspNetCore;
using Abp.AspNetCore.Configuration;
using Abp.Modules;

namespace Mirero.Saas.Web
{
    [DependsOn(typeof(SaasApplicationModule), typeof(AbpAspNetCoreModule))]
    public class SaasWebHostModule : AbpModule
    {
        private readonly IConfiguration _configuration;

        public SaasWebHostModule(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public override void PreInitialize()
        {
            // Reads the Default entry under ConnectionStrings; the value is null if that entry is
            // absent.
            Configuration.DefaultNameOrConnectionString = _configuration.GetConnectionString("Default");
            // Each application service in that assembly is served as a controller.
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(SaasApplicationModule).Assembly);
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(SaasWebHostModule).Assembly);
        }
    }
}
