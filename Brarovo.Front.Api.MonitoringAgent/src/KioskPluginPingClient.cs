namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Проверка, отвечает ли плагин: diagnostics.ping по IPC плагина.
    /// </summary>
    internal static class KioskPluginPingClient
    {
        public static Result Ping(string tcpHost, int? tcpPort, int timeoutMs = 5000)
        {
            if (!tcpPort.HasValue || tcpPort.Value <= 0)
                return Result.Fail("tcpPort не задан.");

            var r = KioskTcpClient.Send(
                string.IsNullOrWhiteSpace(tcpHost) ? "127.0.0.1" : tcpHost.Trim(),
                tcpPort.Value,
                "diagnostics",
                "ping",
                null,
                timeoutMs);

            // When the transport returns no message, "OK" or "plugin down" is chosen from the
            // success flag.
            return new Result
            {
                Success = r.Success,
                Message = r.Message ?? (r.Success ? "OK" : "plugin down"),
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
                return new Result { Success = false, Message = message ?? "plugin_ping_failed" };
            }
        }
    }
}
