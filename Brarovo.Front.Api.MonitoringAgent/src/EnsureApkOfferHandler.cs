using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>EnsureApkOffer от Android киоск-плагина: поднять раздачу APK и вернуть её адрес.</summary>
    internal sealed class EnsureApkOfferHandler
    {
        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsTrustedKioskRegistrar(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: EnsureApkOffer отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return AgentJson.Serialize(EnsureApkOfferResponse.Fail("Нет доступа."));
            }

            string currentVersion = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(requestJson))
                    currentVersion = JObject.Parse(requestJson).Value<string>("currentVersion");
            }
            catch
            {
                return AgentJson.Serialize(EnsureApkOfferResponse.Fail("bad_json"));
            }

            return AgentJson.Serialize(ApkOfferRuntime.EnsureForAdmin(currentVersion));
        }
    }

    internal sealed class EnsureApkOfferResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Version { get; set; }

        public static EnsureApkOfferResponse Ok(string message, string url, string sha256, string version)
        {
            return new EnsureApkOfferResponse { Success = true, Message = message, Url = url, Sha256 = sha256, Version = version };
        }

        public static EnsureApkOfferResponse Fail(string message)
        {
            return new EnsureApkOfferResponse { Success = false, Message = message ?? "error" };
        }
    }
}
