/*
 * Exposes create, update, delete, paging, column and structure queries over WeltenexDbTable
 * definitions by delegating every operation to IWeltenexDbTableManagerment. Inputs are mapped from
 * DTOs to Do objects with ObjectMapper before each call, and results are mapped back, except in
 * GetColumns, which returns the manager's Do list as is. Each method wraps its call in a catch-all
 * that rethrows the exception's message as a UserFriendlyException, so callers receive only that
 * message text.
 */
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.UI;
using Mirero.Saas.Application.Share;
using Mirero.Saas.Application.Share.WeltenexDbTables;
using Mirero.SaasCore.Share.WeltenexDbTables;
using Microsoft.AspNetCore.Mvc;
using Saas.DbTables.Management;


namespace Mirero.Saas.WeltenexDbTables
{
    public class WeltenexDbTableAppService: SaasAppServiceBase
    {
        /// <summary>
        /// The single collaborator that holds all table logic; this service adds only mapping and
        /// error translation.
        /// </summary>
        private readonly IWeltenexDbTableManagerment weltenexDbTableManagerment;
        public WeltenexDbTableAppService(IWeltenexDbTableManagerment weltenexDbTableManagerment)
        {
            this.weltenexDbTableManagerment = weltenexDbTableManagerment;
        }

        /// <summary>
        /// 添加新表信息
        /// </summary>
        public virtual async Task<WeltenexDbTableDto> CreateAsync(WeltenexDbTableDto weltenexDbTable)
        {
            try
            {
                // Needs ObjectMapper maps from WeltenexDbTableDto to WeltenexDbTableDo and back; a
                // missing map fails here and is reported as a friendly error.
                var dto = ObjectMapper.Map<WeltenexDbTableDo>(weltenexDbTable);
                var result = await weltenexDbTableManagerment.CreateAsync(dto);
                return ObjectMapper.Map<WeltenexDbTableDto>(result);
            }
            catch (Exception ex)
            {
                // Any failure, including a mapping error, reaches the client as a friendly error
                // carrying just the original message.
                throw new UserFriendlyException(ex.Message);
            }
        }

        /// <summary>
        /// 修改新表信息
        /// </summary>
        [HttpPost]
        public virtual async Task<WeltenexDbTableDto> UpdateAsync(WeltenexDbTableDto weltenexDbTable)
        {
            try
            {
                var dto = ObjectMapper.Map<WeltenexDbTableDo>(weltenexDbTable);
                var result = await weltenexDbTableManagerment.UpdateAsync(dto);
                return ObjectMapper.Map<WeltenexDbTableDto>(result);
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        public virtual async Task<bool> DeleteAsync(int id)
        {
            try
            {
                await weltenexDbTableManagerment.DeleteAsync(id);
                // Success always reports true; a failed delete throws instead of returning false.
                return true;
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        /// <summary>
        /// 获取表的字段信息
        /// </summary>
        [HttpGet]
        public virtual async Task<List<WeltenexDbTableColumnDo>> GetColumns(string tableName)
        {
            try
            {
                // Returns the manager's WeltenexDbTableColumnDo items directly, without mapping
                // them to a DTO.
                return await weltenexDbTableManagerment.GetColumns(tableName);
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        [HttpGet]
        public virtual async Task<PagedResultDto<WeltenexDbTableDto>> GetPagedList(WeltenexDbTableGetListInputDto inputDto)
        {
            try
            {
                // The same mapped input drives both the page query and the total count, so both
                // see identical filters.
                var inputDo = ObjectMapper.Map<WeltenexDbTableGetListInputDo>(inputDto);
                var pageResultDo = await weltenexDbTableManagerment.GetList(inputDo);
                List<WeltenexDbTableDto> pageResult = ObjectMapper.Map<List<WeltenexDbTableDto>>(pageResultDo);

                // This is a second call to the manager, so Items and TotalCount come from separate
                // queries.
                var totalCount = await weltenexDbTableManagerment.GetListTotalCount(inputDo);
                PagedResultDto<WeltenexDbTableDto> result = new PagedResultDto<WeltenexDbTableDto>();
                result.Items = pageResult;
                result.TotalCount = totalCount;

                return result;
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        [HttpGet]
        public virtual async Task<WeltenexDbTableDto> Get(int id)
        {
            try
            {
                var table = await weltenexDbTableManagerment.Get(id);
                return ObjectMapper.Map<WeltenexDbTableDto>(table);
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        /// <summary>
        /// 更新冗余信息
        /// </summary>
        [HttpPost]
        public virtual async Task AllUpdateRedundantData(int tenantId, int id, string tableName)
        {
            try
            {
                // tenantId, id and tableName are forwarded unchanged, and this layer does not
                // check them.
                await weltenexDbTableManagerment.AllUpdateRedundantData(tenantId, id, tableName);
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        /// <summary>
        /// 通过配置表获取数据表结构
        /// </summary>
        public virtual async Task<List<WeltenexDbTableColumnDto>> GetTableStructure(string tableName)
        {
            try
            {
                // Unlike GetColumns, this result is mapped to WeltenexDbTableColumnDto before it
                // is returned.
                var result = await weltenexDbTableManagerment.GetTableStructure(tableName);
                return ObjectMapper.Map<List<WeltenexDbTableColumnDto>>(result);
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }
    }
}
