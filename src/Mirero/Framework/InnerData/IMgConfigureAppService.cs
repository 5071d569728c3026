/*
 * Contract for configuration parameters: a paged list, and two batch writes that take id-and-value
 * pairs and return configuration rows.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;

namespace Mirero.Framework.InnerData
{
    public interface IMgConfigureAppService : IApplicationService
    {
        Task<PagedResultDto<WeltenexConfigureDto>> GetAllPagedAsync(EditQueryPageRequestWeltenexConfigureDto input);

        Task<List<WeltenexConfigureDto>> BatchSetValueAsync(List<SetConfValueDto> entities);

        Task<List<WeltenexConfigureDto>> BatchUpdateAsync(List<UpdateWeltenexConfigureDto> input);
    }
}
