/*
 * ASP.NET Core setup: MVC with JSON and XML formatters, cookie authentication and ABP, followed by
 * the middleware pipeline.
 */
using Abp.AspNetCore;
using Abp.AspNetCore.Dependency;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace Mirero.Saas.Web
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddAbpNewtonsoftJson().AddXmlSerializerFormatters();
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options =>
                {
                    // Unauthenticated API calls get a 401 instead of a redirect to a login page.
                    options.Events.OnRedirectToLogin = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    };
                });
            // Starts ABP with SaasWebHostModule as the root module, using the Windsor container
            // set up in Program.
            services.AddAbpWithoutCreatingServiceProvider<SaasWebHostModule>();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseAbp();
            // Routing must come before authentication and authorization so that the chosen
            // endpoint's metadata is known to them.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapControllerRoute("default", "{controller}/{action}/{id?}");
            });
        }
    }
}
