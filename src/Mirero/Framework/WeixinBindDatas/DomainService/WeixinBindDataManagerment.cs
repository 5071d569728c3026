/*
 * Creates, updates, reads and deletes the link between a user and a WeChat account, stored per
 * tenant and user. Create and update return the binding filled with the bound user's UserName,
 * which is looked up through the user store under the binding's own tenant. The read by tenant and
 * user returns the mapped row without that name. Deletion takes the tenant from the current
 * session, not from a parameter.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Mirero.Framework.WeixinBindDatas.Dos;
using Mirero.Saas.Authorization.Users;
using Saas.Domain.Services;

namespace Mirero.Framework.WeixinBindDatas.DomainService
{
    public class WeixinBindDataManagerment : Abp.Domain.Services.DomainService, IWeixinBindDataManagerment
    {
        private readonly IRepository<WeixinBindData> _repository;
        private readonly UserStore _userStore;

        /// <summary>
        /// Starts as the null session, with no tenant, until the container injects the real one;
        /// UntieWeChatAsync reads TenantId from it.
        /// </summary>
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public WeixinBindDataManagerment(IRepository<WeixinBindData> repository, UserStore userStore)
        {
            _repository = repository;
            _userStore = userStore;
        }

        public virtual async Task<WeixinBindDataDo> CreateAsync(WeixinBindDataDo bindData)
        {
            var entity = ObjectMapper.Map<WeixinBindData>(bindData);
            // The insert assigns the entity's Id before the result is built from it.
            await _repository.InsertAndGetIdAsync(entity);
            return await ToDoAsync(entity);
        }

        public virtual async Task<WeixinBindDataDo> UpdateAsync(WeixinBindDataDo bindData)
        {
            // GetAsync throws when no binding has that Id. Only the three WeChat fields are
            // copied, so tenant and user stay as stored.
            var entity = await _repository.GetAsync(bindData.Id);
            entity.WxOpenId = bindData.WxOpenId;
            entity.WxNickName = bindData.WxNickName;
            entity.WxAvatar = bindData.WxAvatar;
            return await ToDoAsync(entity);
        }

        public virtual async Task<WeixinBindDataDo> GetUserBindDataAsync(int? tenantId, long userId)
        {
            // When several rows match, one of them is taken; when none match, the method returns
            // null.
            var entity = await _repository.FirstOrDefaultAsync(b => b.TenantId == tenantId && b.UserId == userId);
            return entity == null ? null : ObjectMapper.Map<WeixinBindDataDo>(entity);
        }

        public virtual async Task UntieWeChatAsync(long userId)
        {
            var tenantId = AbpSession.TenantId;
            // Removes every binding of that user in the session's tenant.
            await _repository.DeleteAsync(b => b.TenantId == tenantId && b.UserId == userId);
        }

        /// <summary>
        /// The binding with the bound user's name.
        /// </summary>
        private async Task<WeixinBindDataDo> ToDoAsync(WeixinBindData entity)
        {
            var bindData = ObjectMapper.Map<WeixinBindDataDo>(entity);
            // Switches the unit of work to the binding's tenant so that the user lookup sees that
            // tenant's users; leaving the using block restores the previous tenant.
            using (UnitOfWorkManager.Current.SetTenantId(entity.TenantId))
            {
                // A missing user leaves UserName null instead of failing.
                bindData.UserName = (await _userStore.FindByIdAsync(entity.UserId.ToString()))?.UserName;
            }
            return bindData;
        }
    }
}
