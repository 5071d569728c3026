/*
 * Finds the bill links downstream or upstream of one bill, checking several bill names on the
 * other side at once. Each bill name is resolved through BillInformation to its bill type. The
 * link repository is then queried once per name on the other side, and all rows are concatenated
 * in input order. An unknown name on either side aborts the whole request with a user-facing
 * message, so no partial list is returned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.UI;
using Mirero.Framework.BillPushed.Dto;
using Saas.Application.Services;
using Saas.BillPushed.Domain;
using Mirero.Saas.BillPushed.Domain;
using Saas.BillPushed.Service.Repositories;
using Saas.InnerData;
using Saas.InnerData.BillInformation;
using Microsoft.AspNetCore.Mvc;

namespace Mirero.Framework.BillPushed
{
    [AbpAuthorize]
    /// <summary>
    /// 可搜集上/下游
    /// </summary>
    [AbpAuthorize("Pages")]
    public class MgUpperAndLower : AppServiceBase,
        IMgUpperAndLower
    {
        protected readonly ILinkDownDapperRepository _linkDownDapperRepository;

        /// <summary>
        /// Starts as NullBillInformation.Instance, so the property is set from construction on. The
        /// public setter lets property injection replace it.
        /// </summary>
        public virtual IBillInformation BillInformation { get; set; }

        /// <summary>
        /// Permission checking in the base class is switched off here, so access rests on the
        /// AbpAuthorize attributes on the class.
        /// </summary>
        protected override string PermissionNode => "";

        protected override bool MustCheckPermission => false;

        public MgUpperAndLower(ILinkDownDapperRepository linkDownDapperRepository)
        {
            _linkDownDapperRepository = linkDownDapperRepository;
            BillInformation= NullBillInformation.Instance;
        }

        /// <summary>
        /// 找所有下游
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<List<LinkDownBase>> GetLowerReachesAsync(EditQueryPageRequestUpperAndLowerDto input)
        {
            var Upper = BillInformation.GetByBillName(input.SourceName);
            if (Upper == null)
            {
                throw new UserFriendlyException("该单据未拥有下游联系!\n请检查单据基础信息!");
            }
            var result = new List<LinkDownBase>();
            // An empty TargetNames list returns an empty result without running any query. Each
            // target is queried by the source bill type, SourceId and the target bill type.
            foreach (var targetName in input.TargetNames)
            {
                var Down = BillInformation.GetByBillName(targetName);
                if (Down == null)
                {
                    throw new UserFriendlyException("请检查下游单据基础信息!");
                }
                List<LinkDownBase> list = await _linkDownDapperRepository.GetAllLinkDownAsync(Upper.BillType, input.SourceId, Down.BillType);
                result.AddRange(list);
            }

            return result;

        }

        /// <summary>
        /// 找所有上游
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<List<LinkUpBase>> GetUpperReachesAsync(EditQueryPageRequestUpperAndLowerDto input)
        {
            var Lower = BillInformation.GetByBillName(input.TargetName);
            if (Lower == null)
            {
                throw new UserFriendlyException("请检查下游单据基础信息!");
            }
            var result = new List<LinkUpBase>();
            foreach (var sourceName in input.SourceNames)
            {
                var Upper = BillInformation.GetByBillName(sourceName);
                if (Upper == null)
                {
                    throw new UserFriendlyException("请检查上游单据基础信息!");
                }
                // Mirrors the downstream query: the fixed side is the target bill with TargetId,
                // and each source name supplies its bill type.
                List<LinkUpBase> list = await _linkDownDapperRepository.GetAllLinkUpAsync(Upper.BillType, Lower.BillType, input.TargetId);
                result.AddRange(list);
            }

            return result;
        }
    }
}
