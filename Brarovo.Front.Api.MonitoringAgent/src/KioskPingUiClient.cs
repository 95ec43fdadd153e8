/*
 * Asks the self-service UI process, through the kiosk's TCP endpoint, whether it responds by
 * sending pingUi on the monitoring channel, then copies success, message and latency into its own
 * Result.
 */
namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Ping UI процесса «Кухня самообслуживания».
    /// </summary>
    internal static class KioskPingUiClient
    {
        public static Result Ping(string tcpHost, int? tcpPort, int timeoutMs = 5000, string kioskId = null)
        {
            // A null or non-positive port fails at once, without opening a connection.
            if (!tcpPort.HasValue || tcpPort.Value <= 0)
                return Result.Fail("tcpPort не задан (киоск ещё не регистрировался).");

            // The UI receives timeoutMs in the payload, while the TCP exchange gets 3000 ms more,
            // so the default 5000 gives 8000. A blank kioskId is sent as null.
            var r = KioskTcpClient.Send(
                string.IsNullOrWhiteSpace(tcpHost) ? "127.0.0.1" : tcpHost.Trim(),
                tcpPort.Value,
                "monitoring",
                "pingUi",
                new { timeoutMs, kioskId = string.IsNullOrWhiteSpace(kioskId) ? null : kioskId.Trim() },
                timeoutMs + 3000);

            return new Result
            {
                Success = r.Success,
                Message = r.Message ?? (r.Success ? "OK" : "UI down"),
                LatencyMs = r.LatencyMs
            };
        }

        public sealed class Result
        {
            public bool Success { get; set; }

            public string Message { get; set; }

            public int? LatencyMs { get; set; }

            public static Result Fail(string message)
            {
                return new Result { Success = false, Message = message ?? "ping_failed" };
            }
        }
    }
}
