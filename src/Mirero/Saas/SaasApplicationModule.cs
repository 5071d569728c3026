/*
 * ABP module for the application layer. Before initialization it adds the authorization provider.
 * It then registers this assembly's classes by convention and adds every AutoMapper Profile found
 * in the assembly.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Mirero.Saas.Authorization;

namespace Mirero.Saas
{
    [DependsOn(
        typeof(SaasApplicationShareModule))]
    public class SaasApplicationModule : AbpModule
    {
        /// <summary>
        /// 初始化前的前提
        /// </summary>
        public override void PreInitialize()
        {
            // Added in PreInitialize so the provider is in place before ABP builds its permission
            // definitions.
            Configuration.Authorization.Providers.Add<SaasAuthorizationProvider>();
        }
         
        public override void Initialize()
        {
            var thisAssembly = typeof(SaasApplicationModule).GetAssembly();
            IocManager.RegisterAssemblyByConvention(thisAssembly);

            Configuration.Modules.AbpAutoMapper().Configurators.Add(
                // Scan the assembly for classes which inherit from AutoMapper.Profile
                cfg => cfg.AddMaps(thisAssembly)
            );
        }
    }
}
