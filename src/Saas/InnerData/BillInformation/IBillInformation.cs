using Abp.Dependency;
using Microsoft.Extensions.Configuration;

namespace Saas.InnerData.BillInformation
{
    /// <summary>
    /// 单据种类登记
    /// </summary>
    public interface IBillInformation
    {
        /// <summary>
        /// The bill kind of that name, or null.
        /// </summary>
        BillInfo GetByBillName(string billName);
    }

    public class NullBillInformation : IBillInformation
    {
        public static NullBillInformation Instance { get; } = new NullBillInformation();

        public BillInfo GetByBillName(string billName)
        {
            return null;
        }
    }

    /// <summary>
    /// The bill kinds of the section BillInformation in appsettings.json.
    /// </summary>
    public class SettingsBillInformation : IBillInformation, ISingletonDependency
    {
        private readonly List<BillInfo> _bills;

        public SettingsBillInformation(IConfiguration configuration)
        {
            _bills = configuration.GetSection("BillInformation").Get<List<BillInfo>>() ?? new List<BillInfo>();
        }

        public BillInfo GetByBillName(string billName)
        {
            return _bills.FirstOrDefault(b => b.BillName == billName);
        }
    }
}
