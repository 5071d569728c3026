/*
 * Declares the application's one custom setting.
 */
using Abp.Configuration;

namespace Mirero.Saas.Configuration
{
    public class AppSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // App.UiTheme defaults to "red". A user value overrides a tenant value, which
            // overrides the application one, and clients can read the setting.
            return new[]
            {
                new SettingDefinition("App.UiTheme", "red", scopes: SettingScopes.Application | SettingScopes.Tenant | SettingScopes.User, clientVisibilityProvider: new VisibleSettingClientVisibilityProvider())
            };
        }
    }
}
