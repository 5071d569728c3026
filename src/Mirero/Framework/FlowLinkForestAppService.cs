/*
 * Serves bill relation lookups and a paged list of link records. Paging goes to the Dapper
 * repository; every relation list and tree call is handed straight to IBillRelationForest. The
 * tree methods take two steps: first fetch the raw relation structure for a bill, then pass it
 * back to IBillRelationForest to expand it into full node trees. The class-level [AbpAuthorize]
 * still requires a signed-in caller even though the per-entity permission check is switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using System.Linq.Expressions;
using Abp.Domain.Repositories;
using Saas.Application.Services;
using Saas.Application.Services.Dto;
using Saas.BillsForest;
using Saas.BillsForest.Share;
using Mirero.Framework.BillsForest.Dto;
using Mirero.Framework.BillsForest.Repositories;
using Mirero.Saas.BillsForest.Share;

namespace Mirero.Framework
{
    /// <summary>
    /// 单据联查表 应用层服务的接口方法
    ///</summary>
    [AbpAuthorize()]
    public class FlowLinkForestAppService : AppServiceBase, IFlowLinkForestAppService
    {
        /// <summary>
        /// Used only by the paging methods, for both the row count and the page query.
        /// </summary>
        protected readonly IFlowLinkForestDapperRepository _dapperRepository;

        /// <summary>
        /// Every bill relation and tree method below calls through this service.
        /// </summary>
        protected readonly IBillRelationForest _billRelationForest;

        public FlowLinkForestAppService(IFlowLinkForestDapperRepository dapperRepository, IBillRelationForest billRelationForest)
        {
            _dapperRepository = dapperRepository;
            _billRelationForest = billRelationForest;
        }

        #region 自定义配置权限 

        /// <summary>
        /// 默认为 ModulePathConsts.PermissionOfEntity，用来自动生成权限字符串
        /// 如果已经明确定义 MustCheckPermission 为 False，此结点设置无用
        /// 也可给 MustCheckPermission 赋值为 True ，并实现相应的权限
        /// </summary>
        protected override string PermissionNode => "";

        /// <summary>
        /// 是否必须做权限检查
        ///
        /// 缺省为 True，如果要修改成 False，注意要做安全处理
        /// </summary>
        protected override bool MustCheckPermission => false;
        #endregion

        #region  ApplicationService 标准方法

        /// <summary>
        /// 获取分页列表信息
        ///</summary>
        ///<param name="input"></param>
        ///<returns></returns>
        public virtual async Task<PagedResultDto<FlowLinkForestDto>> GetAllPagedAsync(FlowLinkForestPagedSortingResultRequestDto input)
        {
            // Passes a null predicate, so the count and the page cover all rows. Of the request
            // DTO, only the base paging and sorting fields are read.
            return await GetAllPagedAsync(input, null);
        }

        /// <summary>
        /// 获取分页列表信息的基础实现
        /// </summary>
        /// <param name="input"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        protected virtual async Task<PagedResultDto<FlowLinkForestDto>> GetAllPagedAsync(PagedSortingResultRequestDto input, Expression<Func<FlowLinkForestEntity, bool>> predicate = null)
        {
            // Counts with the same predicate as the page query, so TotalCount matches the filtered
            // set and not just the current page.
            var count = await _dapperRepository.CountAsync(predicate);

            // Page number, page size, sort property and direction go to the repository unchanged;
            // this method does no validation or clamping.
            var entities = await _dapperRepository.GetAllPagedAsync(predicate, input.PageNumber, input.ItemsPerPage, input.SortingProperty, input.Ascending);
            return
                new PagedResultDto<FlowLinkForestDto>()
                {
                    Items = MapToEntityDtos(entities.ToList()),
                    TotalCount = count
                };
        }

        /// <summary>
        /// 将实体列表转为实体DTO列表
        ///
        /// 实际应用时，派生类可以重写此方法，提高性能
        /// </summary>
        /// <param name="entities">实体对象列表</param>
        /// <returns></returns>
        protected virtual List<FlowLinkForestDto> MapToEntityDtos(List<FlowLinkForestEntity> entities)
        {
            // Maps the whole list in one call. A derived class can override this to avoid going
            // through ObjectMapper.
            return ObjectMapper.Map<List<FlowLinkForestDto>>(entities); // 实际使用时建议不引入AutoMapper的ObjectMapper
        }

        #endregion

        #region 单据关系列表


        /// <summary>
        /// Returns the bills directly downstream of the given one; each call needs both the bill id
        /// and its bill name.
        /// </summary>
        public virtual async Task<List<LinkNode>> GetBillLinkNextAsync(string billId, string billName)
        {
            return await _billRelationForest.GetBillLinkNextAsync(billId, billName);
        }

        public virtual async Task<List<LinkNode>> GetBillLinkPrevAsync(string billId, string billName)
        {
            return await _billRelationForest.GetBillLinkPrevAsync(billId, billName);
        }

        public virtual async Task<List<FlowLinkTarget>> GetBillAboutTargetAsync(string billId, string billName)
        {
            return await _billRelationForest.GetBillAboutTargetAsync(billId, billName);
        }
        #endregion

        #region 单据关系树
        /// <summary>
        /// 取下游关系数
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="billName"></param>
        /// <returns></returns>
        public virtual async Task<List<BillFullLinkNodeTree>> GetBillForestAsync(string billId, string billName)
        {
            // First step fetches the raw downstream structure. The second step expands it into a
            // list of full trees, one per root.
            var input = await _billRelationForest.GetBillForestAsync(billId, billName);
            return await _billRelationForest.GetFullBillOfLinkForestAsync(input);
        }     

        /// <summary>
        /// Uses the single-tree expansion, so the result is one tree rooted at the given bill, not
        /// a list.
        /// </summary>
        public virtual async Task<BillFullLinkNodeTree> GetBillChildTreeAsync(string billId, string billName)
        {
            var input = await _billRelationForest.GetBillChildTreeAsync(billId, billName);
            return await _billRelationForest.GetFullBillOfLinkNodeTreeAsync(input);
        }

        /// <summary>
        /// Shaped like GetBillForestAsync but built from upstream relations, so it can yield
        /// several trees, one per ancestor root.
        /// </summary>
        public virtual async Task<List<BillFullLinkNodeTree>> GetBillParentTreeAsync(string billId, string billName)
        {
            var input = await _billRelationForest.GetBillParentTreeAsync(billId, billName);
            return await _billRelationForest.GetFullBillOfLinkForestAsync(input);
        }
        #endregion
    }
}
