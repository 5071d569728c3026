/*
 * One bill kind: name, numeric BillType and Module, loaded from configuration.
 */
namespace Saas.InnerData
{
    /// <summary>
    /// 单据基础信息
    /// </summary>
    public class BillInfo
    {
        public string BillName { get; set; }

        public int BillType { get; set; }

        public string Module { get; set; }
    }
}
