/*
 * Runs the real web host once for every test class in the Saas collection. Tests reach it in two
 * ways: through HTTP clients against its listening address, or through direct service calls via
 * ABP's container under a chosen session and unit of work. Test data is created straight through
 * repositories with GUID-based names, so runs do not collide in the shared PostgreSQL database.
 * The host's log output is kept in memory, so tests can read outcomes that only appear in logs.
 */
using System.Collections.Concurrent;
using System.Text;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;
using Mirero.Saas.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Saas.Tests
{
    public class SaasFixture : IAsyncLifetime
    {
        /// <summary>
        /// Every user made by CreateUserAsync gets this password, and LoginAsync uses it unless
        /// told otherwise.
        /// </summary>
        public const string Password = "123qwe";

        public const string Url = "http://127.0.0.1:21031";

        /// <summary>
        /// Built and started in InitializeAsync, which xUnit runs before any test of the
        /// collection.
        /// </summary>
        private IHost _host;

        public LogCapture Log { get; } = new LogCapture();

        public async Task InitializeAsync()
        {
            // The arguments set the listening address, the tenant-file endpoint and the database,
            // and the log capture is added next to the host's own providers.
            _host = Program.CreateHostBuilder(new[]
            {
                "--urls=" + Url,
                "--TenantFile:Endpoint=http://127.0.0.1:21032",
                "--ConnectionStrings:Default=Host=127.0.0.1;Port=5432;Database=saas_test;Username=postgres;Password=postgres"
            }).ConfigureLogging(logging => logging.AddProvider(Log)).Build();
            await _host.StartAsync();
        }

        /// <summary>
        /// Stops the host once the collection's tests are done.
        /// </summary>
        public Task DisposeAsync() => _host.StopAsync();

        /// <summary>
        /// Resolves from ABP's static IocManager.Instance rather than from a request scope.
        /// </summary>
        public T Resolve<T>() => IocManager.Instance.Resolve<T>();

        public HttpClient NewClient() => new HttpClient { BaseAddress = new Uri(Url) };

        public async Task<JObject> SendAsync(HttpClient client, HttpMethod method, string url, object body = null)
        {
            var content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The body is parsed as JSON whatever the status code, so a reply that is not JSON
            // throws here.
            return JObject.Parse(await (await client.SendAsync(new HttpRequestMessage(method, url) { Content = content })).Content.ReadAsStringAsync());
        }

        public async Task<HttpClient> LoginAsync(string tenancyName, string userName, string password = Password)
        {
            var client = NewClient();
            var result = await SendAsync(client, HttpMethod.Post, "/api/TokenAuth/Authenticate",
                new { tenancyName, userNameOrEmailAddress = userName, password });
            // Fails the test at once when the login is refused.
            Assert.True(result.Value<bool>("success"));
            return client;
        }

        public async Task WithUnitOfWorkAsync(int? tenantId, Func<Task> action)
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            using (var uow = unitOfWorkManager.Begin())
            {
                // The tenant filter is set inside the unit of work, and a null tenant id means
                // host data.
                using (unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    await action();
                }
                // Reached only if action returns normally; if action throws, this is skipped and
                // the changes are discarded when the unit of work is disposed.
                await uow.CompleteAsync();
            }
        }

        public async Task AsUserAsync(User user, Func<Task> action)
        {
            // The session override wraps the unit of work, so everything resolved inside sees this
            // tenant and user. A new User means no tenant and id 0.
            using (Resolve<IAbpSession>().Use(user.TenantId, user.Id))
            {
                using (var uow = Resolve<IUnitOfWorkManager>().Begin())
                {
                    await action();
                    await uow.CompleteAsync();
                }
            }
        }

        public async Task<T> CallAsync<TService, T>(User user, Func<TService, Task<T>> call)
        {
            var result = default(T);
            // The result is caught by the closure, because AsUserAsync takes an action that
            // returns nothing.
            await AsUserAsync(user, async () => result = await call(Resolve<TService>()));
            return result;
        }

        public Task RunAsync<TService>(User user, Func<TService, Task> call) => AsUserAsync(user, () => call(Resolve<TService>()));

        public async Task<Tenant> CreateTenantAsync(string tenancyName = null, string name = null)
        {
            // A "t" followed by ten hex characters gives a unique tenancy name, which also serves
            // as Name when none is given.
            tenancyName ??= "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var tenant = new Tenant { TenancyName = tenancyName, Name = name ?? tenancyName, IsActive = true, CreationTime = DateTime.Now };
            await WithUnitOfWorkAsync(null, () => Resolve<IRepository<Tenant>>().InsertAndGetIdAsync(tenant));
            return tenant;
        }

        public async Task<User> CreateUserAsync(int? tenantId, string userChName = null, params string[][] rolesPermissions)
        {
            var user = new User { TenantId = tenantId, UserName = "u" + Guid.NewGuid().ToString("N").Substring(0, 10), UserChName = userChName, IsActive = true, CreationTime = DateTime.Now };
            // The password is hashed here, which lets these users log in over HTTP with Password.
            user.Password = Resolve<IPasswordHasher<User>>().HashPassword(user, Password);
            await WithUnitOfWorkAsync(tenantId, async () =>
            {
                await Resolve<IRepository<User, long>>().InsertAndGetIdAsync(user);
                // Each inner array becomes one new role holding exactly those permissions, and
                // passing no arrays leaves the user with no roles.
                foreach (var permissions in rolesPermissions)
                {
                    var role = new Role { TenantId = tenantId, Name = "r" + Guid.NewGuid().ToString("N").Substring(0, 10) };
                    await Resolve<IRepository<Role>>().InsertAndGetIdAsync(role);
                    await Resolve<IRepository<UserRole, long>>().InsertAsync(new UserRole { TenantId = tenantId, UserId = user.Id, RoleId = role.Id });
                    foreach (var permission in permissions)
                    {
                        await Resolve<IRepository<RolePermission, long>>().InsertAsync(new RolePermission { TenantId = tenantId, RoleId = role.Id, Name = permission });
                    }
                }
            });
            return user;
        }
    }

    public class LogCapture : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because the host's request threads may log while a test reads Lines.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// One shared instance serves every category, so all messages go into a single queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level is enabled, so nothing is filtered out before capture.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Stores only the formatted message, without the level, category or exception.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Lines.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Ties the Saas collection name to SaasFixture, so xUnit creates one fixture for all classes
    /// carrying that attribute and runs their tests one after another.
    /// </summary>
    [CollectionDefinition("Saas")]
    public class SaasCollection : ICollectionFixture<SaasFixture>
    {
    }
}
