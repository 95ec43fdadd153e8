using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// JSON контрактов агента: camelCase, null-поля пишутся. Даты не разбираются — строки
    /// (например at инцидента) возвращаются такими, какими пришли.
    /// </summary>
    internal static class AgentJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Include,
            DateParseHandling = DateParseHandling.None
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None, Settings);
        }

        /// <summary>Пустой или пробельный ввод даёт default; битый JSON бросает исключение.</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
