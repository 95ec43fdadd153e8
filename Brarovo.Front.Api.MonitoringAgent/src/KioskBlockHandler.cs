/*
 * Guards the two kiosk-block diagnostic channels, reading the block status and setting a manual
 * block, so that only the monitoring agent can use them. Each handler first checks the caller
 * through AgentSecurity, then passes the raw request JSON and the shared KioskRegistry to
 * KioskBlockCommand and returns its result serialized by AgentJson. A rejected caller gets a
 * serialized failure DTO rather than an exception, and a warning is logged.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Каналы диагностики от агента мониторинга: get / setManual.</summary>
    internal sealed class KioskBlockHandler
    {
        private readonly KioskRegistry _registry;

        public KioskBlockHandler(KioskRegistry registry)
        {
            // The registry is required, so a null one fails construction here rather than on the
            // first request.
            _registry = registry ?? throw new ArgumentNullException("registry");
        }

        public string HandleGetStatus(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!EnsureAgentCaller("GetKioskBlockStatus", callerPluginName, callerPluginModuleId))
                return AgentJson.Serialize(KioskBlockStatusDto.Fail("Статус блокировки может запросить только агент мониторинга."));
            return AgentJson.Serialize(KioskBlockCommand.GetStatus(_registry, requestJson));
        }

        public string HandleSetManual(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!EnsureAgentCaller("SetKioskManualBlock", callerPluginName, callerPluginModuleId))
                return AgentJson.Serialize(KioskBlockStatusDto.Fail("Блокировку может запросить только агент мониторинга."));
            return AgentJson.Serialize(KioskBlockCommand.SetManual(_registry, requestJson));
        }

        /// <summary>
        /// Returns false when the caller is not recognized as the monitoring agent, and logs the
        /// operation name with the caller, using "?" for a null plugin name.
        /// </summary>
        private static bool EnsureAgentCaller(string op, string callerPluginName, int callerPluginModuleId)
        {
            if (AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId))
                return true;
            PluginContext.Log.Warn("MonitoringAgent: " + op + " отказ caller=" + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
            return false;
        }
    }
}
