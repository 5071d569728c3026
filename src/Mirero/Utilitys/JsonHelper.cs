/*
 * Thin wrappers over Json.NET's JsonConvert with default settings, for serializing an object and
 * reading JSON back as T.
 */
using Newtonsoft.Json;

namespace Mirero.Utilitys
{
    public static class JsonHelper
    {
        public static string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeJsonToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
