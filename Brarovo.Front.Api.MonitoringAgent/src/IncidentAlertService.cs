/*
 * Handles alert reports and incident-list requests that arrive as plugin operations. The caller's
 * plugin name and module id decide the path. An agent caller is treated as a peer, and its report
 * is never stored; on the leader it may raise an iiko notification. A trusted kiosk caller's
 * report is stored, logged and possibly notified, and on a non-leader node error and warning
 * alerts are also forwarded to the leader terminal. Leadership is read fresh from the leadership
 * store on each check. Severity strings pass through IncidentSeverity, where anything unrecognised
 * counts as error.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Приём ReportAlert с киоск-плагина (тот же процесс) и межузелки с peer.
    /// </summary>
    internal sealed class IncidentAlertService
    {
        private readonly IncidentStore _store;
        private readonly ClusterLeadershipStore _leadership;
        private readonly AgentSettingsStore _settings;
        /// <summary>
        /// Not checked for null in the constructor, so every write to it goes through a
        /// null-conditional call.
        /// </summary>
        private readonly AgentLogStore _logs;
        /// <summary>
        /// Invoked on every use rather than cached, so each response carries whatever id the
        /// delegate returns at that moment.
        /// </summary>
        private readonly Func<string> _uniqueId;

        public IncidentAlertService(
            IncidentStore store,
            ClusterLeadershipStore leadership,
            AgentSettingsStore settings,
            AgentLogStore logs,
            Func<string> uniqueId)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _leadership = leadership ?? throw new ArgumentNullException("leadership");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _logs = logs;
            _uniqueId = uniqueId ?? throw new ArgumentNullException("uniqueId");
        }

        public bool IsNotifyIikoEnabled()
        {
            // True is passed as the default, so notifications are on until the setting is
            // explicitly stored as false.
            return _settings.GetBool("notifyIikoOnLeader", true);
        }

        public void SetNotifyIikoEnabled(bool enabled)
        {
            _settings.SetBool("notifyIikoOnLeader", enabled);
        }

        /// <summary>
        /// A missing snapshot or a blank role counts as "not leader". The role comparison ignores
        /// case, so "Leader" also qualifies.
        /// </summary>
        public bool IsLeader()
        {
            LeadershipSnapshot leadership = _leadership.Get();
            if (leadership == null || string.IsNullOrWhiteSpace(leadership.Role))
            {
                return false;
            }

            return string.Equals(leadership.Role, "leader", StringComparison.OrdinalIgnoreCase);
        }

        public string HandleReportAlert(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            // Both checks are evaluated up front. A caller that passes both is routed as an agent
            // (peer) below, not as a kiosk.
            bool agentCaller = AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId);
            bool kioskCaller = AgentSecurity.IsTrustedKioskRegistrar(callerPluginName, callerPluginModuleId);
            if (!agentCaller && !kioskCaller)
            {
                PluginContext.Log.Warn("MonitoringAgent: ReportAlert отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return Fail("Нет доступа.");
            }

            ReportAlertRequest req = ParseRequest(requestJson);
            // Blank or unparsable JSON makes ParseRequest return null, so it gets the same "empty
            // alert" reply as a report with a blank message.
            if (req == null || string.IsNullOrWhiteSpace(req.Message))
            {
                return Fail("Пустой алерт.");
            }

            // Agent identity takes precedence. Such a report goes to the peer path even if the
            // caller would also qualify as a kiosk registrar.
            if (agentCaller)
            {
                return HandlePeerReport(req);
            }

            return HandleLocalKioskReport(req);
        }

        /// <summary>
        /// Unlike ReportAlert, only the monitoring agent itself may list incidents; kiosk
        /// registrars are refused.
        /// </summary>
        public string HandleListIncidents(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsMonitoringAgentCaller(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: ListIncidents отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return Fail("Нет доступа.");
            }

            // These defaults apply when the request is empty or fails to deserialize, because the
            // catch below swallows the error. The store then clamps the limit: a value of 0 or
            // less becomes 100, and anything above 500 becomes 500.
            int limit = 100;
            bool activeOnly = false;
            string since = null;
            string kioskId = null;
            string monitoringId = null;
            try
            {
                ListIncidentsRequest req = AgentJson.Deserialize<ListIncidentsRequest>(requestJson ?? string.Empty);
                if (req != null)
                {
                    if (req.Limit.HasValue)
                    {
                        limit = req.Limit.Value;
                    }

                    // ActiveOnly is nullable, and only an explicit true enables the filter.
                    activeOnly = req.ActiveOnly == true;
                    since = req.Since;
                    kioskId = req.KioskId;
                    monitoringId = req.MonitoringId;
                }
            }
            catch
            {
                // дефолт
            }

            HostIdentity host = HostIdentity.Capture();
            System.Collections.Generic.IReadOnlyList<IncidentDto> items =
                _store.List(limit, activeOnly, since, kioskId, monitoringId);
            // Identifies the responding node (unique id, terminal id and name) alongside the rows,
            // so a caller collecting lists from several nodes can tell them apart.
            return AgentJson.Serialize(new
            {
                success = true,
                uniqueId = _uniqueId(),
                terminalId = host.TerminalId,
                terminalName = host.TerminalName,
                incidents = items
            });
        }

        /// <summary>
        /// A peer report is acknowledged with success=true even on a non-leader; stored and
        /// notified are then false.
        /// </summary>
        private string HandlePeerReport(ReportAlertRequest req)
        {
            if (!IsLeader())
            {
                PluginContext.Log.Warn("MonitoringAgent: ReportAlert от peer на не-лидере — ignore");
                return AgentJson.Serialize(new { success = true, stored = false, notified = false });
            }

            bool notified = TryNotifyIiko(req);

            return AgentJson.Serialize(new { success = true, stored = false, notified = notified });
        }

        /// <summary>
        /// Steps run in a fixed order: store, log, notify, then forward. The inserted id is
        /// returned even if forwarding fails, because ForwardToLeader logs and swallows call
        /// errors.
        /// </summary>
        private string HandleLocalKioskReport(ReportAlertRequest req)
        {
            HostIdentity host = HostIdentity.Capture();
            string selfUnique = _uniqueId() ?? string.Empty;

            // Falls back to "локально" when the host has no terminal name.
            long id = _store.Insert(req, selfUnique, host.TerminalName ?? "локально");
            // The log level is "error" only when the normalised severity is error. Warnings and
            // info entries are both logged as "warn".
            _logs?.Write("incident", Trunc(req.Message, 200), req.MonitoringId,
                IncidentSeverity.Normalize(req.Severity) == IncidentSeverity.Error
                    ? "error" : "warn",
                AgentJson.Serialize(new { id, eventType = req.EventType, kioskId = req.KioskId }));

            // The local notification is attempted on every node, leader or not, subject to the
            // setting and the severity.
            bool notified = TryNotifyIiko(req);

            // На не-лидере — форвардим лидеру также error и warning.
            if (!IsLeader() && IncidentSeverity.IsUserAlert(req.Severity))
            {
                // Info-level reports stay local and are not forwarded.
                ForwardToLeader(req, selfUnique, host);
            }

            return AgentJson.Serialize(new { success = true, stored = true, id = id, notified = notified });
        }

        /// <summary>
        /// Two gates apply: the notify setting and a user-alert severity. Info reports and disabled
        /// notifications return false without calling the notifier.
        /// </summary>
        private bool TryNotifyIiko(ReportAlertRequest req)
        {
            if (!IsNotifyIikoEnabled())
            {
                return false;
            }

            if (!IncidentSeverity.IsUserAlert(req.Severity))
            {
                return false;
            }

            string title = BuildNotifyTitle(req);
            return FrontIikoNotifier.Show(req.Severity, title, req.Message);
        }

        /// <summary>
        /// Worked example: KioskName "K3" with SourceTerminalName "POS-1" gives "K3 · POS-1". A
        /// blank KioskName with "POS-1" gives "POS-1", with no suffix because the names are equal.
        /// Both blank gives "Киоск".
        /// </summary>
        private static string BuildNotifyTitle(ReportAlertRequest req)
        {
            string kiosk = string.IsNullOrWhiteSpace(req.KioskName)
                ? (string.IsNullOrWhiteSpace(req.SourceTerminalName) ? "Киоск" : req.SourceTerminalName.Trim())
                : req.KioskName.Trim();
            if (!string.IsNullOrWhiteSpace(req.SourceTerminalName)
                && !string.Equals(kiosk, req.SourceTerminalName, StringComparison.OrdinalIgnoreCase))
            {
                kiosk = kiosk + " · " + req.SourceTerminalName.Trim();
            }

            return kiosk;
        }

        /// <summary>
        /// Skips the forward silently, or with a log warning, when no leader terminal id is known,
        /// when this host is the leader, or when the leader terminal cannot be resolved.
        /// </summary>
        private void ForwardToLeader(ReportAlertRequest req, string selfUnique, HostIdentity host)
        {
            LeadershipSnapshot leadership = _leadership.Get();
            string target = (leadership == null ? string.Empty : (leadership.LeaderTerminalId ?? string.Empty)).Trim();
            if (target.Length == 0)
            {
                PluginContext.Log.Warn("MonitoringAgent: ReportAlert — нет leaderTerminalId, форвард пропущен");
                return;
            }

            string hostTerm = (host.TerminalId ?? string.Empty).Trim();
            // Stops a node from forwarding to itself when its own terminal id matches the leader's
            // (ignoring case).
            if (hostTerm.Length > 0 && string.Equals(hostTerm, target, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Brarovo.Front.Api.Data.Organization.ITerminal leaderTerminal =
                PeerTerminalResolver.TryResolveByTerminalId(target);
            if (leaderTerminal == null)
            {
                return;
            }

            // Active defaults to true when the report omits it. The source terminal name prefers
            // this host's name over the name given in the report.
            var forward = new
            {
                eventType = req.EventType,
                severity = IncidentSeverity.Normalize(req.Severity),
                message = req.Message,
                monitoringId = req.MonitoringId,
                kioskId = req.KioskId,
                kioskName = req.KioskName,
                active = req.Active ?? true,
                at = req.At,
                detailsJson = req.DetailsJson,
                sourceUniqueId = selfUnique,
                sourceTerminalName = host.TerminalName ?? req.SourceTerminalName
            };

            string payload = AgentJson.Serialize(forward);
            try
            {
                // Delivered to the leader as the same "ReportAlert" operation, so on the receiving
                // side it enters HandleReportAlert.
                PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "ReportAlert",
                    payload,
                    leaderTerminal);
            }
            catch (Exception ex)
            {
                // Forward failures are only logged; the local report still succeeds.
                PluginContext.Log.Warn("MonitoringAgent: ReportAlert forward: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for blank input or JSON that fails to deserialize; callers treat null as an
        /// empty alert.
        /// </summary>
        private static ReportAlertRequest ParseRequest(string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson))
            {
                return null;
            }

            try
            {
                return AgentJson.Deserialize<ReportAlertRequest>(requestJson);
            }
            catch
            {
                return null;
            }
        }

        private static string Fail(string message)
        {
            return AgentJson.Serialize(new { success = false, message = message ?? "error" });
        }

        /// <summary>
        /// Null becomes an empty string; longer text is cut to the first max characters.
        /// </summary>
        private static string Trunc(string v, int max)
        {
            if (v == null)
            {
                return string.Empty;
            }

            return v.Length <= max ? v : v.Substring(0, max);
        }
    }

    /// <summary>
    /// Maps free-form severity text to three canonical values, used both for storage and for alert
    /// decisions.
    /// </summary>
    internal static class IncidentSeverity
    {
        public const string Error = "error";
        public const string Warning = "warning";
        public const string Info = "info";

        /// <summary>
        /// Worked examples: " WARN " becomes "warning", "Information" becomes "info", and null, ""
        /// or "critical" become "error".
        /// </summary>
        public static string Normalize(string severity)
        {
            string s = (severity ?? string.Empty).Trim().ToLowerInvariant();
            if (s == Warning || s == "warn")
            {
                return Warning;
            }

            if (s == Info || s == "information")
            {
                return Info;
            }

            return Error;
        }

        /// <summary>
        /// Only "info" (after normalisation) is not a user alert, so unknown severities do raise
        /// alerts.
        /// </summary>
        public static bool IsUserAlert(string severity)
        {
            string s = Normalize(severity);
            return s == Error || s == Warning;
        }
    }
}
