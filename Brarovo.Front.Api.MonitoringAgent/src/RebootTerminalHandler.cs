using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>RebootTerminal с другой кассы (агент мониторинга): перезагрузка этого ПК.</summary>
    internal sealed class RebootTerminalHandler
    {
        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: RebootTerminal отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return AgentJson.Serialize(new { success = false, message = "Нет доступа." });
            }

            int delaySeconds;
            string reason;
            try
            {
                var req = JObject.Parse(requestJson ?? "{}");
                delaySeconds = req.Value<int?>("delaySeconds") ?? 15;
                reason = req.Value<string>("reason") ?? "peer reboot";
            }
            catch
            {
                return AgentJson.Serialize(new { success = false, message = "Некорректный JSON запроса." });
            }

            return AgentJson.Serialize(RebootTerminalCommand.Schedule(delaySeconds, reason));
        }
    }
}
