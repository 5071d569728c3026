using Abp.Dependency;

namespace Mirero.Saas.Authorization
{
    /// <summary>
    /// 登录结果的说明
    /// </summary>
    public class AbpLoginResultTypeHelper : ITransientDependency
    {
    }
}
