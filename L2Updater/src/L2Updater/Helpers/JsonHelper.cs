/*
 * Wraps Json.NET serialization with one shared settings object, so every model is read and written
 * with the same options.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace L2Updater.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// Null properties are left out of the output and unknown JSON members are skipped when
        /// reading. DefaultNamingStrategy keeps property names exactly as declared, so a key such
        /// as "Files" binds to the Files property.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new DefaultNamingStrategy()
            },
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat
        };

        public static string Serialize<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
