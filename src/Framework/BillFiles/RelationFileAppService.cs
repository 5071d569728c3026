/*
 * Serves file and folder operations for documents attached to business bills. Most calls resolve a
 * bill name to its registered bill through _billInformation and check the request. Storage work
 * such as upload signing, moves, deletes and download links goes to _billRelationFiles, while
 * listings and counts read rows directly through the Dapper repository. A folder is a row flagged
 * IsDir, and its children carry the folder's full path in their Path. For that reason, lookups
 * combine Path with BillId and BillType, and results are mapped to BillRelationFileDto through
 * ObjectMapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dapper.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Runtime.Session;
using Abp.UI;
using Framework.BillFiles;
using Mirero.BillFiles;
using Mirero.Framework.BillFiles.Dto;
using Mirero.Saas.BillFiles.Dto;
using Saas.Aliyun.Oss.Dtos;
using Saas.Application.Dtos;
using Saas.Application.Services;
using Saas.Application.Services.Dto;
using Saas.InnerData.BillInformation;
using Saas.Tenants.File;
using Saas.Tenants.File.Share;
using Saas.Tenants.File.Share.Dto;

namespace Framework.BillFiles
{
    /// <summary>
    /// AbpAuthorize with no permission names requires an authenticated session for every method of
    /// the class.
    /// </summary>
    [AbpAuthorize]
    public class RelationFileAppService : AppServiceBase, IRelationFileAppService
    {
        protected readonly SaasTenantFileOptions fileOptions;
        protected readonly Mirero.Saas.TenantFile.ITenantFileDapperRepository tenantFileDapperRepository;
        protected readonly IDapperRepository<BillRelationFileEntity, long> _dapperRepository;
        protected readonly IBillRelationFiles _billRelationFiles;
        protected readonly IBillInformation _billInformation;

        public RelationFileAppService(IDapperRepository<BillRelationFileEntity, long> dapperRepository,
            IBillRelationFiles billRelationFiles, IBillInformation billInformation, SaasTenantFileOptions fileOptions,Mirero.Saas.TenantFile.ITenantFileDapperRepository tenantFileDapperRepository )
        {
            _dapperRepository = dapperRepository;
            _billRelationFiles = billRelationFiles;
            _billInformation = billInformation;
            this.fileOptions = fileOptions;
            this.tenantFileDapperRepository = tenantFileDapperRepository;
        }

        /// <summary>
        /// These overrides feed AppServiceBase's permission handling; no node is named here and the
        /// check flag is off.
        /// </summary>
        protected override string PermissionNode => "";
        protected override bool MustCheckPermission => false;

        /// <summary>
        /// 获取文件库-空间使用情况
        /// </summary>
        /// <returns></returns>
        public virtual async Task<FileUseSizeDto> GetTenantUsableSize()
        {
            // Count covers every relation row with a positive Id, files and folders alike. Size
            // comes from the tenant-file repository, so the two figures are read from different
            // tables.
            var count =  await this._dapperRepository.CountAsync(u => u.Id > 0);
            var size = await this.tenantFileDapperRepository.GetTenantFilesUseSizeAsync();
            return new FileUseSizeDto { Count = count, Size = size };
        }

        [Obsolete]
        public virtual async Task<UpLoadSignatureDot> FileUpLoadTest(UpLoadBillFileDto input)
        {
            var result = await _billRelationFiles.UpLoadAsync(input);
            result.Provider = fileOptions.DefaultProvider;
            return result;
        }

        [Obsolete]
        public virtual async Task<BillFileDto> GetAsync(long fileId)
        {
            return await _billRelationFiles.GetAsync(fileId);
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="moveDto">移动dto</param>
        /// <returns></returns>
        public virtual async Task<List<BillRelationFileDto>> MoveAsync(FilesMoveDto moveDto)
        {
            try
            {
                var arr = new List<BillRelationFileDto>();
                // The root "/" has no folder row, so only a non-root target is looked up, by its
                // parent path plus its last segment as the folder name, in the bill of the first file.
                if (moveDto.Path != "/")
                {
                    // An empty Ids list makes First throw, and the catch below turns that into a
                    // UserFriendlyException. Only the first file's bill is used to locate the
                    // target folder.
                    var bill = await _dapperRepository.GetAsync(moveDto.Ids.First());
                    var entityMove = await _dapperRepository.FirstOrDefaultAsync(u => u.Path == moveDto.Path.ParPath() && u.FileName == moveDto.Path.PathDirName() && u.BillId == bill.BillId && u.BillType == bill.BillType);
                    // A row that matches by path and name but is a plain file also rejects the
                    // move, just as a missing row does.
                    if (entityMove == null || !entityMove.IsDir)
                    {
                        throw new Exception($"{moveDto.Path}文件夹不存在!");
                    }
                }
                // Files are moved one at a time in Ids order, and the returned list keeps that
                // order.
                foreach (var fileId in moveDto.Ids)
                {
                    var file = await _billRelationFiles.MoveAsync(fileId, moveDto.Path);
                    arr.Add(ObjectMapper.Map<BillRelationFileDto>(file));
                }
                return arr;
            }
            catch (Exception e)
            {
                // Every exception is rewrapped here, including the folder check and any failure
                // inside the move itself, so its message reaches the client and the original is
                // kept as the inner exception.
                throw new UserFriendlyException(e.Message, e);
            }
        }

        /// <summary>
        /// 获取路径,用于下载
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public virtual async Task<string> GetDownUrl(long fileId)
        {
            // The link expires ten minutes after the server's local clock time.
            return await _billRelationFiles.DownUrlAsync(fileId, DateTime.Now.AddMinutes(10));
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="input">文件信息</param>
        /// <returns></returns>
        [Obsolete]
        public virtual async Task<UpLoadUrlDto> FileUpLoadAsync(UpLoadFileDto input)
        {
            var sign = await _billRelationFiles.UpLoadAsync(input);
            // The signature's Id is copied onto the result so the client can refer to the new file
            // row.
            var result = new UpLoadUrlDto(sign);
            result.Id = sign.Id;
            result.Provider = fileOptions.DefaultProvider;
            return result;
        }
        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="input">文件夹信息</param>
        /// <returns></returns>
        public virtual async Task<BillRelationFileDto> CreateDicOfBillAsync(LoadBillFileDto input)
        {
            // GetByBillName is synchronous, and null means the name is not a registered bill.
            var bill = _billInformation.GetByBillName(input.BillName);
            if (bill == null)
            {
                throw new UserFriendlyException($"业务单据[{input.BillName}]不存在!");
            }
            // BillType and BillName are overwritten with the registered bill's values rather than
            // taken from the input.
            var entity = ObjectMapper.Map<UpLoadBillFileDto>(input);
            entity.BillType = bill.BillType;
            entity.BillName = bill.BillName;
            var dir = await _billRelationFiles.CreateDic(entity);
            return ObjectMapper.Map<BillRelationFileDto>(dir);
        }

        /// <summary>
        /// 上传业务文档
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<UpLoadUrlDto> UpLoadBillFileAsync(LoadBillFileDto input)
        {
            // The extension check runs before the bill lookup, so a blocked file is rejected even
            // when the bill name is unknown.
            if (_billRelationFiles.FileBlockedExtension(input.FileName))
            {
                throw new UserFriendlyException("非常规文档文件,禁止上传!");
            }
            //获取业务类型
            var bill = _billInformation.GetByBillName(input.BillName);
            if (bill == null)
            {
                throw new UserFriendlyException($"业务单据[{input.BillName}]不存在!");
            }
            var entity = ObjectMapper.Map<UpLoadBillFileDto>(input);
            entity.BillType = bill.BillType;
            entity.BillName = bill.BillName;
            var sign = await _billRelationFiles.UpLoadAsync(entity);
            var result = new UpLoadUrlDto(sign);
            result.Id = sign.Id;
            // A session without a tenant has a null TenantId, which Convert.ToInt32 turns into 0.
            result.TenantId = Convert.ToInt32(AbpSession.TenantId);
            result.Provider = fileOptions.DefaultProvider;
            return result;
        }

        public virtual async Task BatchDeleteAsync(ListKeyDto<long> input)
        {
            // Each id passes through DeleteAsync, so the folder-emptiness rule still applies. A
            // batch holding a folder and its contents works only when the contents come first in
            // Ids. A non-empty folder stops the batch at that id, after the earlier deletes have
            // been issued.
            foreach (var id in input.Ids)
            {
                await DeleteAsync(id);
            }
        }

        public virtual async Task<List<BillRelationFileDto>> GetBillFilesAsync(string billId, string billName)
        {
            var bill = _billInformation.GetByBillName(billName);
            if (bill == null)
            {
                throw new UserFriendlyException($"业务单据[{billName}]不存在!");
            }
            // Returns every row of the bill at all folder levels, not one folder's listing.
            var files = await _dapperRepository.GetAllAsync(u => u.BillId == billId && u.BillType == bill.BillType);
            return MapToEntityDtos(files.ToList());
        }

        /// <summary>
        /// 删除文件夹，文件
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task DeleteAsync(long id)
        {
            var entity = await _dapperRepository.GetAsync(id);
            // Plain files skip the emptiness check and go straight to deletion.
            if (entity.IsDir)//如果是文件夹
            {
                // A folder counts as empty only when no row of its bill has its full path as its Path;
                // only direct children are counted, and because a non-empty folder cannot be deleted,
                // deeper levels are also always empty.
                var thisDirFiles = await _dapperRepository.CountAsync(u => u.Path == entity.FullPath() && u.BillId == entity.BillId && u.BillType == entity.BillType);
                if (thisDirFiles > 0)
                {
                    throw new UserFriendlyException("当前文件夹不为空，请删除文件夹内文件！");
                }
            }
            // Removal itself, including any stored object, is left to _billRelationFiles.
            await _billRelationFiles.DeleteAsync(id);
        }


        public virtual async Task<PagedResultDto<BillRelationFileDto>> GetAllPagedAsync(RelationFilePagedSortingResultRequestDto input)
        {
            var bill = _billInformation.GetByBillName(input.BillName);
            if (bill == null)
            {
                throw new UserFriendlyException($"业务单据[{input.BillName}]不存在!");
            }
            // Only entries whose Path equals input.Path are listed, which gives the direct
            // contents of one folder of one bill.
            return await GetAllPagedAsync(input, u => u.BillId == input.BillId && u.BillType == bill.BillType && u.Path == input.Path);

        }

        /// <summary>
        /// 分页排序
        /// </summary>
        /// <param name="input">分页参数</param>
        /// <param name="predicate">查询条件</param>
        /// <returns></returns>
        protected virtual async Task<PagedResultDto<BillRelationFileDto>> GetAllPagedAsync(
            PagedSortingResultRequestDto input, System.Linq.Expressions.Expression<Func<BillRelationFileEntity, bool>> predicate = null)
        {
            // The total and the page come from two separate queries with the same predicate. The
            // default null predicate is passed unchanged to both.
            var count = await _dapperRepository.CountAsync(predicate);
            // Sorting uses the property name given as a string, together with the page number and
            // page size from the request.
            var files = await _dapperRepository.GetAllPagedAsync(predicate, input.PageNumber, input.ItemsPerPage, input.SortingProperty, input.Ascending);
            var output = new PagedResultDto<BillRelationFileDto>
            {
                Items = MapToEntityDtos(files.ToList()),
                TotalCount = count
            };
            return output;
        }

        /// <summary>
        /// 实体模型映射
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        protected virtual List<BillRelationFileDto> MapToEntityDtos(List<BillRelationFileEntity> entities)
        {
            // The whole list is mapped in one call.
            return ObjectMapper.Map<List<BillRelationFileDto>>(entities);
        }
    }
}
