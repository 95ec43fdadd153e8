/*
 * Sends block-status queries and manual block or unblock commands for a collected kiosk to the
 * terminal that reported it, using the KioskMonitoringAgent external operation on that terminal.
 * Both public methods build an anonymous request object and pass it to Call. Call resolves the
 * terminal through PeerTerminalResolver, serializes the request, and parses the JSON reply into a
 * KioskBlockStatusDto. A null kiosk throws; every other failure (unresolved terminal, call
 * exception, blank or unparsable reply) comes back as a failed DTO with a readable message.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Блок/разблок киоска на удалённой кассе (op=GetKioskBlockStatus/SetKioskManualBlock).</summary>
    internal static class PeerKioskBlockClient
    {
        public static KioskBlockStatusDto GetStatus(PeerKioskCollector.CollectedKiosk kiosk, LeadershipSnapshot snap, string selfUniqueId)
        {
            return Call(kiosk, snap, selfUniqueId, "GetKioskBlockStatus",
                new { monitoringId = kiosk.MonitoringId, kioskId = kiosk.KioskId });
        }

        public static KioskBlockStatusDto SetManual(PeerKioskCollector.CollectedKiosk kiosk, LeadershipSnapshot snap, string selfUniqueId, bool blocked, string message, bool clearIncident)
        {
            return Call(kiosk, snap, selfUniqueId, "SetKioskManualBlock",
                new { monitoringId = kiosk.MonitoringId, kioskId = kiosk.KioskId, blocked, message, clearIncident });
        }

        private static KioskBlockStatusDto Call(PeerKioskCollector.CollectedKiosk kiosk, LeadershipSnapshot snap, string selfUniqueId, string operation, object request)
        {
            if (kiosk == null) throw new ArgumentNullException("kiosk");
            ITerminal terminal = PeerTerminalResolver.TryResolve(kiosk, snap, selfUniqueId);
            if (terminal == null)
                return KioskBlockStatusDto.Fail("Не найден терминал «" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?") + "» для блокировки киоска.");

            // The kiosk's SourceTerminalName is preferred over the resolved terminal's Name, so
            // messages use the same label the collector showed.
            string termName = kiosk.SourceTerminalName ?? terminal.Name ?? "другая касса";
            string response;
            try
            {
                response = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    operation,
                    Core.AgentJson.Serialize(request),
                    terminal);
            }
            catch (Exception ex)
            {
                // The exception text is cut to 120 characters so the failure message stays short.
                return KioskBlockStatusDto.Fail("Команда блокировки на кассе «" + termName + "» не выполнена: " + Truncate(ex.Message, 120));
            }

            if (string.IsNullOrWhiteSpace(response))
                return KioskBlockStatusDto.Fail("Касса «" + termName + "» вернула пустой ответ блокировки.");

            try
            {
                // A reply that deserializes to null, such as the JSON literal null, also becomes a
                // failed DTO, so callers never receive null.
                return Core.AgentJson.Deserialize<KioskBlockStatusDto>(response) ?? KioskBlockStatusDto.Fail("Пустой ответ");
            }
            catch (Exception ex)
            {
                return KioskBlockStatusDto.Fail("Касса «" + termName + "» вернула непонятный ответ блокировки: " + Truncate(ex.Message, 80));
            }
        }

        /// <summary>
        /// Trims the text and, if it is still longer than max, keeps the first max characters and
        /// appends an ellipsis. For example, a 130-character message with max 120 becomes 121
        /// characters. Null yields an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            s = (s ?? string.Empty).Trim();
            if (s.Length <= max) return s;
            return s.Substring(0, max) + "…";
        }
    }
}
