/*
 * Holds, as compile-time constants, the name of a monitoring service, the names of the operations
 * it handles, and a numeric plugin module id. Each operation constant's value is its own
 * identifier spelled exactly. Keep the two the same when adding one.
 */
namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    internal static class MonitoringAgentOps
    {
        public const string ServiceName = "KioskMonitoringAgent";

        public const string RegisterKiosk = "RegisterKiosk";

        public const string GetLeadership = "GetLeadership";

        public const string ClaimLeadership = "ClaimLeadership";

        public const string ListKiosks = "ListKiosks";

        public const string DeviceStatus = "DeviceStatus";

        public const string RebootTerminal = "RebootTerminal";

        public const string RemoveKiosk = "RemoveKiosk";

        public const string ReportAlert = "ReportAlert";

        public const string ListIncidents = "ListIncidents";

        public const string GetKioskBlockStatus = "GetKioskBlockStatus";

        public const string SetKioskManualBlock = "SetKioskManualBlock";

        public const string AnnounceLeadership = "AnnounceLeadership";

        public const string NotifyShiftClosed = "NotifyShiftClosed";

        public const string EnsureApkOffer = "EnsureApkOffer";

        /// <summary>
        /// Because this is const, code that uses it gets the value built in, so a change reaches
        /// that code only when it is recompiled.
        /// </summary>
        public const int PluginModuleId = 21142018;
    }
}
