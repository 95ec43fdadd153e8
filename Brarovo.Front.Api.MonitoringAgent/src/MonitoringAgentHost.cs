/*
 * Builds the monitoring agent and connects its parts. The private constructor creates the
 * database, builds the stores on one connection string and passes them to the alert, update,
 * self-update, leadership, remote-session and cloud-sync components. Start then registers the
 * external operations, starts the cloud loop and runs the restore steps. The internal methods
 * serve the UI: each kiosk action goes either to the local registry or, for a kiosk registered on
 * another terminal, to a peer client that uses the current leadership snapshot and this agent's
 * UniqueId. Dispose stops remote sessions, then the cloud loop, then disposes the operation
 * handles kept in _ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.MonitoringAgent.Core.Remote;
using Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal sealed class MonitoringAgentHost : IDisposable
    {
        /// <summary>
        /// Holds the handle returned by each RegisterExternalOperation call; Dispose disposes every
        /// entry and then empties the list.
        /// </summary>
        private readonly List<IDisposable> _ops = new List<IDisposable>();
        private readonly string _connectionString;
        private readonly KioskRegistry _registry;
        private readonly AgentLogStore _logs;
        private readonly AgentSettingsStore _settings;
        private readonly ClusterLeadershipStore _leadership;
        private readonly LeadershipOpsHandler _leadershipOps;
        private readonly UpdateJobCoordinator _updates;
        private readonly AgentSelfUpdater _selfUpdate;
        private readonly CloudSyncLoop _cloudLoop;
        private readonly IncidentStore _incidents;
        private readonly IncidentAlertService _alerts;
        private readonly RemoteSessionManager _remote;

        private MonitoringAgentHost()
        {
            _connectionString = AgentDatabase.DefaultConnectionString;
            // The database is created before any store is built, because every store below is
            // given this same connection string.
            AgentDatabase.EnsureCreated(_connectionString);
            _registry = new KioskRegistry(_connectionString);
            _logs = new AgentLogStore(_connectionString);
            _settings = new AgentSettingsStore(_connectionString);
            // Leadership state is kept through the settings store, not through a connection of its
            // own.
            _leadership = new ClusterLeadershipStore(_settings);
            _incidents = new IncidentStore(_connectionString);
            // UniqueId is passed as a delegate, so the alert service gets it from the property
            // each time it needs it, not as a value fixed at construction.
            _alerts = new IncidentAlertService(
                _incidents,
                _leadership,
                _settings,
                _logs,
                () => UniqueId);
            _updates = new UpdateJobCoordinator(_registry, _logs, _settings);
            // The self-updater gets a delegate that lists the plugin folders of registered kiosks
            // when it is called. Blank paths, paths whose folder does not exist and
            // case-insensitive duplicates are skipped, so kiosks with PluginPath "D:\Kiosk" and
            // "d:\kiosk " give one entry.
            _selfUpdate = new AgentSelfUpdater(
                _logs,
                () =>
                {
                    var acc = new List<string>();
                    foreach (var k in _registry.ListAll())
                    {
                        // A null PluginPath becomes an empty string, and the length check then
                        // drops it.
                        var p = (k.PluginPath ?? string.Empty).Trim();
                        if (p.Length == 0 || !Directory.Exists(p))
                        {
                            continue;
                        }

                        // The first spelling seen is the one kept; later paths that differ only in
                        // letter case are skipped.
                        if (acc.Contains(p, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        acc.Add(p);
                    }

                    return acc;
                });
            // The options are loaded once and shared by the leadership handler, the remote session
            // manager and the cloud loop.
            var opts = AgentCloudOptions.Load();
            _leadershipOps = new LeadershipOpsHandler(_settings, _leadership, _registry, _logs, opts);
            _remote = new RemoteSessionManager(
                _logs,
                opts.RemoteAccessEnabled,
                opts.BaseUrl,
                opts.RemoteAccessAllowedHosts,
                new RemoteHostLauncher(),
                opts.RemoteAccessStandbyHours);
            // This log write has no try/catch, so an exception from the log store here ends
            // construction.
            _logs.Write("remote_session", "удалённый доступ " + (opts.RemoteAccessEnabled ? "включён" : "выключен (RemoteAccessEnabled)"));
            // The cloud loop is built last because it takes most of the components above; it does
            // not run until Start calls _cloudLoop.Start.
            _cloudLoop = new CloudSyncLoop(
                opts,
                _settings,
                _logs,
                _registry,
                _leadership,
                _updates,
                _remote,
                _selfUpdate);
        }

        /// <summary>
        /// Startup order: the provider is registered before construction, because the constructor
        /// creates the database. Operations are registered before the cloud loop starts. The start
        /// log, the update resume and the APK restore are each wrapped, so a failure there only
        /// logs a warning and startup goes on.
        /// </summary>
        public static MonitoringAgentHost Start()
        {
            AgentDatabase.EnsureSqliteProvider();
            var host = new MonitoringAgentHost();
            host.RegisterOperations();

            // A failure writing to the agent log store is reported to the plugin log only.
            try
            {
                host._logs.Write("agent_start", "MonitoringAgent запущен");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: start log skipped: " + ex.Message);
            }

            host._cloudLoop.Start();
            try
            {
                // Resuming an update job after the Updater is best-effort; an exception is logged
                // as a warning.
                host._updates.TryStartResumeAfterUpdater();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: update resume after Updater: " + ex.Message);
            }

            try
            {
                // When an earlier APK offer is restored, the Android kiosks in the registry are
                // signalled again. The count is logged, with the public URL if one is set.
                if (ApkOfferRuntime.TryRestore())
                {
                    var resignaled = ApkOfferRuntime.ResignalAndroidTargets(host._registry);
                    PluginContext.Log.Info(
                        "MonitoringAgent: apk-offer restored" +
                        (string.IsNullOrEmpty(ApkOfferRuntime.PublicUrl) ? "" : " url=" + ApkOfferRuntime.PublicUrl) +
                        ", resignaled=" + resignaled);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: apk-offer restore: " + ex.Message);
            }

            // The final line reports the database path, the data directory and the current kiosk
            // count.
            PluginContext.Log.Info(string.Format(
                "MonitoringAgent: started. service=KioskMonitoringAgent, op=RegisterKiosk, db={0}, " +
                "dataDir={1}, kiosks={2}",
                AgentDatabase.DefaultDbPath,
                AgentDatabase.DefaultDataDirectory,
                host._registry.Count));

            return host;
        }

        internal int KioskCount
        {
            get { return _registry.Count; }
        }

        /// <summary>
        /// Evaluated again on every read through AgentCloudOptions.EnsureUniqueId with the settings
        /// store.
        /// </summary>
        internal string UniqueId
        {
            get { return AgentCloudOptions.EnsureUniqueId(_settings); }
        }

        /// <summary>Срез главенства для UI.</summary>
        internal LeadershipSnapshot GetLeadershipSnapshot()
        {
            return _leadership.Get();
        }

        internal bool TryApplyLeadership(LeadershipSnapshot snap)
        {
            return _leadership.Apply(snap);
        }

        internal IReadOnlyList<RegisteredKioskSnapshot> ListLocalKiosks()
        {
            return _registry.ListAll();
        }

        internal RegisteredKioskSnapshot TryGetLocalKiosk(string monitoringId)
        {
            return _registry.TryGet(monitoringId);
        }

        /// <summary>
        /// An id not found in the registry returns a Dead result with both flags false, and no
        /// probe is run.
        /// </summary>
        internal KioskLiveness.Result ProbeLocalKiosk(string monitoringId, int pingTimeoutMs = 2500)
        {
            var found = _registry.TryGet(monitoringId);
            if (found == null)
            {
                return KioskLiveness.Result.Dead("нет в локальном реестре агента", false, false);
            }

            return KioskLiveness.Probe(found, pingTimeoutMs);
        }

        /// <summary>Диагностика устройства для локального киоска.</summary>
        internal DeviceStatusResponse GetDeviceStatus(string monitoringId = null, bool probe = true)
        {
            // A blank id becomes null and any other id is trimmed. The request is serialised and
            // passed to DeviceStatusCommand.BuildResult, and its JSON result is parsed back; a
            // null parse gives an empty response.
            var req = new DeviceStatusRequest
            {
                MonitoringId = string.IsNullOrWhiteSpace(monitoringId) ? null : monitoringId.Trim(),
                Probe = probe
            };
            var raw = DeviceStatusCommand.BuildResult(_registry, AgentJson.Serialize(req));
            return AgentJson.Deserialize<DeviceStatusResponse>(raw) ?? new DeviceStatusResponse();
        }

        /// <summary>
        /// Диагностика устройства для киоска из реестра enterprise (локально или на другом терминале HQ).
        /// </summary>
        internal DeviceStatusResponse GetDeviceStatusForKiosk(PeerKioskCollector.CollectedKiosk kiosk, bool probe = true)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            // A local kiosk is diagnosed in-process. Any other kiosk goes to
            // PeerDeviceStatusClient, which resolves its terminal from the leadership snapshot.
            if (kiosk.Local)
            {
                return GetDeviceStatus(kiosk.MonitoringId, probe);
            }

            return PeerDeviceStatusClient.Query(kiosk, _leadership.Get(), UniqueId, probe);
        }

        internal KioskBlockStatusDto GetBlockStatusForKiosk(PeerKioskCollector.CollectedKiosk kiosk)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            // Uses the same local/peer split as GetDeviceStatusForKiosk, here for block status.
            if (kiosk.Local)
            {
                return KioskBlockCommand.GetStatus(_registry, kiosk.MonitoringId, kiosk.KioskId);
            }

            return PeerKioskBlockClient.GetStatus(kiosk, _leadership.Get(), UniqueId);
        }

        internal KioskBlockStatusDto SetManualBlockForKiosk(
            PeerKioskCollector.CollectedKiosk kiosk,
            bool blocked,
            string message = null,
            bool clearIncidentOnUnblock = true)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            // Both paths receive the same blocked, message and clearIncidentOnUnblock values
            // unchanged.
            if (kiosk.Local)
            {
                return KioskBlockCommand.SetManual(
                    _registry,
                    kiosk.MonitoringId,
                    kiosk.KioskId,
                    blocked,
                    message,
                    clearIncidentOnUnblock);
            }

            return PeerKioskBlockClient.SetManual(
                kiosk,
                _leadership.Get(),
                UniqueId,
                blocked,
                message,
                clearIncidentOnUnblock);
        }

        /// <summary>Перезагрузка ПК: локально или на другом терминале.</summary>
        internal RebootTerminalCommand.Result RequestRebootForKiosk(PeerKioskCollector.CollectedKiosk kiosk, int delaySeconds = 15)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            RebootTerminalCommand.Result result;
            string scope;
            if (kiosk.Local)
            {
                scope = "local";
                result = RebootTerminalCommand.Schedule(delaySeconds, "panel local reboot");
            }
            else
            {
                // The label prefers the source terminal name, then its unique id, then "?"; it is
                // used only in the log entry.
                scope = "peer:" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?");
                result = PeerRebootClient.Request(kiosk, _leadership.Get(), UniqueId, delaySeconds);
            }

            try
            {
                // OK is written only for a non-null successful result, so a null result logs FAIL
                // with an empty message. Any logging error is swallowed and the result is still
                // returned.
                _logs.Write(
                    "reboot",
                    scope + " " + (result != null && result.Success ? "OK" : "FAIL") + ": " + result?.Message);
            }
            catch
            {
                // журнал не обязателен
            }

            return result;
        }

        internal bool IsNotifyIikoEnabled()
        {
            return _alerts.IsNotifyIikoEnabled();
        }

        internal void SetNotifyIikoEnabled(bool enabled)
        {
            _alerts.SetNotifyIikoEnabled(enabled);
        }

        internal bool IsLeader()
        {
            return _alerts.IsLeader();
        }

        /// <summary>Все инциденты HQ: локально + с Front-peers (главный агент).</summary>
        internal List<IncidentDto> CollectEnterpriseIncidents(
            int limit = IncidentStore.DefaultListLimit,
            bool activeOnly = false,
            string kioskId = null,
            string monitoringId = null)
        {
            // A zero or negative limit falls back to IncidentStore.DefaultListLimit.
            if (limit <= 0)
            {
                limit = IncidentStore.DefaultListLimit;
            }

            var kid = (kioskId ?? string.Empty).Trim();
            var mid = (monitoringId ?? string.Empty).Trim();
            // filtered is true when either id is non-blank after trimming.
            var filtered = kid.Length > 0 || mid.Length > 0;

            var acc = new List<IncidentDto>(_incidents.List(limit, activeOnly, null, kid, mid));
            // Only the leader adds peer incidents. A peer failure is logged, and the local rows
            // are still returned.
            if (IsLeader())
            {
                try
                {
                    // С Front-peers фильтруем на их стороне.
                    var peerFetch = Math.Min(limit, 80);
                    // An unfiltered call sends null ids, not empty strings.
                    var peerRows = PeerIncidentClient.CollectFromPeers(
                        _leadership.Get(),
                        UniqueId,
                        peerFetch,
                        filtered ? kid : null,
                        filtered ? mid : null);
                    if (peerRows != null && peerRows.Count > 0)
                    {
                        acc.AddRange(peerRows);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("MonitoringAgent: collect incidents: " + ex.Message);
                }
            }

            // At is compared as ordinal text, descending. A null entry or null At counts as an
            // empty string, so it sorts after every non-empty value.
            IEnumerable<IncidentDto> merged = acc.OrderByDescending(i => i?.At ?? string.Empty, StringComparer.Ordinal);
            // The filter runs again after the merge because peer rows are appended without a local
            // check. A row matches if its trimmed kiosk id or monitoring id equals the requested
            // one, ignoring case. Null rows are dropped only on this filtered path.
            if (filtered)
            {
                merged = merged.Where(i =>
                    i != null &&
                    ((kid.Length > 0 &&
                      !string.IsNullOrWhiteSpace(i.KioskId) &&
                      string.Equals(i.KioskId.Trim(), kid, StringComparison.OrdinalIgnoreCase))
                     ||
                     (mid.Length > 0 &&
                      !string.IsNullOrWhiteSpace(i.MonitoringId) &&
                      string.Equals(i.MonitoringId.Trim(), mid, StringComparison.OrdinalIgnoreCase))));
            }

            // With limit 50, 30 local rows and two peers returning 50 each, the 50 newest of 130
            // rows are kept.
            var capped = merged.Take(Math.Max(1, limit));

            return capped.ToList();
        }

        internal bool TryRemoveLocalKiosk(string monitoringId)
        {
            // After a removal, the log write and the sync request share one try block, so a
            // failing log write also skips the sync request. The method still returns true.
            var removed = _registry.TryRemove(monitoringId);
            if (removed)
            {
                try
                {
                    _logs.Write("kiosk_removed", "Удалён из реестра: " + monitoringId);
                    _cloudLoop.RequestKioskSyncSoon();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("MonitoringAgent: remove log/sync: " + ex.Message);
                }
            }

            return removed;
        }

        /// <summary>
        /// Удалить киоск из реестра: локально или на другом терминале, где сохранена регистрация.
        /// </summary>
        internal bool TryRemoveKiosk(PeerKioskCollector.CollectedKiosk kiosk)
        {
            if (kiosk == null)
            {
                throw new ArgumentNullException(nameof(kiosk));
            }

            if (kiosk.Local)
            {
                return TryRemoveLocalKiosk(kiosk.MonitoringId);
            }

            // A peer removal is logged as OK or MISS with the source terminal; a logging error is
            // ignored.
            var removed = PeerRemoveKioskClient.Request(kiosk, _leadership.Get(), UniqueId);
            try
            {
                _logs.Write(
                    "kiosk_removed",
                    "peer:" + (kiosk.SourceTerminalName ?? kiosk.SourceUniqueId ?? "?") +
                    (removed ? " OK " : " MISS ") + kiosk.MonitoringId);
            }
            catch
            {
                // не критично
            }

            return removed;
        }

        /// <summary>Снять призраков локального реестра.</summary>
        internal int PruneStaleLocalKiosks()
        {
            // Each registered kiosk is probed with an 800 ms timeout and removed only if the probe
            // marks it as a stale ghost. Removal goes through TryRemoveLocalKiosk, so it also logs
            // and requests a sync. The count covers only kiosks actually removed.
            var removed = 0;
            foreach (var k in _registry.ListAll())
            {
                var liv = KioskLiveness.Probe(k, 800);
                if (!KioskLiveness.IsStaleGhost(liv))
                {
                    continue;
                }

                if (TryRemoveLocalKiosk(k.MonitoringId))
                {
                    removed++;
                }
            }

            return removed;
        }

        internal PeerKioskCollector.CollectResult CollectEnterpriseKiosks()
        {
            // Passes this host, so the collector can read local kiosks along with the peers in the
            // snapshot.
            return PeerKioskCollector.Collect(this, _leadership.Get());
        }

        /// <summary>
        /// Claims leadership for this agent by sending its UniqueId to the same handler used for
        /// remote claims, with the source marked as front-ui.
        /// </summary>
        internal string ClaimSelfAsMainAgent()
        {
            var req = AgentJson.Serialize(new { leaderUniqueId = UniqueId });
            return _leadershipOps.HandleClaimLeadership(req, "front-ui", 0);
        }

        /// <summary>
        /// Sends a clear request through the same claim handler, with the source marked as
        /// front-ui.
        /// </summary>
        internal string ClearMainAgent()
        {
            return _leadershipOps.HandleClaimLeadership(
                AgentJson.Serialize(new { clear = true }),
                "front-ui",
                0);
        }

        /// <summary>
        /// Registers every external operation under the KioskMonitoringAgent service. Each lambda
        /// passes the three tuple items of its argument to a handler, and each returned handle goes
        /// into _ops for Dispose.
        /// </summary>
        private void RegisterOperations()
        {
            // A successful RegisterKiosk can ask the cloud loop for an early kiosk sync through
            // this callback.
            var registerHandler = new RegisterKioskHandler(_registry, _logs, () => _cloudLoop.RequestKioskSyncSoon());

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "RegisterKiosk",
                args => registerHandler.Handle(args.Item1, args.Item2, args.Item3)));

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "GetLeadership",
                args => _leadershipOps.HandleGetLeadership(args.Item1, args.Item2, args.Item3)));

            var listKiosks = new ListKiosksHandler(_registry, _settings);
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "ListKiosks",
                args => listKiosks.Handle(args.Item1, args.Item2, args.Item3)));

            var deviceStatus = new DeviceStatusHandler(_registry);
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "DeviceStatus",
                args => deviceStatus.Handle(args.Item1, args.Item2, args.Item3)));

            var rebootTerminal = new RebootTerminalHandler();
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "RebootTerminal",
                args => rebootTerminal.Handle(args.Item1, args.Item2, args.Item3)));

            // RemoveKiosk reuses TryRemoveLocalKiosk, so removals from other terminals get the
            // same log entry and sync request.
            var removeKiosk = new RemoveKioskHandler(TryRemoveLocalKiosk);
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "RemoveKiosk",
                args => removeKiosk.Handle(args.Item1, args.Item2, args.Item3)));

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "ReportAlert",
                args => _alerts.HandleReportAlert(args.Item1, args.Item2, args.Item3)));

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "ListIncidents",
                args => _alerts.HandleListIncidents(args.Item1, args.Item2, args.Item3)));

            var kioskBlock = new KioskBlockHandler(_registry);
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "GetKioskBlockStatus",
                args => kioskBlock.HandleGetStatus(args.Item1, args.Item2, args.Item3)));
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "SetKioskManualBlock",
                args => kioskBlock.HandleSetManual(args.Item1, args.Item2, args.Item3)));

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "AnnounceLeadership",
                args => _leadershipOps.HandleAnnounceLeadership(args.Item1, args.Item2, args.Item3)));

            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "NotifyShiftClosed",
                args => _updates.HandleNotifyShiftClosed(args.Item1, args.Item2, args.Item3)));

            var ensureApk = new EnsureApkOfferHandler();
            _ops.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "KioskMonitoringAgent",
                "EnsureApkOffer",
                args => ensureApk.Handle(args.Item1, args.Item2, args.Item3)));
        }

        /// <summary>
        /// Shutdown order is remote sessions, then the cloud loop, then the registered operations.
        /// Each disposal is wrapped, so one failure is logged and the rest still run.
        /// </summary>
        public void Dispose()
        {
            try { _remote?.Dispose(); }
            catch (Exception ex) { PluginContext.Log.Warn("MonitoringAgent: remote dispose: " + ex.Message); }
            try { _cloudLoop?.Dispose(); }
            catch (Exception ex) { PluginContext.Log.Warn("MonitoringAgent: cloud dispose: " + ex.Message); }
            foreach (var op in _ops)
            {
                try
                {
                    op?.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("MonitoringAgent: unregister ops: " + ex.Message);
                }
            }

            _ops.Clear();
        }
    }
}
