/*
 * Pages through configuration rows and changes their values in bulk. Reads go through the Dapper
 * repository. Each write loads the row, maps it to the domain object and replaces only Value. It
 * then validates the value against the row's ValueType in CheckEntityDoAsync and saves through the
 * configuration manager. Fields such as name, label or value type are taken from the stored row,
 * so callers cannot change them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.UI;
using Mirero.Framework.InnerData.Repositories;
using Saas.Application.Services;
using Saas.Application.Services.Dto;
using Mirero.SaasCore.ProcessConfs;

namespace Mirero.Framework.InnerData
{
    [AbpAuthorize("Pages.Administration.MgConfigure")]
    public class MgConfigureAppService : AppServiceBase,
        IMgConfigureAppService
    {
        protected readonly IMgConfDapperRepository _dapperRepository;

        protected readonly IMgConfigureManager _mgConfigureManager;

        protected override string PermissionNode => "Pages.Administration.MgConfigure";

        protected override bool MustCheckPermission => true;

        public MgConfigureAppService(
            IMgConfigureManager mgConfigureManager,
            IMgConfDapperRepository dapperRepository)
        {
            this._mgConfigureManager = mgConfigureManager;
            this._dapperRepository = dapperRepository;
        }

        [AbpAuthorize("Pages.Administration.MgConfigure.Select")]
        public virtual async Task<PagedResultDto<WeltenexConfigureDto>> GetAllPagedAsync(EditQueryPageRequestWeltenexConfigureDto input)
        {
            // Passes no predicate, so both the count and the page cover every configuration row.
            return await this.GetAllPagedAsync(input, null);
        }


        protected virtual async Task<PagedResultDto<WeltenexConfigureDto>> GetAllPagedAsync(PagedSortingResultRequestDto input, Expression<Func<WeltenexConfigureEntity, bool>> predicate = null)
        {
            // The count and the page use the same predicate, so TotalCount is the full number of
            // matching rows, not the size of the returned page.
            int count = await _dapperRepository.CountAsync(predicate);
            var query = await this._dapperRepository.GetAllPagedAsync(predicate, input.PageNumber, input.ItemsPerPage, input.SortingProperty, input.Ascending);

            return new PagedResultDto<WeltenexConfigureDto> { Items = MapToEntityDtos(query.ToList()), TotalCount = count };
        }

        /// <summary>
        /// 批量设置配置参数
        /// </summary>
        /// <param name="entities">ID+Value</param>
        /// <returns></returns>
        [AbpAuthorize("Pages.Administration.MgConfigure.Update")]
        public virtual async Task<List<WeltenexConfigureDto>> BatchSetValueAsync(List<SetConfValueDto> entities)
        {
            List<WeltenexConfigureDto> result = new List<WeltenexConfigureDto>();
            // Entries with Id 0 are skipped. Items are saved one at a time, so when a later item
            // fails validation, the earlier ones are already updated and the exception discards
            // the result list.
            foreach (var entity in entities)
            {
                if (entity.Id != 0)
                {
                    MgConfigureDo entityDo = MapToEntityDo(await _dapperRepository.GetAsync(entity.Id));
                    entityDo.Value = entity.Value;
                    // The returned DTO is built from the new value before validation. It only
                    // reaches the caller if every item passes.
                    result.Add(this.MapToEntityDto(entityDo));
                    
                    entityDo = await CheckEntityDoAsync(entityDo);
                    await _mgConfigureManager.UpdateAsync(entityDo);
                }
            }

            return result;
        }

        private WeltenexConfigureDto MapToEntityDto(MgConfigureDo entityDo)
        {
            return ObjectMapper.Map<WeltenexConfigureDto>(entityDo);
        }

        private MgConfigureDo MapToEntityDo(WeltenexConfigureEntity oldEntity)
        {
            return ObjectMapper.Map<MgConfigureDo>(oldEntity);
        }

        /// <summary>
        /// 批量更新 不能更新name，label，valueType等值
        /// </summary>
        [AbpAuthorize("Pages.Administration.MgConfigure.Update")]
        public virtual async Task<List<WeltenexConfigureDto>> BatchUpdateAsync(List<UpdateWeltenexConfigureDto> input)
        {
            List<WeltenexConfigureEntity> result = new List<WeltenexConfigureEntity>();
            foreach (var dto in input)
            {
                if (dto.Id != 0)
                {
                    MgConfigureDo entityDo = MapToEntityDo(await _dapperRepository.GetAsync(dto.Id));
                    entityDo.Value = dto.Value;
                    entityDo = await CheckEntityDoAsync(entityDo);

                    await _mgConfigureManager.UpdateAsync(entityDo);
                    // The saved domain object itself is collected, and the whole list is mapped to
                    // DTOs after the loop.
                    result.Add(entityDo);
                }
            }

            return MapToEntityDtos(result);
        }

        protected virtual List<WeltenexConfigureDto> MapToEntityDtos(List<WeltenexConfigureEntity> entities)
        {
            return ObjectMapper.Map<List<WeltenexConfigureDto>>(entities);
        }

        protected virtual async Task<MgConfigureDo> CheckEntityDoAsync(MgConfigureDo entityDo)
        {
            // bool, int and float values must convert through TryToValue, while Assistant, enum
            // and string accept any value. Any other ValueType, including null, is rejected. For
            // example, ValueType int with a value that does not convert to an int throws.
            if ((entityDo.ValueType == "bool" && entityDo.TryToValue(out bool _))
                || (entityDo.ValueType == "int" && entityDo.TryToValue(out int _))
                || (entityDo.ValueType == "float" && entityDo.TryToValue(out float _))
                || (entityDo.ValueType == "Assistant")
                || (entityDo.ValueType == "enum")
                || (entityDo.ValueType == "string")
                )
            {
                return entityDo;
            }
            else
            {
                throw new UserFriendlyException("配置的Value不合法");
            }
        }
    }
}
