/*
 * Application-service contract for linked identities. It declares no members.
 */
using Abp.Application.Services;

namespace Mirero.Saas.SameIdentitys
{
    public interface ISameIdentityAppService : IApplicationService
    {
    }
}
