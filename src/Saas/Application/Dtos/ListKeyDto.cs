/*
 * Carries a list of keys of any type T in one request.
 */
namespace Saas.Application.Dtos
{
    public class ListKeyDto<T>
    {
        public List<T> Ids { get; set; }
    }
}
