/*
 * Handles WeChat QR-code login and account binding, plus permission and profile lookups for the
 * current user. Each QR code or OAuth code is recorded as a ticket: GetWxLoginQrCode and
 * GetMyQrCodeTicketAsync store a new unused ticket and return its id. WxCallBack verifies a WeChat
 * server push and finds the unused ticket for the scanned code. Depending on the ticket's SenceId,
 * it either creates or updates a bind record, or stores the scanner's openid in the ticket with
 * State "NoLogin". Clients poll CheckWeixinTicketUsed with the id, then call WxTicketGetUserList
 * with the ticket string to get the accounts bound to that openid.
 */
using Abp.Auditing;
using Abp.Authorization;
using Abp.UI;
using Abp.Web.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Mirero.Framework.WeixinBindDatas;
using Mirero.Framework.WeixinBindDatas.DomainService;
using Mirero.Framework.WeixinBindDatas.Dos;
using Mirero.Framework.WeixinBindDatas.Repositories;
using Mirero.Framework.WeixinTicketDatas;
using Mirero.Framework.WeixinTicketDatas.DomainService;
using Mirero.Framework.WeixinTicketDatas.Dos;
using Mirero.Framework.WeixinTicketDatas.Repositories;
using Saas.Weixin.OAuth;
using Mirero.Saas.Application.Share;
using Mirero.Saas.Authorization.Roles;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.Sessions.Dto;
using Mirero.Saas.Weixin.Share;
using Saas.Dapper.Repositories;
using Saas.Domain.Services;
using Senparc.Weixin.MP.AdvancedAPIs.OAuth;
using Abp.Domain.Uow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Mirero.Saas.Roles.Dto;
using Mirero.Utilitys;

namespace Mirero.Saas.Sessions
{
    /// <summary>
    /// Auditing is turned off for every method of the service.
    /// </summary>
    [DisableAuditing]
    public class ProfileAppService : SaasAppServiceBase
    {
        protected readonly IWXAuthService _iWXAuthService;
        protected readonly RoleManager _roleManager;
        protected readonly UserManager _userManager;
        protected readonly IWeixinTicketDataManagerment _weixinTicketDataManagerment;
        protected readonly IWeixinBindDataManagerment _weixinBindDataManagerment;
        protected readonly IWeixinTicketDataDapperRepository _weixinTicketDataDapperRepository;
        protected readonly IWeixinBindDataDapperRepository _weixinBindDataDapperRepository;

        /// <summary>
        /// Both of these are settable properties filled from outside, not constructor arguments;
        /// WxCallBack reads both, so it cannot run until they are set.
        /// </summary>
        public IHttpContextAccessor _httpContext { get; set; }
        public IConfiguration _configuration { get; set; }
        public ProfileAppService(RoleManager roleManager, UserManager userManager, IWXAuthService iWXAuthService,
            IWeixinTicketDataManagerment weixinTicketDataManagerment, IWeixinBindDataManagerment weixinBindDataManagerment,
            IWeixinTicketDataDapperRepository weixinTicketDataDapperRepository, IWeixinBindDataDapperRepository weixinBindDataDapperRepository)
        {
            _roleManager = roleManager;
            _userManager = userManager;
            _iWXAuthService = iWXAuthService;
            _weixinTicketDataManagerment = weixinTicketDataManagerment;
            _weixinBindDataManagerment = weixinBindDataManagerment;
            _weixinTicketDataDapperRepository = weixinTicketDataDapperRepository;
            _weixinBindDataDapperRepository = weixinBindDataDapperRepository;
        }

        #region  微信相关

