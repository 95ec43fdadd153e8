/*
 * Decides whether a registered kiosk's plugin is alive by combining two signals: whether its
 * plugin folder still exists on disk and whether the plugin answers a diagnostics ping on its
 * registered TCP endpoint. A ping answer makes the kiosk alive even if the folder is gone. The
 * folder state only shapes the message and the PluginPathMissing flag of a dead result, which
 * IsStaleGhost reads.
 */
using System.IO;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Проверка «живой ли» киоск для плагина.
    /// Призрак = каталог деплоя уже удалён, а в реестре ещё висит порт.
    /// </summary>
    internal static class KioskLiveness
    {
        public static Result Probe(RegisteredKioskSnapshot kiosk, int pingTimeoutMs = 2500)
        {
            if (kiosk == null)
                return Result.Dead("киоск не найден", pathMissing: false, noTcp: false);

            var pluginPath = (kiosk.PluginPath ?? string.Empty).Trim();
            // A blank plugin path does not count as missing; only a non-empty path whose directory
            // is absent does.
            var pathMissing = pluginPath.Length > 0 && !Directory.Exists(pluginPath);
            var endpoints = kiosk.Endpoints;
            var port = endpoints != null ? endpoints.TcpPort : null;
            var host = string.IsNullOrWhiteSpace(endpoints != null ? endpoints.TcpHost : null)
                ? "127.0.0.1"
                : endpoints.TcpHost.Trim();

            // Without a positive port no ping is attempted, and the result is dead with
            // NoTcpEndpoint set.
            if (!port.HasValue || port.Value <= 0)
            {
                if (pathMissing)
                    return Result.Dead("каталог плагина отсутствует, TCP не задан", pathMissing: true, noTcp: true);
                return Result.Dead("TCP port не задан в реестре", pathMissing: false, noTcp: true);
            }

            var ping = KioskPluginPingClient.Ping(host, port, pingTimeoutMs);
            if (ping.Success)
            {
                var msg = "plugin ping OK" + (ping.LatencyMs.HasValue ? " (" + ping.LatencyMs.Value + " мс)" : "");
                if (pathMissing)
                    msg += "; каталог плагина отсутствует на диске";
                // Result.Ok never sets PluginPathMissing, so a responding plugin whose folder was
                // deleted is not a ghost; the missing folder appears only in the message.
                return Result.Ok(msg, ping.LatencyMs);
            }

            if (pathMissing)
            {
                return Result.Dead(
                    "нет ответа плагина и каталога на диске — " + (ping.Message ?? "down"),
                    pathMissing: true,
                    noTcp: false);
            }

            return Result.Dead(ping.Message ?? "plugin ping failed", pathMissing: false, noTcp: false);
        }

        /// <summary>Запись в карточке есть, но плагин/каталог уже недоступны.</summary>
        public static bool IsStaleGhost(Result probe)
        {
            // Needs both a dead probe and a missing folder. A null probe, or a dead probe whose
            // folder still exists, is not a ghost.
            return probe != null && !probe.Alive && probe.PluginPathMissing;
        }

        public sealed class Result
        {
            public bool Alive { get; set; }

            public string Message { get; set; }

            public bool PluginPathMissing { get; set; }

            public bool NoTcpEndpoint { get; set; }

            public int? LatencyMs { get; set; }

            public static Result Ok(string message, int? latencyMs = null)
            {
                return new Result { Alive = true, Message = message ?? "OK", LatencyMs = latencyMs };
            }

            public static Result Dead(string message, bool pathMissing = false, bool noTcp = false)
            {
                return new Result
                {
                    Alive = false,
                    Message = message ?? "down",
                    PluginPathMissing = pathMissing,
                    NoTcpEndpoint = noTcp
                };
            }
        }
    }
}
