using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Mirero.BillFiles
{
    /// <summary>
    /// 单据文件或文件夹. Path is the folder it lies in ("/" for the top).
    /// </summary>
    public class BillRelationFileEntity : Entity<long>, IMayHaveTenant, IHasCreationTime
    {
        public int? TenantId { get; set; }

        public int BillType { get; set; }

        public string BillName { get; set; }

        public string BillId { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }

        public bool IsDir { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// 对象存储的键
        /// </summary>
        public string Key { get; set; }

        public DateTime CreationTime { get; set; }

        /// <summary>
        /// The path of this file or folder itself.
        /// </summary>
        public string FullPath()
        {
            return (Path == "/" ? "/" : Path + "/") + FileName;
        }
    }

    public static class PathExtensions
    {
        /// <summary>
        /// 上级路径: "/a/b" gives "/a", "/a" gives "/".
        /// </summary>
        public static string ParPath(this string path)
        {
            var index = path.TrimEnd('/').LastIndexOf('/');
            return index <= 0 ? "/" : path.Substring(0, index);
        }

        /// <summary>
        /// 路径的最后一级名称: "/a/b" gives "b".
        /// </summary>
        public static string PathDirName(this string path)
        {
            var trimmed = path.TrimEnd('/');
            return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
        }
    }
}
