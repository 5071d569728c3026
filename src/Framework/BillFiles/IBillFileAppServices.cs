/*
 * Two empty application service interfaces with no members of their own.
 */
using Abp.Application.Services;

namespace Framework.BillFiles
{
    public interface IRelationFileAppService : IApplicationService
    {
    }

    public interface IProxyFileAppService : IApplicationService
    {
    }
}
