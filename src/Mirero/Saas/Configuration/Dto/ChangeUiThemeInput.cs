/*
 * Argument of IConfigurationAppService.ChangeUiTheme: the name of the theme to apply.
 */
namespace Mirero.Saas.Configuration.Dto
{
    public class ChangeUiThemeInput
    {
        public string Theme { get; set; }
    }
}
