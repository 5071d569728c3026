/*
 * Keeps a record for each bill file and folder and hands out what a client needs to put or fetch
 * the object through the proxy at ProxyPath. An upload first inserts the record with a generated
 * key under the tenant's prefix, then returns a signature, an HMAC of key and expiry, valid for
 * thirty minutes; download URLs carry the same kind of signature. Folders exist only as records,
 * and moving one rewrites the paths inside it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Runtime.Session;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Mirero.BillFiles;
using Saas.Aliyun.Oss.Dtos;
using Saas.InnerData.BillInformation;
using Saas.Tenants.File.Share.Do;
using Saas.Tenants.File.Share.Dto;

namespace Saas.Tenants.File
{
    /// <summary>
    /// 单据文件库: the records of the files and folders, and the signatures to put them into the object store through the proxy.
    /// </summary>
    public interface IBillRelationFiles : IDomainService
    {
        Task<UpLoadSignatureDot> UpLoadAsync(UpLoadBillFileDto input);

        Task<UpLoadSignatureDot> UpLoadAsync(UpLoadFileDto input);

        Task<BillFileDto> GetAsync(long id);

        Task<RelationFileDo> MoveAsync(long id, string path);

        Task<string> DownUrlAsync(long id, DateTime expires);

        Task<RelationFileDo> CreateDic(UpLoadBillFileDto input);

        bool FileBlockedExtension(string fileName);

        Task DeleteAsync(long id);
    }

    public class BillRelationFiles : DomainService, IBillRelationFiles
    {
        /// <summary>
        /// The proxy's upload path.
        /// </summary>
        public const string ProxyPath = "/OssProxyClient";

        private readonly IRepository<BillRelationFileEntity, long> _repository;
        private readonly IBillInformation _billInformation;
        private readonly SaasTenantFileOptions _options;

        /// <summary>
        /// Defaults to NullAbpSession, whose TenantId is null, so keys fall under Host until a
        /// session is set.
        /// </summary>
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public BillRelationFiles(IRepository<BillRelationFileEntity, long> repository, IBillInformation billInformation, SaasTenantFileOptions options)
        {
            _repository = repository;
            _billInformation = billInformation;
            _options = options;
        }

        /// <summary>
        /// Tenant 5 gives Tenant/5; no tenant gives Host.
        /// </summary>
        private string KeyPrefix => AbpSession.TenantId.HasValue ? $"Tenant/{AbpSession.TenantId}" : "Host";

        private static string ObjectName(string fileName)
        {
            // The stored name keeps only the original extension: report.PDF becomes 32 hex digits
            // followed by .PDF, and a name with no extension becomes the bare digits.
            return Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(fileName);
        }

        /// <summary>
        /// The expiry and an HMAC of it with the key under the secret that the object store holds.
        /// </summary>
        private string Authorization(string key, DateTime expires)
        {
            var expiry = new DateTimeOffset(expires).ToUnixTimeSeconds();
            // For expiry E in Unix seconds the value is E:HEX, HEX being 64 uppercase hex digits
            // of HMAC-SHA256 over key:E keyed by Secret; a Local or Unspecified expires is read as
            // local time.
            return expiry + ":" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_options.Secret), Encoding.UTF8.GetBytes(key + ":" + expiry)));
        }

        public virtual Task<UpLoadSignatureDot> UpLoadAsync(UpLoadBillFileDto input)
        {
            // An unregistered bill name gives a null module and an empty key segment, as in
            // Tenant/5//Order/ followed by the object name.
            var module = _billInformation.GetByBillName(input.BillName)?.Module;
            return SignAsync(new BillRelationFileEntity
            {
                BillType = input.BillType,
                BillName = input.BillName,
                BillId = input.BillId,
                Path = input.Path ?? "/",
                FileName = input.FileName,
                Key = $"{KeyPrefix}/{module}/{input.BillName}/{ObjectName(input.FileName)}"
            });
        }

        public virtual Task<UpLoadSignatureDot> UpLoadAsync(UpLoadFileDto input)
        {
            return SignAsync(new BillRelationFileEntity { Path = "/", FileName = input.FileName, Key = $"{KeyPrefix}/Other/{ObjectName(input.FileName)}" });
        }

        private async Task<UpLoadSignatureDot> SignAsync(BillRelationFileEntity file)
        {
            // The record is inserted first so its Id can be returned with the signature.
            await _repository.InsertAndGetIdAsync(file);
            // Content_Disposition uses the filename* form with the name percent-encoded, so a
            // b.pdf becomes attachment; filename*=UTF-8''a%20b.pdf; the tenant field is empty for
            // the host.
            return new UpLoadSignatureDot
            {
                Id = file.Id,
                Url = ProxyPath,
                Key = file.Key,
                Authorization = Authorization(file.Key, DateTime.Now.AddMinutes(30)),
                Content_Disposition = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(file.FileName),
                x_oss_meta_tenant = AbpSession.TenantId?.ToString() ?? ""
            };
        }

        public virtual async Task<BillFileDto> GetAsync(long id)
        {
            return ObjectMapper.Map<BillFileDto>(await _repository.GetAsync(id));
        }

        /// <summary>
        /// Moves the file or folder into the folder at path; a folder takes along what lies in it within its own bill.
        /// </summary>
        public virtual async Task<RelationFileDo> MoveAsync(long id, string path)
        {
            var file = await _repository.GetAsync(id);
            var oldPath = file.FullPath();
            file.Path = path;
            if (file.IsDir)
            {
                // Only items of the same bill whose Path equals the folder's old full path or lies
                // under it match; the added slash keeps /a/bc out when that path is /a/b.
                var inside = await _repository.GetAll().Where(f => f.BillId == file.BillId && f.BillType == file.BillType && (f.Path == oldPath || f.Path.StartsWith(oldPath + "/"))).ToListAsync();
                // The old prefix is swapped for the new full path: if FullPath gives /a/b before
                // and /x/b after, an item at /a/b/c moves to /x/b/c.
                inside.ForEach(f => f.Path = file.FullPath() + f.Path.Substring(oldPath.Length));
            }
            return ObjectMapper.Map<RelationFileDo>(file);
        }

        public virtual async Task<string> DownUrlAsync(long id, DateTime expires)
        {
            var file = await _repository.GetAsync(id);
            // The key is encoded whole, slashes included, and so is the signature: key
            // Host/Other/x.pdf gives /OssProxyClient/Host%2FOther%2Fx.pdf?Authorization=E%3AHEX.
            return $"{ProxyPath}/{WebUtility.UrlEncode(file.Key)}?Authorization={WebUtility.UrlEncode(Authorization(file.Key, expires))}";
        }

        public virtual async Task<RelationFileDo> CreateDic(UpLoadBillFileDto input)
        {
            // A folder is only a record: IsDir set, no Key, nothing sent to the object store.
            var folder = new BillRelationFileEntity { BillType = input.BillType, BillName = input.BillName, BillId = input.BillId, Path = input.Path ?? "/", FileName = input.FileName, IsDir = true };
            await _repository.InsertAndGetIdAsync(folder);
            return ObjectMapper.Map<RelationFileDo>(folder);
        }

        public virtual bool FileBlockedExtension(string fileName)
        {
            // Compares the extension with its dot, ignoring case: a.EXE matches an entry .exe.
            return _options.BlockedExtensions.Contains(System.IO.Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
        }

        public virtual Task DeleteAsync(long id)
        {
            // Removes only the record; this method sends nothing to the object store.
            return _repository.DeleteAsync(id);
        }
    }

    public class BillRelationFilesAutoMapper : Profile
    {
        public BillRelationFilesAutoMapper()
        {
            CreateMap<BillRelationFileEntity, RelationFileDo>();
            CreateMap<BillRelationFileEntity, BillFileDto>();
        }
    }
}
