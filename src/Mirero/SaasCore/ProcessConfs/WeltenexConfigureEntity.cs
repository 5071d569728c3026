using Abp.Domain.Entities;

namespace Mirero.SaasCore.ProcessConfs
{
    /// <summary>
    /// 配置参数
    /// </summary>
    public class WeltenexConfigureEntity : Entity
    {
        public string Name { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// bool, int, float, Assistant, enum or string
        /// </summary>
        public string ValueType { get; set; }

        public string Value { get; set; }
    }
}
