/*
 * Asks the terminal that reported a kiosk to drop it from its registry through the RemoveKiosk
 * external operation, with the target terminal found by PeerTerminalResolver. Every failure before
 * a parsed reply is raised as an exception: ArgumentNullException for a null kiosk, and otherwise
 * InvalidOperationException, wrapping the underlying exception where there is one. A parsed reply
 * is reduced to a boolean.
 */
using System;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Удаление киоска из реестра удалённого терминала через межплагинный вызов.</summary>
    internal static class PeerRemoveKioskClient
    {
        public static bool Request(
            PeerKioskCollector.CollectedKiosk kiosk,
            LeadershipSnapshot snap,
            string selfUniqueId)
        {
            if (kiosk == null) throw new ArgumentNullException("kiosk");
            // The monitoring id is required, and it is trimmed because it is the only field sent
            // to the remote terminal.
            var monitoringId = (kiosk.MonitoringId ?? string.Empty).Trim();
            if (monitoringId.Length == 0)
                throw new InvalidOperationException("У киоска нет monitoringId — удаление невозможно.");

            var terminal = PeerTerminalResolver.TryResolve(kiosk, snap, selfUniqueId);
            if (terminal == null)
                throw new InvalidOperationException("Не найден терминал «" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?") + "» для удаления из реестра.");

            var termName = kiosk.SourceTerminalName ?? terminal.Name ?? "другая касса";
            var request = Core.AgentJson.Serialize(new { monitoringId });
            string response;
            try
            {
                response = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "RemoveKiosk",
                    request,
                    terminal);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Удаление на кассе «" + termName + "» не выполнено.", ex);
            }

            if (string.IsNullOrWhiteSpace(response))
                throw new InvalidOperationException("Касса «" + termName + "» вернула пустой ответ на удаление.");

            try
            {
                var root = JObject.Parse(response);
                // Only an explicit true counts as success. A reply lacking the success field
                // returns false, whereas the collector treats a missing field as success.
                return root.Value<bool?>("success") ?? false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Касса «" + termName + "» вернула непонятный ответ на удаление.", ex);
            }
        }
    }
}
