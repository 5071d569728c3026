/*
 * Lets the signed-in user save a chosen UI theme, stored under the App.UiTheme setting for that
 * user only.
 */
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Runtime.Session;
using Mirero.Saas.Configuration.Dto;

namespace Mirero.Saas.Configuration
{
    [AbpAuthorize]
    public class ConfigurationAppService : SaasAppServiceBase, IConfigurationAppService
    {
        public async Task ChangeUiTheme(ChangeUiThemeInput input)
        {
            await SettingManager.ChangeSettingForUserAsync(AbpSession.ToUserIdentifier(), "App.UiTheme", input.Theme);
        }
    }
}
