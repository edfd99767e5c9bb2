/*
 * Serializes and deserializes objects as JSON by passing each call to Json.NET's JsonConvert with
 * its default settings.
 */
namespace Ixsator.OnlineTender.WebPagePlugin
{
    using Newtonsoft.Json;

    internal class JavaScriptSerializer
    {
        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
