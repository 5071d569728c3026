/*
 * Sign-in endpoint. A POST to api/TokenAuth/Authenticate passes the AuthenticateModel fields to
 * LogInManager. On success it issues the cookie configured in Startup and returns the user id.
 */
using System.Security.Claims;
using Abp.AspNetCore.Mvc.Controllers;
using Abp.Authorization;
using Abp.UI;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Mirero.Saas.Authorization;

namespace Mirero.Saas.Web
{
    [Route("api/[controller]/[action]")]
    public class TokenAuthController : AbpController
    {
        private readonly LogInManager _logInManager;

        public TokenAuthController(LogInManager logInManager)
        {
            _logInManager = logInManager;
        }

        /// <summary>
        /// Checks the credentials and signs the user in with a cookie.
        /// </summary>
        [HttpPost]
        public async Task<long> Authenticate([FromBody] AuthenticateModel model)
        {
            var loginResult = await _logInManager.LoginAsync(model.UserNameOrEmailAddress, model.Password, model.TenancyName);
            // Every non-success result throws, and its name, such as InvalidPassword, goes into
            // the error details.
            if (loginResult.Result != AbpLoginResultType.Success)
            {
                throw new UserFriendlyException("登录失败", loginResult.Result.ToString());
            }

            // The cookie holds the identity built by the login, so later requests carry its
            // claims.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(loginResult.Identity));
            return loginResult.User.Id;
        }
    }

    public class AuthenticateModel
    {
        /// <summary>
        /// Names the tenant in which the user name or email is checked.
        /// </summary>
        public string TenancyName { get; set; }

        public string UserNameOrEmailAddress { get; set; }

        public string Password { get; set; }
    }
}