        [HttpPost]
        [DontWrapResult]
        public async Task WxCallBack()
        {
            var query = _httpContext.HttpContext.Request.Query;
            // Builds the WeChat check string by sorting token, timestamp and nonce ordinally and
            // joining them; for example token "abc", timestamp "123", nonce "xyz" sort to "123",
            // "abc", "xyz" and give "123abcxyz".
            var signature = string.Concat(new[] { _configuration["Weixin:Token"], query["timestamp"].ToString(), query["nonce"].ToString() }.OrderBy(s => s, StringComparer.Ordinal));
            // Convert.ToHexString returns uppercase hex, so the SHA1 hash is lowercased before it
            // is compared with the signature query value.
            if (Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(signature))).ToLowerInvariant() != query["signature"].ToString())
            {
                throw new UserFriendlyException("微信签名错误");
            }
            var requestBody = await new StreamReader(_httpContext.HttpContext.Request.Body, Encoding.UTF8).ReadToEndAsync();
                    Logger.Debug("微信回调事件消息:" + requestBody);
                    // "success" is written before the event is processed, and WeiXinBodyEventAsync
                    // logs its own failures instead of throwing, so WeChat gets the
                    // acknowledgement even when handling fails.
                    await _httpContext.HttpContext.Response.WriteAsync("success");
                    await WeiXinBodyEventAsync(requestBody);
        }

        /// <summary>
        /// Every exception, including ones from missing XML nodes, a failed int.Parse or the
        /// service calls, is caught and logged together with the raw body; nothing reaches the
        /// caller.
        /// </summary>
        protected virtual async Task WeiXinBodyEventAsync(string requestBody)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities that the body refers to are not
                // fetched while it loads.
                doc.XmlResolver = null;
                doc.LoadXml(requestBody);
                //获取根节点
                XmlNodeList weixinLoginXml = doc.GetElementsByTagName("xml");
                // If there is no <xml> element, xn is null and the next line throws; the outer
                // catch logs it.
                XmlNode xn = weixinLoginXml[0];
                var textMessage = new TextMessage
                {
                    MsgType = xn.SelectSingleNode("//MsgType").InnerText
                };
                // Only messages of type "event" are handled; any other MsgType is silently
                // ignored.
                if (textMessage.MsgType == "event")
                {

                    //消息类型
                    textMessage.Event = xn.SelectSingleNode("//Event").InnerText;
                    // The "//" paths search the whole document, not only below xn. An event with
                    // no Ticket node throws here, so events without a ticket go to the catch
                    // block.
                    textMessage.Ticket = xn.SelectSingleNode("//Ticket").InnerText;
                                // Only tickets not yet marked used can match. The lookup runs in
                                // its own unit of work, and if several rows share the ticket
                                // string, the first one is taken.
                                var weixinTicket = await UnitOfWorkManager.WithUnitOfWorkAsync(async () => (
                                     await _weixinTicketDataDapperRepository.GetAllAsync(u => u.Ticket == textMessage.Ticket && u.IsUsed == false)).FirstOrDefault());
                    switch (textMessage.Event)
                    {
                        //已关注扫描二维码事件 
                        case "subscribe":
                        // "subscribe" (a scan by someone not yet following) and "SCAN" (a scan by
                        // a follower) go through the same path.
                        case "SCAN":
                            textMessage.FromUserName = xn.SelectSingleNode("//FromUserName").InnerText;
                            textMessage.ToUserName = xn.SelectSingleNode("//ToUserName").InnerText;
                            textMessage.CreateTime = int.Parse(xn.SelectSingleNode("//CreateTime").InnerText);
                            textMessage.EventKey = xn.SelectSingleNode("//EventKey").InnerText;
                            // When no unused ticket matches, the user gets the message "二维码已失效！"
                            // (QR code has expired) and nothing else is changed.
                            if (weixinTicket == null)
                            {
                                textMessage.Content = "二维码已失效！";
                                await _iWXAuthService.WxCallBack(textMessage);
                                return;
                            }
                            // Scene types other than Bind and WxCodeLogin leave Content unset, but
                            // the reply below is still sent.
                            switch (weixinTicket.SenceId)
                            {
                                case SceneType.Bind:
                                    var weixinBind = await WeixinBind(textMessage, weixinTicket);
                                    textMessage.Content = "用户[" + weixinBind.UserName + "]绑定成功";
                                    break;
                                case SceneType.WxCodeLogin:
                                    await WeixinLogin(textMessage, weixinTicket);
                                    textMessage.Content = "微信登录成功";
                                    break;
                            }
                            await _iWXAuthService.WxCallBack(textMessage);
                            break;
                        // Other event types are ignored.
                        default:

                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("微信事件处理失败!\n\r" + requestBody, e);
            }
        }


        /// <summary>
        /// 微信扫码绑定业务
        /// </summary>
        /// <param name="textMessage"></param>
        /// <param name="ticketData"></param>
        /// <returns></returns>
        private async Task<WeixinBindDataDo> WeixinBind(TextMessage textMessage, WeixinTicketData ticketData)
        {
            // For Bind tickets, TicketValue holds the JSON that GetMyQrCodeTicketAsync wrote, with
            // the TenantId and UserId of the account to bind.
            var jsonBindData = JsonHelper.DeserializeJsonToObject<WeixinBindData>(ticketData.TicketValue);
            var binds = await UnitOfWorkManager.WithUnitOfWorkAsync(async () => await _weixinBindDataDapperRepository.GetAllAsync(u => u.TenantId == jsonBindData.TenantId && u.UserId == jsonBindData.UserId));
            var weixinBind = new WeixinBindDataDo();
            // With no existing bind for this tenant and user, a new record is created, holding the
            // scanner's openid and the nickname and avatar fetched from WeChat.
            if (binds.Count() <= 0)
            {
                var wechatInfo =  await _iWXAuthService.GetWechatInfo(textMessage.FromUserName);
                jsonBindData.WxOpenId = textMessage.FromUserName;
                jsonBindData.WxNickName = wechatInfo.Nickname;
                jsonBindData.WxAvatar = wechatInfo.Headimgurl;
                weixinBind = await _weixinBindDataManagerment.CreateAsync(ObjectMapper.Map<WeixinBindDataDo>(jsonBindData));
            }
            else
            {
                // When bind records exist, only the first one is overwritten with the scanner's
                // WeChat identity.
                var bindData = binds.FirstOrDefault();
                if (bindData != null)
                {
                    var wechatInfo =  await _iWXAuthService.GetWechatInfo(textMessage.FromUserName);
                    bindData.WxOpenId = textMessage.FromUserName;
                    bindData.WxNickName = wechatInfo.Nickname;
                    bindData.WxAvatar = wechatInfo.Headimgurl;
                    weixinBind = await _weixinBindDataManagerment.UpdateAsync(ObjectMapper.Map<WeixinBindDataDo>(bindData));
                }
            }
            // The ticket is passed to IsUsedAsync after either branch, so a bind ticket is settled
            // within this one scan.
            await _weixinTicketDataManagerment.IsUsedAsync(ObjectMapper.Map<WeixinTicketDataDo>(ticketData));
            return weixinBind;
        }


        /// <summary>
        /// 微信登陆业务
        /// </summary>
        /// <param name="textMessage"></param>
        /// <param name="ticketData"></param>
        private async Task WeixinLogin(TextMessage textMessage, WeixinTicketData ticketData)
        {
            // Sets State to "NoLogin" and puts the scanner's openid in TicketValue;
            // WxTicketGetUserList later finds the ticket by these and reads the openid back.
            ticketData.State = "NoLogin";
            ticketData.TicketValue = textMessage.FromUserName;
            await _weixinTicketDataManagerment.IsUsedAsync(ObjectMapper.Map<WeixinTicketDataDo>(ticketData));
        }


        /// <summary>
        /// 校验微信TicKet 是否失效
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<bool> CheckWeixinTicketUsed(int id)
        {
            // Ids of zero or below are rejected before any lookup.
            if (id <= 0)
            {
                throw new UserFriendlyException("微信ticket不存在id:" + id);
            }
            try
            {
                // Any exception, from the lookup itself or from reading IsUsed on what it returns,
                // is reported as a missing ticket id.
                return (await _weixinTicketDataDapperRepository.GetAsync(id)).IsUsed;
            }
            catch (Exception e)
            {
                throw new UserFriendlyException("微信ticket不存在id:" + id, e);
            }

        }

        /// <summary>
        /// 获取微信登陆二维码 ticket
        /// </summary>
        /// <returns></returns>
        public async Task<dynamic> GetWxLoginQrCode()
        {
            // 30 * 60 = 1800 seconds, which matches the 30-minute ExpirationTime stored below.
            var qrTicket = await _iWXAuthService.CreateQrCode(
                30 * 60,
                "Login", true);
            // TicketValue stays unset here; WeixinLogin fills it with the scanner's openid when
            // the code is scanned.
            var weixinTicket = new WeixinTicketDataDo
            {
                Ticket = qrTicket.ticket,
                CreationTime = DateTime.Now,
                IsUsed = false,
                SenceId = SceneType.WxCodeLogin,
                ExpirationTime = DateTime.Now.AddMinutes(30)
            };
            await _weixinTicketDataManagerment.CreateAsync(weixinTicket);
            // The id is read after CreateAsync and returned as a string next to the QR ticket, for
            // the client to poll CheckWeixinTicketUsed with.
            return new { qrTicket = qrTicket.ticket, id = weixinTicket.Id.ToString() };
        }

        /// <summary>
        /// 根据微信内部授权code 获取ticket
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<dynamic> GetWeChatCodeToTicket(string Code)
        {
            try
            {
                // Exchanges the OAuth code for an openid. The ticket is stored already in the
                // "NoLogin" state with that openid, so WxTicketGetUserList can be called with the
                // code directly, without a scan callback.
                var weChatOAuth = await _iWXAuthService.Authorize(Code);
                var weixinTicket = new WeixinTicketDataDo
                {
                    Ticket = Code,
                    TicketValue = weChatOAuth.openid,
                    CreationTime = DateTime.Now,
                    IsUsed = false,
                    SenceId = SceneType.WxCodeLogin,
                    State = "NoLogin",
                    ExpirationTime = DateTime.Now.AddMinutes(30)
                };
                await _weixinTicketDataManagerment.CreateAsync(weixinTicket);
                return new { qrTicket = Code, id = weixinTicket.Id.ToString() };
            }
            catch (Exception)
            {
                // Any failure, including one while storing the ticket, is reported as expired
                // authorization.
                throw new UserFriendlyException("微信授权已过期！请重新授权");
            }

        }

        /// <summary>
        /// 微信登录时根据openId查询绑定的账户信息
        /// </summary>
        /// <param name="Ticket"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<List<WeixinBindData>> WxTicketGetUserList(string Ticket)
        {
            var wxOpenId = "";
            if (!string.IsNullOrWhiteSpace(Ticket))
            {
                // Only tickets in the "NoLogin" state match, which are the ones WeixinLogin or
                // GetWeChatCodeToTicket have prepared.
                var weixinTicket =
                    (await _weixinTicketDataDapperRepository.GetAllAsync(u => u.Ticket == Ticket && u.State == "NoLogin")).FirstOrDefault();
                if (weixinTicket == null)
                {
                    throw new UserFriendlyException("二维码已失效！请重新生成");
                }

                wxOpenId = weixinTicket.TicketValue;
            }

            // The filter matches on openid alone, so bind rows from every tenant with that openid
            // are returned.
            return (await _weixinBindDataDapperRepository.GetAllAsync(u => u.WxOpenId == wxOpenId)).ToList();
        }

        [DisableAuditing]
        public async Task<WeiXinJsApiUrlSignatureDto> GetWeiXinJsApiSignatureAsync(WeiXinJsApiUrlDto input)
        {
            // The signature values are copied from the WeChat service result, and the requested
            // URL is echoed back.
            var resultValue = await _iWXAuthService.GetJsApiSignatureAsync(input.StrUrl);
            var result = new WeiXinJsApiUrlSignatureDto()
            {
                AppId = resultValue.AppId,
                Timestamp = resultValue.Timestamp,
                NonceStr = resultValue.NonceStr,
                Signature = resultValue.Signature,
                StrUrl = input.StrUrl
            };
            return result;
        }

        #endregion

        #region  获取用户配置信息

        /// <summary>
        /// Returns null when no user is logged in.
        /// </summary>
        public async Task<GetRoleForEditOutput> GetPermissionsTreeForEdit()
        {
            var user = await GetCurrentUserAsync();
            if (user == null)
            {
                return null;
            }
            var roleNames = await _userManager.GetRolesAsync(user);
            var grantedPermissions = new List<Permission>();
            // The user named "admin" gets every defined permission, whatever roles it has.
            if (user.UserName == "admin")
            {
                var permissions = PermissionManager.GetAllPermissions();
                grantedPermissions.AddRange(permissions);
            }
            else
            {
                foreach (var roleName in roleNames)
                {
                    var permissionsRole = await _roleManager.GetGrantedPermissionsAsync(roleName);
                    grantedPermissions.AddRange(permissionsRole);
                }
                // Merges the grants of all roles and keeps the first entry for each Name; for
                // example, roles granting X, Y and Y, Z give X, Y, Z.
                grantedPermissions = grantedPermissions.GroupBy(u => u.Name).Select(y => y.First()).ToList();
            }
            // Permissions is sorted by DisplayName, while GrantedPermissionNames keeps the order
            // in which the permissions were collected.
            return new GetRoleForEditOutput
            {
                Permissions = ObjectMapper.Map<List<FlatPermissionDto>>(grantedPermissions).OrderBy(p => p.DisplayName).ToList(),
                GrantedPermissionNames = grantedPermissions.Select(p => p.Name).ToList()
            };
        }

        /// <summary>
        /// Reports every defined permission as granted; the method never awaits, so it finishes
        /// synchronously.
        /// </summary>
        public async Task<GetRoleForEditOutput> GetAllPermissionsTreeAsync()
        {
            var grantedPermissions = PermissionManager.GetAllPermissions();

            return new GetRoleForEditOutput
            {
                Permissions = ObjectMapper.Map<List<FlatPermissionDto>>(grantedPermissions).OrderBy(p => p.DisplayName).ToList(),
                GrantedPermissionNames = grantedPermissions.Select(p => p.Name).ToList()
            };
        }
        /// <summary>
        /// 获取当前登陆用户配置信息
        /// </summary>
        /// <returns></returns>
        public async Task<CurrentUserProfileDto> GetCurrentUserProfileForEdit(long id)
        {
            MultiTenancy.Tenant tenancy = null;
            var user = await GetCurrentUserAsync();
            if (user == null)
            {
                return null;
            }
           
            // The tenant is loaded only for tenant users; for host users, tenancy stays null and a
            // null tenant id goes to the bind lookup.
            if (user.TenantId.HasValue)
            {
                tenancy = await GetCurrentTenantAsync();
            }
            var userProfileEditDto = ObjectMapper.Map<CurrentUserProfileDto>(user);
            if (tenancy != null)
            {
                userProfileEditDto.TenancyName = tenancy.Name;
            }
            // Convert.ToInt32 throws OverflowException for user ids above int.MaxValue.
            var bindInfo = await _weixinBindDataManagerment.GetUserBindDataAsync(tenancy?.Id, Convert.ToInt32(user.Id));
            if (bindInfo != null)
            {
                userProfileEditDto.IsBindWechat = true;
                userProfileEditDto.wechatName = bindInfo.WxNickName;
            }
            // GetPermissionsTreeForEdit looks up the current user again to build the role data.
            userProfileEditDto.role = await GetPermissionsTreeForEdit();
            return userProfileEditDto;
        }



        /// <summary>
        /// 生成登录用户微信关联二维码
        /// </summary>
        /// <returns></returns>
        public async Task<dynamic> GetMyQrCodeTicketAsync()
        {
            // Binding needs a logged-in user, because that user's ids go into the ticket.
            if (AbpSession.UserId == null || AbpSession.UserId == 0)
            {
                throw new UserFriendlyException("用户未登录");
            }

            // This JSON is read back by WeixinBind as a WeixinBindData when the code is scanned,
            // to find the account to bind.
            var sceneStr = JsonHelper.SerializeObject(new { TenantId = AbpSession.TenantId, UserId = AbpSession.UserId });
            var qrTicket = await _iWXAuthService.CreateQrCode(
                30*60,
                "", true);
            // The ticket is marked SceneType.Bind, so the scan callback sends it to WeixinBind
            // rather than WeixinLogin.
            var weixinTicket = new WeixinTicketDataDo
            {
                Ticket = qrTicket.ticket,
                TicketValue = sceneStr,
                CreationTime = DateTime.Now,
                IsUsed = false,
                SenceId = SceneType.Bind,
                ExpirationTime = DateTime.Now.AddMinutes(30)
            };
            await _weixinTicketDataManagerment.CreateAsync(weixinTicket);
            return new { qrTicket = qrTicket.ticket, id = weixinTicket.Id.ToString() };
        }

        /// <summary>
        /// 解绑当前登录用户微信
        /// </summary>
        /// <returns></returns>
        public async Task UntieMyWeChatAsync()
        {
            // The login check is inside the try, so its "user not logged in" message also comes
            // out wrapped as "解绑失败！" (unbind failed) followed by that message.
            try
            {
                if (AbpSession.UserId == null || AbpSession.UserId == 0)
                {
                    throw new UserFriendlyException("用户未登录");
                }

                // Only the user id is passed; the tenant is not part of this call.
                await _weixinBindDataManagerment.UntieWeChatAsync(Convert.ToInt32(AbpSession.UserId));
            }
            catch (Exception e)
            {
                throw new UserFriendlyException("解绑失败！" + e.Message);
            }
        }
        #endregion
    }
}
