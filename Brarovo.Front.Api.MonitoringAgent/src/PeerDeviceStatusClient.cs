/*
 * Runs device diagnostics for a kiosk registered on another terminal: it calls that terminal's
 * KioskMonitoringAgent/DeviceStatus operation and parses the reply. Each failure throws
 * InvalidOperationException: a blank id, an unresolved terminal, a call error, an empty reply or
 * an unreadable reply. Call and parse errors are wrapped as the inner exception.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// HQ: вызвать диагностику KioskMonitoringAgent/DeviceStatus на другом терминале,
    /// куда был зарегистрирован киоск.
    /// </summary>
    internal static class PeerDeviceStatusClient
    {
        public static DeviceStatusResponse Query(
            PeerKioskCollector.CollectedKiosk kiosk,
            LeadershipSnapshot snap,
            string selfUniqueId,
            bool probe = true)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            // The id is trimmed and required; a blank id throws before any terminal lookup.
            var monitoringId = (kiosk.MonitoringId ?? string.Empty).Trim();
            if (monitoringId.Length == 0)
            {
                throw new InvalidOperationException("Нет monitoringId киоска.");
            }

            var terminal = PeerTerminalResolver.TryResolve(kiosk, snap, selfUniqueId);
            if (terminal == null)
            {
                throw new InvalidOperationException(
                    "Не найден терминал «" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?") +
                    "» для межтерминальной диагностики.");
            }

            var payload = AgentJson.Serialize(new DeviceStatusRequest
            {
                MonitoringId = monitoringId,
                Probe = probe
            });

            // Messages use the kiosk's source terminal name first, then the resolved terminal's
            // name, then a fixed fallback.
            var peerName = kiosk.SourceTerminalName ?? terminal.Name ?? "другая касса";
            string raw;
            try
            {
                raw = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "DeviceStatus",
                    payload,
                    terminal);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Диагностика на кассе «" + peerName + "» не выполнена.",
                    ex);
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new InvalidOperationException(
                    "Касса «" + peerName + "» вернула пустой ответ диагностики.");
            }

            try
            {
                // If parsing yields null, an empty response is returned instead.
                return AgentJson.Deserialize<DeviceStatusResponse>(raw) ?? new DeviceStatusResponse();
            }
            catch (Exception jsonEx)
            {
                throw new InvalidOperationException(
                    "Касса «" + peerName + "» вернула непонятный ответ диагностики.",
                    jsonEx);
            }
        }
    }
}
