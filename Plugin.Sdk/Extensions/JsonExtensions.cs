/*
 * Json.NET helpers; GetObjectFromJson returns null or default for the JSON text null.
 */
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions {
    public static class JsonExtensions {
        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json)!;
    }
}
