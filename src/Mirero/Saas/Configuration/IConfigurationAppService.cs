/*
 * Application-service contract with one call, which changes the UI theme from a
 * ChangeUiThemeInput.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Mirero.Saas.Configuration.Dto;

namespace Mirero.Saas.Configuration
{
    public interface IConfigurationAppService : IApplicationService
    {
        Task ChangeUiTheme(ChangeUiThemeInput input);
    }
}
