/*
 * Data shapes for uploading, finding and listing files attached to bills. The upload shapes
 * inherit a file name and add the bill's type, name, id and folder. The lookup shape names one
 * file by bill, folder and name. The record shape takes its long Id from EntityDto and adds
 * whether the entry is a folder, its size, its storage key and its creation time; BillFileDto
 * reuses it unchanged.
 */
using Abp.Application.Services.Dto;

namespace Saas.Tenants.File.Share.Dto
{
    public class UpLoadFileDto
    {
        public string FileName { get; set; }
    }

    public class UpLoadBillFileDto : UpLoadFileDto
    {
        public int BillType { get; set; }

        public string BillName { get; set; }

        public string BillId { get; set; }

        /// <summary>
        /// 所在文件夹，缺省为 "/"
        /// </summary>
        public string Path { get; set; }
    }

    public class LoadBillFileDto
    {
        public string BillName { get; set; }

        public string BillId { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }
    }

    public class BillRelationFileDto : EntityDto<long>
    {
        public int BillType { get; set; }

        public string BillName { get; set; }

        public string BillId { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }

        public bool IsDir { get; set; }

        public long Size { get; set; }

        public string Key { get; set; }

        public DateTime CreationTime { get; set; }
    }

    public class BillFileDto : BillRelationFileDto
    {
    }
}
