using System;

namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    /// <summary>Тело RegisterKiosk от киоск-плагина.</summary>
    internal sealed class RegisterKioskRequest
    {
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public string Name { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationCrmId { get; set; }
        public string PluginVersion { get; set; }
        public string PluginPath { get; set; }
        public string UiPlatform { get; set; }
        public string SspBaseUrl { get; set; }
        public string IikoIntegrationBaseUrl { get; set; }
        public string ScannerBaseUrl { get; set; }
        public string TcpHost { get; set; }
        public int? TcpPort { get; set; }
    }

    internal sealed class RegisterKioskResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public bool IsNew { get; set; }
        public int KioskCount { get; set; }

        public static RegisterKioskResponse Ok(string monitoringId, string kioskId, bool isNew, int kioskCount)
        {
            return new RegisterKioskResponse
            {
                Success = true,
                Message = isNew ? "registered" : "updated",
                MonitoringId = monitoringId,
                KioskId = kioskId,
                IsNew = isNew,
                KioskCount = kioskCount
            };
        }

        public static RegisterKioskResponse Fail(string message)
        {
            return new RegisterKioskResponse { Success = false, Message = message ?? "error" };
        }
    }

    /// <summary>Адреса киоска, сохранённые при регистрации (endpoints_json).</summary>
    internal sealed class KioskEndpoints
    {
        public string SspBaseUrl { get; set; }
        public string IikoIntegrationBaseUrl { get; set; }
        public string ScannerBaseUrl { get; set; }
        public string TcpHost { get; set; }
        public int? TcpPort { get; set; }
    }

    /// <summary>Строка реестра registered_kiosks.</summary>
    internal sealed class RegisteredKioskSnapshot
    {
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public string Name { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationCrmId { get; set; }
        public string PluginVersion { get; set; }
        public string PluginPath { get; set; }
        public string UiPlatform { get; set; }
        public KioskEndpoints Endpoints { get; set; }
        public int CallerPluginModuleId { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    internal sealed class KioskBlockStatusRequest
    {
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
    }

    internal sealed class KioskBlockSetRequest
    {
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public bool Blocked { get; set; }
        public string Message { get; set; }
        public bool? ClearIncident { get; set; }
    }

    internal sealed class KioskBlockReasonDto
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    internal sealed class KioskBlockStatusDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool Blocked { get; set; }
        public bool ManualBlocked { get; set; }
        public bool IncidentBlocked { get; set; }
        public string Summary { get; set; }
        public KioskBlockReasonDto[] Reasons { get; set; }

        public static KioskBlockStatusDto Fail(string message)
        {
            return new KioskBlockStatusDto
            {
                Success = false,
                Message = message ?? "error",
                Summary = message ?? "error",
                Reasons = new KioskBlockReasonDto[0]
            };
        }
    }

    internal sealed class DeviceStatusRequest
    {
        public string MonitoringId { get; set; }

        /// <summary>false — без сетевых проверок: поля доступности остаются null.</summary>
        public bool Probe { get; set; } = true;
    }

    internal sealed class DeviceServiceStatus
    {
        public string Id { get; set; }
        public bool? Up { get; set; }
    }

    internal sealed class DeviceKioskStatus
    {
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public string PluginVersion { get; set; }
        public bool? TcpUp { get; set; }
        public bool? UiUp { get; set; }
        public string UiMessage { get; set; }
        public int? UiLatencyMs { get; set; }
    }

    internal sealed class DeviceStatusResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public System.Collections.Generic.List<DeviceServiceStatus> Services { get; set; }
        public System.Collections.Generic.List<DeviceKioskStatus> Kiosks { get; set; }
    }
}
