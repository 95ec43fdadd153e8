using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>DeviceStatus с другой кассы (агент мониторинга): диагностика киосков этой кассы.</summary>
    internal sealed class DeviceStatusHandler
    {
        private readonly KioskRegistry _registry;

        public DeviceStatusHandler(KioskRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: DeviceStatus отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return AgentJson.Serialize(new { success = false, message = "Нет доступа." });
            }

            return DeviceStatusCommand.BuildResult(_registry, requestJson);
        }
    }
}
