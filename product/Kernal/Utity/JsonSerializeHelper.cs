/*
 * Deserialises JSON text into the requested type with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Zennenex.Kernal.Utity
{
    public static class JsonSerializeHelper
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
