/*
 * Entry point that builds the web host with Startup and runs it.
 */
using Abp.AspNetCore.Dependency;
using Abp.Dependency;

namespace Mirero.Saas.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // UseCastleWindsor makes the host use ABP's Windsor container, so ABP and ASP.NET Core
            // share one set of registrations.
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                .UseCastleWindsor(IocManager.Instance.IocContainer);
        }
    }
}
