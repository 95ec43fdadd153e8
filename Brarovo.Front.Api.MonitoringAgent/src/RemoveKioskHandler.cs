/*
 * Handles a RemoveKiosk call from another terminal's monitoring agent. It refuses callers that
 * AgentSecurity does not accept, reads monitoringId from the request JSON and passes it to the
 * removal function given at construction. A refusal or bad input comes back as a serialized object
 * with success=false rather than as an exception.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>RemoveKiosk с другой кассы (агент мониторинга): удалить строку локального реестра.</summary>
    internal sealed class RemoveKioskHandler
    {
        private readonly Func<string, bool> _remove;

        public RemoveKioskHandler(Func<string, bool> remove)
        {
            _remove = remove ?? throw new ArgumentNullException(nameof(remove));
        }

        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: RemoveKiosk отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return AgentJson.Serialize(new { success = false, message = "Нет доступа." });
            }

            string monitoringId;
            try
            {
                // A null body parses as an empty object, and a missing monitoringId becomes an
                // empty string, so both reach the length check below; only text that can't be read
                // as a JSON object goes to the catch. Example: {"monitoringId":" k1 "} gives k1.
                monitoringId = (JObject.Parse(requestJson ?? "{}").Value<string>("monitoringId") ?? string.Empty).Trim();
            }
            catch
            {
                return AgentJson.Serialize(new { success = false, message = "Некорректный JSON запроса." });
            }

            if (monitoringId.Length == 0)
                return AgentJson.Serialize(new { success = false, message = "Не указан monitoringId." });

            // success mirrors the function's result, and false is reported as not_found; the
            // trimmed id is echoed back either way.
            var removed = _remove(monitoringId);
            return AgentJson.Serialize(new
            {
                success = removed,
                message = removed ? "removed" : "not_found",
                monitoringId
            });
        }
    }
}
