/*
 * Records client activity for the signed-in user and serves a filtered, paged view of those
 * records across tenants. CreateActivityRecord stamps a new record with the session's tenant and
 * the user's display name, then inserts it. The public query builds one predicate from the
 * request, resolving tenant and user names to ids inside the right tenant context. It hands that
 * predicate to the protected overload, which counts and pages through the Dapper repository, and
 * then refills tenant and creator names on the returned page.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Abp.Linq.Expressions;
using Abp.UI;
using AutoMapper;
using Mirero.Saas.Authorization.Users;
using Mirero.Saas.MultiTenancy;
using Mirero.Saas.Utilitys;
using Saas.Application.Services;
using Saas.Application.Services.Dtos;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Mirero.Saas.ClientUserActivity
{
    /// <summary>
    /// 用户客户端操作记录Dto自动映射
    /// </summary>
    public class UserClientActivityRecordDtoAutoMapper : Profile
    {
        /// <summary>
        /// Gives ObjectMapper the entity-to-DTO map that MapToEntityDtos depends on.
        /// </summary>
        public UserClientActivityRecordDtoAutoMapper()
        {
            CreateMap<UserClientActivityRecord, UserClientActivityRecordDto>();
        }
    }

    /// <summary>
    /// Any authenticated caller may use the service, since no named permission is listed.
    /// </summary>
    [AbpAuthorize]
    /// <summary>
    /// 用户客户端操作记录服务
    /// </summary>
    public class UserClientActivityRecordAppService : AppServiceBase
    {
        protected readonly IRepository<UserClientActivityRecord, long> _repository;
        protected readonly IDapperRepository<UserClientActivityRecord, long> _dapperRepository;
        private readonly IMgTenantCache _tenantCache;
        protected readonly UserStore _userStore;
        /// <summary>
        /// The empty node and the false flag below tell the base class to skip its permission check
        /// for this service.
        /// </summary>
        protected override string PermissionNode => "";
        protected override bool MustCheckPermission => false;

        #region 构造函数
        public UserClientActivityRecordAppService(
            IRepository<UserClientActivityRecord, long> repository,
            IDapperRepository<UserClientActivityRecord, long> dapperRepository,
            IMgTenantCache tenantCache,
            UserStore userStore)
        {
            _repository = repository;
            _dapperRepository = dapperRepository;
            _tenantCache = tenantCache;
            _userStore = userStore;
        }
        #endregion

        #region 服务
        public virtual async Task CreateActivityRecord(ClientActivityDto inputDto)
        {
            // Needs a tenant session and a user the store can find: TenantId is read with .Value,
            // so a host session with no tenant throws before any insert.
            var userDo = await _userStore.FindByIdAsync(AbpSession.UserId.ToString());
            UserClientActivityRecord readRecord = new UserClientActivityRecord
            {
                TenantId = AbpSession.TenantId.Value,
                ClientId = inputDto.ClientId,
                IsInner = false,
                RecordNode = inputDto.RecordNode,
                ActivityType = inputDto.ActivityType,
                CreatorUserName = userDo.UserChName,
                Remark = inputDto.Remark
            };
            // The entity already carries its TenantId explicitly, and the insert runs with the
            // unit of work switched to tenant null, which is restored when the using block ends.
            using (UnitOfWorkManager.Current.SetTenantId(null)) await _repository.InsertAsync(readRecord);
        }

        /// <summary>
        /// 查询记录
        /// </summary>
        public virtual async Task<PagedResultDto<UserClientActivityRecordDto>> GetAllPagedAsync(QueryPagedRequestClientActivityDto input)
        {
            // Both bounds are exclusive, so a record created exactly at StartTime or EndTime is
            // left out.
            var predicate = (Expression<Func<UserClientActivityRecord, bool>>)(u => u.CreationTime > input.StartTime && u.CreationTime < input.EndTime);

            Abp.MultiTenancy.TenantCacheItem tenantItem = null;
            var userItem = default(User);
            if (!string.IsNullOrWhiteSpace(input.TenancyName))
            {
                // Names containing Chinese characters are looked up through MgGetOrNull and others
                // through GetOrNull; if no tenant matches, no tenant condition is added to the
                // predicate.
                tenantItem = StrUtility.HasChinese(input.TenancyName) ? _tenantCache.MgGetOrNull(input.TenancyName) : _tenantCache.GetOrNull(input.TenancyName);
                if (tenantItem != null)
                {
                    predicate = predicate.And(x => x.TenantId == tenantItem.Id);
                }
            }

            if (!string.IsNullOrWhiteSpace(input.UserName))
            {
                // A user filter needs a resolved tenant, because user names are only looked up
                // inside that tenant's context.
                if (tenantItem == null)
                {
                    throw new UserFriendlyException("指定查询用户名称,请选择租户!");
                }
                using (UnitOfWorkManager.Current.SetTenantId(tenantItem.Id))
                {
                    userItem = StrUtility.HasChinese(input.UserName) ? await _userStore.FindByUserChNameAsync(input.UserName) : await _userStore.FindByNameAsync(input.UserName);
                }
                if (userItem != null)
                {
                    predicate = predicate.And(x => x.CreatorUserId == userItem.Id);
                }
                else
                {
                    // An unknown user name makes the predicate always false, so the page comes
                    // back empty rather than unfiltered.
                    predicate = predicate.And(x => false);
                }
            }

            if (!string.IsNullOrWhiteSpace(input.ClientId))
            {
                // Text filters are substring matches joined with AND, and blank values are
                // skipped.
                predicate = predicate.And(u => u.ClientId.Contains(input.ClientId));
            }

            if (!string.IsNullOrWhiteSpace(input.RecordNode))
            {
                predicate = predicate.And(u => u.RecordNode.Contains(input.RecordNode));
            }

            if (!string.IsNullOrWhiteSpace(input.ActivityType))
            {
                predicate = predicate.And(u => u.ActivityType.Contains(input.ActivityType));
            }

            if (!string.IsNullOrWhiteSpace(input.Remark))
            {
                predicate = predicate.And(u => u.Remark.Contains(input.Remark));
            }

            var result = await GetAllPagedAsync(input, predicate);
            // Only the current page is enriched, so the number of lookups grows with page size,
            // not with the total count.
            result.Items = await ReplenishInfoAsync(result.Items);
            return result;
        }

        /// <summary>
        /// Fills TenantName, TenancyName and CreatorUserName on the given DTOs in place and returns
        /// the same list. Items are grouped by tenant and then by creator, so each distinct tenant
        /// and user is looked up once; for example, ten rows from two users in one tenant cost one
        /// tenant lookup and two user lookups.
        /// </summary>
        protected virtual async Task<IReadOnlyList<UserClientActivityRecordDto>> ReplenishInfoAsync(IReadOnlyList<UserClientActivityRecordDto> items)
        {
            var tenantGroups = items.GroupBy(x => x.TenantId);
            Abp.MultiTenancy.TenantCacheItem tenantItem = null;
            foreach (var tenantItems in tenantGroups)
            {
                tenantItem = await _tenantCache.GetOrNullAsync(tenantItems.Key);
                if (tenantItem == null)
                {
                    foreach (var item in tenantItems)
                    {
                        // Tenants missing from the cache get a fixed placeholder name and keep the
                        // creator name stored on the record.
                        item.TenantName = "失效租户";
                    }
                    continue;
                }
                using (UnitOfWorkManager.Current.SetTenantId(tenantItem.Id))
                {
                    var userGroups = tenantItems.GroupBy(x => x.CreatorUserId);
                    foreach (var userItems in userGroups)
                    {
                        var userDo = _userStore.FindById(userItems.Key.ToString());
                        foreach (var item in userItems)
                        {
                            // If the user can no longer be found, the name saved when the record
                            // was created stays.
                            item.CreatorUserName = userDo?.UserChName ?? item.CreatorUserName;
                            item.TenantName = tenantItem.Name;
                            item.TenancyName = tenantItem.TenancyName;
                        }
                    }
                }
            }
            return items;
        }


        protected virtual async Task<PagedResultDto<UserClientActivityRecordDto>> GetAllPagedAsync(global::Saas.Application.Services.Dto.PagedSortingResultRequestDto input, Expression<Func<UserClientActivityRecord, bool>> predicate = null)
        {
            // The count and the page query run under the session's tenant with the same predicate.
            using (UnitOfWorkManager.Current.SetTenantId(AbpSession.TenantId))
            {
                var count = await _dapperRepository.CountAsync(predicate);
                // The paging and sorting values pass straight to the Dapper repository, which does
                // the ordering and slicing.
                var entities = await _dapperRepository.GetAllPagedAsync(predicate, 
                    input.PageNumber, 
                    input.ItemsPerPage, 
                    input.SortingProperty, 
                    input.Ascending);
                return new PagedResultDto<UserClientActivityRecordDto>()
                {
                    Items = MapToEntityDtos(entities.ToList()),
                    TotalCount = count
                };
            }
        }

        protected virtual List<UserClientActivityRecordDto> MapToEntityDtos(List<UserClientActivityRecord> entities)
        {
            return ObjectMapper.Map<List<UserClientActivityRecordDto>>(entities);
        }
        #endregion
    }
}
