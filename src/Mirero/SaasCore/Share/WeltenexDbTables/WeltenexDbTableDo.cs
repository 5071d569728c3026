using Abp.Domain.Entities;

namespace Mirero.SaasCore.Share.WeltenexDbTables
{
    /// <summary>
    /// 数据表登记
    /// </summary>
    public class WeltenexDbTableDo : Entity
    {
        public string TableName { get; set; }

        public string Remark { get; set; }

        public List<WeltenexDbTableColumnDo> Columns { get; set; } = new List<WeltenexDbTableColumnDo>();
    }

    /// <summary>
    /// 数据表字段. A column that holds a redundant copy names the table and column it copies
    /// (RefTableName, RefColumnName) and its own column that holds that row's Id (RefKeyColumnName).
    /// </summary>
    public class WeltenexDbTableColumnDo : Entity
    {
        public string ColumnName { get; set; }

        public string DataType { get; set; }

        public string Remark { get; set; }

        public string RefTableName { get; set; }

        public string RefColumnName { get; set; }

        public string RefKeyColumnName { get; set; }
    }

    public class WeltenexDbTableGetListInputDo
    {
        /// <summary>
        /// 表名包含的文字
        /// </summary>
        public string Filter { get; set; }

        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; }
    }
}
