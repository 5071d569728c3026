/*
 * Defines the permission tree: the root Pages, Administration under it, the configuration
 * parameters permission under that, and its select and update children. Each child's name is its
 * parent's name plus a dot-separated suffix, and the display texts are fixed strings, not
 * localized.
 */
using Abp.Authorization;
using Abp.Localization;

namespace Mirero.Saas.Authorization
{
    public class SaasAuthorizationProvider : AuthorizationProvider
    {
        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var pages = context.CreatePermission("Pages", new FixedLocalizableString("Pages"));
            var administration = pages.CreateChildPermission("Pages.Administration", new FixedLocalizableString("Administration"));
            var mgConfigure = administration.CreateChildPermission("Pages.Administration.MgConfigure", new FixedLocalizableString("配置参数"));
            mgConfigure.CreateChildPermission("Pages.Administration.MgConfigure.Select", new FixedLocalizableString("查询"));
            mgConfigure.CreateChildPermission("Pages.Administration.MgConfigure.Update", new FixedLocalizableString("修改"));
        }
    }
}
