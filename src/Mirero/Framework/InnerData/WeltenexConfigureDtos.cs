/*
 * Shapes for configuration rows: the full row with name, label, value type and text value, an
 * id-plus-value update, an identical subtype for setting values, and a plain paged request.
 */
using Abp.Application.Services.Dto;
using Saas.Application.Services.Dto;

namespace Mirero.Framework.InnerData
{
    public class WeltenexConfigureDto : EntityDto
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string ValueType { get; set; }

        public string Value { get; set; }
    }

    public class UpdateWeltenexConfigureDto : EntityDto
    {
        public string Value { get; set; }
    }

    public class SetConfValueDto : UpdateWeltenexConfigureDto
    {
    }

    public class EditQueryPageRequestWeltenexConfigureDto : PagedSortingResultRequestDto
    {
    }
}
