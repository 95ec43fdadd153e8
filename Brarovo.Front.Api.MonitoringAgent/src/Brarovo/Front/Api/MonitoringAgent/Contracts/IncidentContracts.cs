namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    /// <summary>ReportAlert от киоск-плагина или пересылка с другой кассы.</summary>
    internal sealed class ReportAlertRequest
    {
        public string EventType { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public string KioskName { get; set; }
        public bool? Active { get; set; }
        public string At { get; set; }
        public string DetailsJson { get; set; }
        public string SourceTerminalName { get; set; }
    }

    internal sealed class ListIncidentsRequest
    {
        public int? Limit { get; set; }
        public bool? ActiveOnly { get; set; }
        public string Since { get; set; }
        public string KioskId { get; set; }
        public string MonitoringId { get; set; }
    }

    internal sealed class IncidentDto
    {
        public long Id { get; set; }
        public string At { get; set; }
        public string EventType { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
        public string MonitoringId { get; set; }
        public string KioskId { get; set; }
        public string KioskName { get; set; }
        public bool Active { get; set; }
        public string ClearedAt { get; set; }
        public string SourceUniqueId { get; set; }
        public string SourceTerminalName { get; set; }
    }
}
