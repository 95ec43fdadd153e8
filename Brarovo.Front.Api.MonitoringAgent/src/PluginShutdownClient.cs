using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Перед Updater: попросить киоск-плагины освободить файлы deploy (TCP monitoring.shutdownForUpdate).</summary>
    internal static class PluginShutdownClient
    {
        public static void RequestKioskPlugins(KioskRegistry registry, Action<string> log)
        {
            if (registry == null)
                return;
            foreach (var kiosk in registry.ListAll())
            {
                var port = kiosk.Endpoints?.TcpPort;
                if (!port.HasValue || port.Value <= 0)
                    continue;
                var r = KioskTcpClient.Send(
                    kiosk.Endpoints.TcpHost,
                    port.Value,
                    "monitoring",
                    "shutdownForUpdate",
                    new { reason = "update" },
                    5000);
                log?.Invoke("Плагин " + (kiosk.Name ?? kiosk.MonitoringId) + ": shutdownForUpdate "
                    + (r.Success ? "OK" : "— " + r.Message));
            }
        }
    }
}
