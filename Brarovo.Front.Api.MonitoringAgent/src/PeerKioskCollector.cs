/*
 * Builds the list of kiosks visible across the point: local kiosks from the host plus kiosks
 * reported by other terminals through the ListKiosks external operation. Collect takes peers from
 * the leadership snapshot, or from DiscoverPeersFromFront when the snapshot names no usable other
 * peer. It probes each peer through ProbePeer and AppendRemoteKiosks, then deduplicates by
 * monitoring id, preferring local entries. A second group of methods recovers leadership state for
 * a follower by asking terminals for GetLeadership, first the remembered leader and then every
 * other terminal. Replies are read so that only an explicit "success": false counts as failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Соседние терминалы кластера опрашиваются через <c>CallExternalOperation</c> (op=ListKiosks).
    /// </summary>
    internal static class PeerKioskCollector
    {
        /// <summary>
        /// One kiosk as seen by the collector. SourceTerminalId, SourceUniqueId and
        /// SourceTerminalName identify the reporting terminal, and PeerTerminalResolver uses them
        /// to route block and remove commands back to it.
        /// </summary>
        public sealed class CollectedKiosk
        {
            public string MonitoringId { get; set; }
            public string KioskId { get; set; }
            public string Name { get; set; }
            public string SourceTerminalName { get; set; }
            public string SourceUniqueId { get; set; }
            public string SourceTerminalId { get; set; }
            /// <summary>
            /// True only for kiosks taken from host.ListLocalKiosks. Deduplication in Collect keeps
            /// a Local entry over a remote one with the same monitoring id.
            /// </summary>
            public bool Local { get; set; }
            public string UiPlatform { get; set; }
            /// <summary>Путь плагина, которым управляется киоск.</summary>
            public string PluginPath { get; set; }
        }

        /// <summary>
        /// Outcome of one Collect pass. Errors holds readable per-peer messages, while PeerOk and
        /// PeerFail count peers handled by ProbePeer; peers skipped as self are counted in neither.
        /// </summary>
        public sealed class CollectResult
        {
            public List<CollectedKiosk> Kiosks { get; set; } = new List<CollectedKiosk>();
            public List<string> Errors { get; set; } = new List<string>();
            public int PeerOk { get; set; }
            public int PeerFail { get; set; }
            /// <summary>Собрано через GetTerminals, а не через leadership-снимок.</summary>
            public bool UsedFrontDiscovery { get; set; }
        }

        public static CollectResult Collect(MonitoringAgentHost host, LeadershipSnapshot snap)
        {
            var result = new CollectResult();
            // A null host yields an empty result with no errors and no discovery attempt.
            if (host == null) return result;

            var localId = HostIdentity.Capture();
            // Local kiosks are added first and tagged with this terminal's identity; a blank kiosk
            // name falls back to the kiosk id.
            foreach (var snapshot in host.ListLocalKiosks())
            {
                result.Kiosks.Add(new CollectedKiosk
                {
                    MonitoringId = snapshot.MonitoringId,
                    KioskId = snapshot.KioskId,
                    Name = string.IsNullOrWhiteSpace(snapshot.Name) ? snapshot.KioskId : snapshot.Name,
                    SourceTerminalName = localId.TerminalName ?? "локально",
                    SourceUniqueId = host.UniqueId,
                    SourceTerminalId = localId.TerminalId,
                    Local = true,
                    UiPlatform = snapshot.UiPlatform,
                    PluginPath = snapshot.PluginPath
                });
            }

            var selfUnique = host.UniqueId ?? string.Empty;
            var selfTerminal = (localId.TerminalId ?? string.Empty).Trim();
            IReadOnlyList<ClusterPeerInfo> peers = snap?.Peers;
            // The snapshot is used only if it lists at least one non-null peer that has a terminal
            // id and a unique id different from this host. A snapshot holding only this host, or
            // only peers without terminal ids, triggers discovery through GetTerminals instead.
            if (peers == null || peers.Count == 0
                || !peers.Any(p => p != null && !string.IsNullOrWhiteSpace(p.TerminalId)
                                   && !string.Equals(p.UniqueId, selfUnique, StringComparison.OrdinalIgnoreCase)))
            {
                result.UsedFrontDiscovery = true;
                // Discovery already calls ListKiosks on each terminal but keeps only the peer
                // identity. The kiosks are fetched again by ProbePeer below, so each discovered
                // peer is called twice per Collect.
                peers = DiscoverPeersFromFront(selfUnique, selfTerminal);
                if (peers.Count == 0)
                    result.Errors.Add("Соседей с MonitoringAgent не найдено (GetTerminals пуст / нет ответа ListKiosks).");
            }

            if (peers != null)
            {
                foreach (var peer in peers)
                    ProbePeer(result, peer, selfUnique, selfTerminal);
            }

            // Entries are grouped by trimmed monitoring id, ignoring case. Within a group the
            // Local entry wins because OrderByDescending puts true first, and among remote
            // duplicates the first appended is kept because the sort is stable. For example, a
            // local "K1" and a remote "k1 " collapse to the local one. Blank ids are dropped, and
            // the list is sorted by name.
            result.Kiosks = result.Kiosks
                .Where(k => (k.MonitoringId ?? string.Empty).Trim().Length > 0)
                .GroupBy(k => (k.MonitoringId ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.Local).First())
                .OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return result;
        }

        /// <summary>
        /// Все терминалы из RMS, у каждого запрашивается ListKiosks.
        /// Не зависит от пустого снимка на follower.
        /// </summary>
        public static IReadOnlyList<ClusterPeerInfo> DiscoverPeersFromFront(string selfUniqueId, string selfTerminalId)
        {
            // A GetTerminals exception or an empty terminal list is logged and yields an empty
            // list; this method does not throw.
            var found = new List<ClusterPeerInfo>();
            IReadOnlyList<ITerminal> terminals;
            try
            {
                terminals = PluginContext.Operations.GetTerminals();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: GetTerminals failed: " + ex.Message);
                return found;
            }

            if (terminals == null || terminals.Count == 0)
            {
                PluginContext.Log.Warn("MonitoringAgent: GetTerminals() вернул 0 терминалов.");
                return found;
            }

            selfTerminalId = (selfTerminalId ?? string.Empty).Trim();
            selfUniqueId = selfUniqueId ?? string.Empty;
            var probed = 0;
            var skippedSelf = 0;
            var skippedBad = 0;
            PluginContext.Log.Info("MonitoringAgent: peer discovery — терминалов в RMS: " + terminals.Count + ", selfTerminal=" + selfTerminalId);

            foreach (var terminal in terminals)
            {
                if (terminal == null) continue;
                Guid id;
                // A terminal whose Id getter throws is skipped without being counted.
                try { id = terminal.Id; } catch { continue; }
                var terminalIdText = id.ToString("D");
                // This terminal is excluded by comparing its GUID in "D" form (hyphenated, no
                // braces) with the trimmed selfTerminalId, ignoring case.
                if (string.Equals(terminalIdText, selfTerminalId, StringComparison.OrdinalIgnoreCase))
                {
                    skippedSelf++;
                    continue;
                }
                probed++;

                try
                {
                    var response = PluginContext.Operations.CallExternalOperation<string, string>(
                        MonitoringAgentOps.PluginModuleId,
                        "KioskMonitoringAgent",
                        "ListKiosks",
                        "{}",
                        terminal);

                    if (string.IsNullOrWhiteSpace(response))
                    {
                        skippedBad++;
                        PluginContext.Log.Warn("MonitoringAgent: ListKiosks пустой ответ с «" + (terminal.Name ?? terminalIdText) + "»");
                        continue;
                    }

                    var root = JObject.Parse(response);
                    // Only an explicit "success": false rejects the terminal; a reply without the
                    // field is accepted.
                    var success = root.Value<bool?>("success");
                    if (success == false)
                    {
                        skippedBad++;
                        continue;
                    }

                    // When the reply carries no uniqueId, the terminal's GUID text is used as the
                    // peer's unique id.
                    var uniqueId = (root.Value<string>("uniqueId") ?? string.Empty).Trim();
                    if (uniqueId.Length == 0)
                        uniqueId = terminalIdText;

                    // A terminal answering with this host's own unique id is dropped without
                    // touching the counters. This keeps the host out of its own peer list even
                    // when the terminal-id comparison above did not match.
                    if (string.Equals(uniqueId, selfUniqueId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    found.Add(new ClusterPeerInfo
                    {
                        UniqueId = uniqueId,
                        TerminalId = terminalIdText,
                        TerminalName = terminal.Name ?? root.Value<string>("terminalName") ?? uniqueId,
                        Role = "none"
                    });
                    PluginContext.Log.Info("MonitoringAgent: peer ok «" + (terminal.Name ?? terminalIdText) + "» uniqueId=" + uniqueId
                        + " kiosks=" + (root["kiosks"] as JArray)?.Count);
                }
                catch (Exception ex)
                {
                    // Call and parse exceptions count as skippedBad, as do blank replies and
                    // success:false replies, so the final noAgent/err figure combines all of them.
                    skippedBad++;
                    PluginContext.Log.Warn("MonitoringAgent: ListKiosks на «" + (terminal.Name ?? terminalIdText) + "» не ответил: " + ex.Message);
                }
            }

            PluginContext.Log.Info("MonitoringAgent: peer discovery done — probed=" + probed
                + ", found=" + found.Count + ", skippedSelf=" + skippedSelf + ", noAgent/err=" + skippedBad);
            return found;
        }

        /// <summary>
        /// Follower без снимка лидерства: спросить соседние кассы GetLeadership.
        /// </summary>
        public static LeadershipSnapshot TryReconcileFollowerState(string selfUniqueId, string selfTerminalId, LeadershipSnapshot current)
        {
            // Сначала перепроверяем того, кого snapshot уже называет лидером.
            if (!string.IsNullOrWhiteSpace(current?.LeaderTerminalId))
            {
                // The remembered leader is looked up by id. An unparsable id, a failed lookup or a
                // failed call gives null, and the method falls through to a full scan.
                var remembered = ProbeTerminalLeadership(current.LeaderTerminalId.Trim());
                if (remembered != null)
                {
                    // If that terminal still reports itself as leader and names a leader unique
                    // id, its view is adopted and relabelled as follower from this host's side.
                    if (string.Equals(remembered.Role, "leader", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(remembered.LeaderUniqueId))
                    {
                        remembered.Role = "follower";
                        remembered.Source = "local-discovery";
                        return remembered;
                    }

                    // If it reports no leader, a leaderless snapshot is returned only when its
                    // epoch is not older than ours. For example, with a current epoch of 5, a
                    // remote epoch of 5 or 7 returns a "none" snapshot, while a remote epoch of 3
                    // falls through to TryFindLeaderViaFront. A negative current epoch is treated
                    // as 0.
                    if (string.Equals(remembered.Role, "none", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrWhiteSpace(remembered.LeaderUniqueId))
                    {
                        var currentEpoch = current.Epoch > 0 ? current.Epoch : 0L;
                        if (remembered.Epoch >= currentEpoch)
                        {
                            return new LeadershipSnapshot
                            {
                                ClusterId = remembered.ClusterId ?? current.ClusterId ?? string.Empty,
                                LeaderUniqueId = null,
                                LeaderTerminalId = null,
                                LeaderTerminalName = null,
                                Epoch = remembered.Epoch > 0 ? remembered.Epoch : Math.Max(1L, current.Epoch),
                                Source = "local-discovery",
                                Role = "none",
                                UpdatedAt = DateTime.UtcNow
                            };
                        }
                    }
                }
            }

            // Reached when there is no remembered leader, when it did not answer, or when its
            // answer was older or matched neither case above.
            return TryFindLeaderViaFront(selfUniqueId, selfTerminalId);
        }

        /// <summary>
        /// Walks terminals in GetTerminals order, skipping this one, and returns the first that
        /// claims the leader role with a positive epoch and a leader unique id, rewritten as a
        /// follower view. Returns null when GetTerminals throws or returns null, or when no
        /// terminal qualifies.
        /// </summary>
        public static LeadershipSnapshot TryFindLeaderViaFront(string selfUniqueId, string selfTerminalId)
        {
            IReadOnlyList<ITerminal> terminals;
            try
            {
                terminals = PluginContext.Operations.GetTerminals();
            }
            catch
            {
                return null;
            }

            if (terminals == null) return null;
            selfTerminalId = (selfTerminalId ?? string.Empty).Trim();

            foreach (var terminal in terminals)
            {
                if (terminal == null) continue;
                Guid terminalGuid;
                try { terminalGuid = terminal.Id; } catch { continue; }
                var tid = terminalGuid.ToString("D");
                if (string.Equals(tid, selfTerminalId, StringComparison.OrdinalIgnoreCase))
                    continue;

                var snap = ProbeTerminalLeadership(tid, terminal);
                if (snap != null
                    && string.Equals(snap.Role, "leader", StringComparison.OrdinalIgnoreCase)
                    && snap.Epoch > 0
                    && !string.IsNullOrWhiteSpace(snap.LeaderUniqueId))
                {
                    snap.Role = "follower";
                    snap.Source = "local-discovery";
                    // Blank leader id or name fields are filled from the terminal that answered.
                    if (string.IsNullOrWhiteSpace(snap.LeaderTerminalId))
                        snap.LeaderTerminalId = tid;
                    if (string.IsNullOrWhiteSpace(snap.LeaderTerminalName))
                        snap.LeaderTerminalName = terminal.Name;
                    return snap;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls GetLeadership on one terminal and maps the JSON reply to a snapshot. It returns
        /// null for a non-GUID id, a lookup error, an unknown terminal, a blank reply, a parse
        /// error or an explicit success:false. A supplied knownTerminal skips the
        /// TryGetTerminalById lookup.
        /// </summary>
        private static LeadershipSnapshot ProbeTerminalLeadership(string terminalId, ITerminal knownTerminal = null)
        {
            if (!Guid.TryParse(terminalId, out var guid))
                return null;
            var terminal = knownTerminal;
            if (terminal == null)
            {
                try { terminal = PluginContext.Operations.TryGetTerminalById(guid); }
                catch { return null; }
            }

            if (terminal == null) return null;

            try
            {
                var response = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "GetLeadership",
                    "{}",
                    terminal);
                var root = string.IsNullOrWhiteSpace(response) ? null : JObject.Parse(response);
                if (root == null || root.Value<bool?>("success") == false) return null;
                return new LeadershipSnapshot
                {
                    ClusterId = root.Value<string>("clusterId") ?? string.Empty,
                    LeaderUniqueId = NullIfEmpty(root.Value<string>("leaderUniqueId")),
                    LeaderTerminalId = NullIfEmpty(root.Value<string>("leaderTerminalId")) ?? guid.ToString("D"),
                    LeaderTerminalName = NullIfEmpty(root.Value<string>("leaderTerminalName")) ?? terminal.Name,
                    Epoch = root.Value<long?>("epoch") ?? 0,
                    Source = root.Value<string>("source") ?? "remote",
                    Role = (root.Value<string>("role") ?? "none").Trim().ToLowerInvariant(),
                    UpdatedAt = DateTime.UtcNow
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the text and maps null, empty and whitespace-only values to null, so the ??
        /// fallbacks above also apply to blank fields.
        /// </summary>
        private static string NullIfEmpty(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Renders one bullet per kiosk, adding its source terminal name when present. A null or
        /// empty result gives only the "no kiosks" line, plus a hint when a non-null result has
        /// failed peers. TrimEnd drops the last newline left by AppendLine.
        /// </summary>
        public static string FormatForPopup(CollectResult collected)
        {
            var sb = new System.Text.StringBuilder();
            if (collected == null || collected.Kiosks.Count == 0)
            {
                sb.AppendLine("Пока не видно ни одного киоска.");
                if (collected != null && collected.PeerFail > 0)
                    sb.AppendLine("Не удалось связаться с части касс — проверьте, что на них запущен MonitoringAgent.");
                return sb.ToString().TrimEnd();
            }

            sb.AppendLine("Киоски точки (" + collected.Kiosks.Count + "):");
            foreach (var kiosk in collected.Kiosks)
            {
                sb.Append(" • ");
                sb.Append(kiosk.Name ?? "—");
                if (!string.IsNullOrWhiteSpace(kiosk.SourceTerminalName))
                    sb.Append(" — ").Append(kiosk.SourceTerminalName);
                sb.AppendLine();
            }

            if (collected.PeerFail > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Часть касс не ответила (" + collected.PeerFail + ").");
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// A peer that is null, matches this host by unique id, lacks a terminal id, or matches
        /// this terminal by id is skipped without touching PeerOk or PeerFail. Every other path
        /// increments exactly one of the two counters.
        /// </summary>
        private static void ProbePeer(CollectResult result, ClusterPeerInfo peer, string selfUnique, string selfTerminal)
        {
            if (peer == null) return;
            if (string.Equals(peer.UniqueId, selfUnique, StringComparison.OrdinalIgnoreCase)) return;
            if (string.IsNullOrWhiteSpace(peer.TerminalId)) return;
            if (string.Equals(peer.TerminalId.Trim(), selfTerminal, StringComparison.OrdinalIgnoreCase)) return;

            if (!Guid.TryParse(peer.TerminalId.Trim(), out var terminalGuid))
            {
                result.PeerFail++;
                result.Errors.Add((peer.TerminalName ?? peer.UniqueId) + ": неверный terminalId");
                return;
            }

            ITerminal terminal;
            try
            {
                terminal = PluginContext.Operations.TryGetTerminalById(terminalGuid);
            }
            catch (Exception ex)
            {
                result.PeerFail++;
                result.Errors.Add((peer.TerminalName ?? peer.UniqueId) + ": " + ex.Message);
                return;
            }

            if (terminal == null)
            {
                result.PeerFail++;
                result.Errors.Add((peer.TerminalName ?? peer.UniqueId) + ": терминал не найден в RMS");
                return;
            }

            try
            {
                var response = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "ListKiosks",
                    "{}",
                    terminal);

                // A reply with zero kiosks, or with no kiosks array at all, still counts as a
                // successful peer; only -1 marks failure.
                if (AppendRemoteKiosks(result, response, peer) >= 0)
                    result.PeerOk++;
                else
                {
                    result.PeerFail++;
                    result.Errors.Add((peer.TerminalName ?? peer.UniqueId) + ": пустой/ошибочный ответ");
                }
            }
            catch (Exception ex)
            {
                result.PeerFail++;
                result.Errors.Add((peer.TerminalName ?? peer.UniqueId) + ": " + ex.Message);
            }
        }

        /// <summary>Returns kiosk count, or -1 on parse/success failure.</summary>
        private static int AppendRemoteKiosks(CollectResult result, string raw, ClusterPeerInfo peer)
        {
            if (string.IsNullOrWhiteSpace(raw)) return -1;

            JObject root;
            try
            {
                root = JObject.Parse(raw);
            }
            catch
            {
                return -1;
            }

            if (root.Value<bool?>("success") == false) return -1;

            var kiosks = root["kiosks"] as JArray;
            if (kiosks == null) return 0;

            // The source label prefers the peer's known name, then the reply's terminalName, then
            // the peer's unique id. The unique id prefers the reply's uniqueId over the peer's
            // own.
            var sourceName = string.IsNullOrWhiteSpace(peer.TerminalName)
                ? root.Value<string>("terminalName") ?? peer.UniqueId
                : peer.TerminalName;

            var sourceUnique = root.Value<string>("uniqueId") ?? peer.UniqueId;
            var count = 0;

            foreach (var token in kiosks)
            {
                var o = token as JObject;
                // Non-object items and items with a blank monitoringId are skipped and not
                // counted, so the return value can be lower than the array length.
                if (o == null) continue;

                var mid = (o.Value<string>("monitoringId") ?? string.Empty).Trim();
                if (mid.Length == 0) continue;

                result.Kiosks.Add(new CollectedKiosk
                {
                    MonitoringId = mid,
                    KioskId = o.Value<string>("kioskId"),
                    Name = o.Value<string>("name") ?? o.Value<string>("kioskId") ?? mid,
                    SourceTerminalName = sourceName,
                    SourceUniqueId = sourceUnique,
                    SourceTerminalId = peer?.TerminalId,
                    Local = false,
                    UiPlatform = o.Value<string>("uiPlatform"),
                    PluginPath = o.Value<string>("pluginPath")
                });
                count++;
            }

            return count;
        }
    }
}
