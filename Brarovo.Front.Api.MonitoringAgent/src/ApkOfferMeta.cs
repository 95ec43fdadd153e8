/*
 * Holds the published APK offer as a JSON record with camelCase property names. RestartLocked
 * fills Token, Port, PublicUrl and UpdatedAtUtc (a round-trip "o" UTC string) after the server
 * starts, then passes the record to ApkOfferStore.WriteMeta.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal sealed class ApkOfferMeta
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("publicUrl")]
        public string PublicUrl { get; set; }

        [JsonProperty("updatedAtUtc")]
        public string UpdatedAtUtc { get; set; }

        [JsonProperty("apkWriteTicks")]
        public long ApkWriteTicks { get; set; }

        [JsonProperty("apkLength")]
        public long ApkLength { get; set; }
    }
}
