using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Диагностика кассы и её киосков: сервисы (SSP, интеграция, сканер — TCP до адресов киоска; ui —
    /// ping UI; host — процесс Front; agent) и по каждому киоску TCP плагина и UI. Без probe
    /// сетевые проверки не выполняются и их поля остаются null.
    /// </summary>
    internal static class DeviceStatusCommand
    {
        public static string BuildResult(KioskRegistry registry, string requestJson)
        {
            if (registry == null)
                throw new ArgumentNullException(nameof(registry));

            DeviceStatusRequest req;
            try
            {
                req = AgentJson.Deserialize<DeviceStatusRequest>(requestJson) ?? new DeviceStatusRequest();
            }
            catch
            {
                return AgentJson.Serialize(new DeviceStatusResponse { Success = false, Message = "Некорректный JSON запроса." });
            }

            var mid = (req.MonitoringId ?? string.Empty).Trim();
            var kiosks = registry.ListAll()
                .Where(k => mid.Length == 0 || string.Equals(k.MonitoringId, mid, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (mid.Length > 0 && kiosks.Count == 0)
                return AgentJson.Serialize(new DeviceStatusResponse { Success = false, Message = "Киоск не найден в локальном реестре." });

            var kioskRows = new List<DeviceKioskStatus>();
            foreach (var k in kiosks)
            {
                var row = new DeviceKioskStatus
                {
                    MonitoringId = k.MonitoringId,
                    KioskId = k.KioskId,
                    PluginVersion = k.PluginVersion
                };
                if (req.Probe)
                {
                    var host = string.IsNullOrWhiteSpace(k.Endpoints?.TcpHost) ? "127.0.0.1" : k.Endpoints.TcpHost;
                    row.TcpUp = LocalEndpointProbe.TryReachHostPort(host, k.Endpoints?.TcpPort) ?? false;
                    var ui = KioskPingUiClient.Ping(k.Endpoints?.TcpHost, k.Endpoints?.TcpPort, 5000, k.KioskId);
                    row.UiUp = ui.Success;
                    row.UiMessage = ui.Message;
                    row.UiLatencyMs = ui.LatencyMs;
                }

                kioskRows.Add(row);
            }

            var services = new List<DeviceServiceStatus>
            {
                ProbeUrl("ssp", req.Probe, kiosks.Select(k => k.Endpoints?.SspBaseUrl)),
                ProbeUrl("iiko", req.Probe, kiosks.Select(k => k.Endpoints?.IikoIntegrationBaseUrl)),
                ProbeUrl("scanner", req.Probe, kiosks.Select(k => k.Endpoints?.ScannerBaseUrl)),
                new DeviceServiceStatus
                {
                    Id = "ui",
                    Up = req.Probe && kioskRows.Count > 0 ? kioskRows.Any(r => r.UiUp == true) : (bool?)null
                },
                new DeviceServiceStatus { Id = "host", Up = LocalEndpointProbe.IsFrontHostRunning() },
                new DeviceServiceStatus { Id = "agent", Up = true }
            };

            return AgentJson.Serialize(new DeviceStatusResponse
            {
                Success = true,
                Message = "OK",
                Services = services,
                Kiosks = kioskRows
            });
        }

        /// <summary>Up = null: проверка выключена или ни у одного киоска нет такого адреса.</summary>
        private static DeviceServiceStatus ProbeUrl(string id, bool probe, IEnumerable<string> urls)
        {
            bool? up = null;
            if (probe)
            {
                foreach (var url in urls.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var reached = LocalEndpointProbe.TryReachUrl(url);
                    if (reached.HasValue)
                        up = (up ?? true) && reached.Value;
                }
            }

            return new DeviceServiceStatus { Id = id, Up = up };
        }
    }
}
