/*
 * Answers a kiosk listing request with this kiosk's unique id, terminal id and name, plus one
 * entry per row of the kiosk registry, ignoring the request body and caller. Each entry copies
 * selected registry fields under camelCase names.
 */
using System;
using System.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    sealed class ListKiosksHandler
    {
        private readonly KioskRegistry _registry;
        private readonly AgentSettingsStore _settings;

        public ListKiosksHandler(KioskRegistry registry, AgentSettingsStore settings)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            var host = HostIdentity.Capture();
            // The registry is read once, so kioskCount and the kiosks list come from the same
            // rows.
            var rows = _registry.ListAll();
            return AgentJson.Serialize(new
            {
                success = true,
                uniqueId = AgentCloudOptions.EnsureUniqueId(_settings),
                terminalId = host.TerminalId,
                terminalName = host.TerminalName,
                kioskCount = rows.Count,
                kiosks = rows.Select(k => new
                {
                    monitoringId = k.MonitoringId,
                    kioskId = k.KioskId,
                    name = k.Name,
                    organizationName = k.OrganizationName,
                    organizationCrmId = k.OrganizationCrmId,
                    pluginVersion = k.PluginVersion,
                    pluginPath = k.PluginPath,
                    uiPlatform = k.UiPlatform,
                }).ToList(),
            });
        }
    }
}
