/*
 * Asks the peer terminal that reported a kiosk to reboot itself by calling its RebootTerminal
 * operation with a JSON request, then turns the JSON reply into a RebootTerminalCommand.Result.
 */
using System;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Команда reboot на соседнюю кассу через межплагинный вызов (op=RebootTerminal).</summary>
    internal static class PeerRebootClient
    {
        /// <summary>
        /// Every failure throws InvalidOperationException: no terminal, a failed call, an empty
        /// reply or unparseable JSON. Transport and parse errors are kept as the inner exception. A
        /// parsed rejection comes back as Success = false, not as an exception.
        /// </summary>
        public static RebootTerminalCommand.Result Request(PeerKioskCollector.CollectedKiosk kiosk, LeadershipSnapshot snap, string selfUniqueId, int delaySeconds = 15)
        {
            if (kiosk == null) throw new ArgumentNullException("kiosk");
            // When the kiosk has no SourceTerminalId and the snapshot peers do not match its
            // uniqueId, this lookup calls ListKiosks on every other terminal, so it can be slow.
            var terminal = PeerTerminalResolver.TryResolve(kiosk, snap, selfUniqueId);
            if (terminal == null)
                throw new InvalidOperationException("Не найден терминал «" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?") + "» для перезагрузки.");

            // The kiosk's recorded desk name comes before the live terminal name, so error texts
            // match the kiosk list.
            var termName = kiosk.SourceTerminalName ?? terminal.Name ?? "другая касса";
            // The requested delay is sent to the peer; the peer's reply may report a different
            // one.
            var request = Core.AgentJson.Serialize(new { delaySeconds, reason = "panel peer reboot" });
            string response;
            try
            {
                response = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "RebootTerminal",
                    request,
                    terminal);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Перезагрузка кассы «" + termName + "» не выполнена.", ex);
            }

            if (string.IsNullOrWhiteSpace(response))
                throw new InvalidOperationException("Касса «" + termName + "» вернула пустой ответ на перезагрузку.");

            try
            {
                // A reply that is valid JSON but not an object, such as an array, also throws here
                // and is caught below.
                var root = JObject.Parse(response);
                // Missing fields fall back to defaults. For example, {"success":true} with the
                // default delay gives Success true, Message "Команда принята" and DelaySeconds 15,
                // while {} gives Success false and "Касса отклонила перезагрузку".
                return new RebootTerminalCommand.Result
                {
                    Success = root.Value<bool?>("success") ?? false,
                    Message = root.Value<string>("message") ?? (root.Value<bool?>("success") == true ? "Команда принята" : "Касса отклонила перезагрузку"),
                    DelaySeconds = root.Value<int?>("delaySeconds") ?? delaySeconds
                };
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Касса «" + termName + "» вернула непонятный ответ на перезагрузку.", ex);
            }
        }
    }
}
