// Replacement for Abp.Zero's IdentityResult helpers (Abp.ZeroCore is not served here).
using Abp.Localization;
using Abp.UI;
using Microsoft.AspNetCore.Identity;

namespace Abp.IdentityFramework
{
    public static class IdentityResultExtensions
    {
        /// <summary>
        /// Throws a UserFriendlyException carrying the result's error descriptions when it did not succeed.
        /// </summary>
        public static void CheckErrors(this IdentityResult identityResult, ILocalizationManager localizationManager)
        {
            if (!identityResult.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", identityResult.Errors.Select(e => e.Description)));
            }
        }
    }
}
