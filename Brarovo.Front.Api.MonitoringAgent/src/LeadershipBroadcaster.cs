/*
 * Sends the locally stored leadership state to the other kiosks of the cluster, one direct plugin
 * call per peer. Broadcast builds a single signed JSON payload from the snapshot and takes its
 * peers from the snapshot, or from discovery on the front when the snapshot has none. It skips
 * this kiosk and any terminal already seen. TryAnnounce resolves each terminal by its GUID and
 * invokes the AnnounceLeadership operation there, turning every failure into false so one bad peer
 * does not stop the rest. The return value counts only peers whose call returned without an
 * exception.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Пинг лидерства на касы кластера через plugin-operation (без NetMQ — только прямой вызов).</summary>
    internal static class LeadershipBroadcaster
    {
        /// <summary>Локальный announce на пиров.</summary>
        public static int Broadcast(LeadershipSnapshot snap, string selfUniqueId, string selfTerminalId)
        {
            // A null snapshot sends nothing and reports zero announces.
            if (snap == null)
            {
                return 0;
            }

            selfUniqueId = selfUniqueId ?? string.Empty;
            // The own terminal id is trimmed because peer ids are trimmed before comparison, so
            // padding on either side cannot make a kiosk announce to itself.
            selfTerminalId = (selfTerminalId ?? string.Empty).Trim();
            var peers = snap.Peers;
            if (peers == null || peers.Count == 0)
            {
                // Фолбэк: сохранённых пиров нет → берём из registry фронта.
                peers = PeerKioskCollector.DiscoverPeersFromFront(selfUniqueId, selfTerminalId);
            }

            var clusterId = snap.ClusterId ?? string.Empty;
            var leaderUid = snap.LeaderUniqueId ?? string.Empty;
            var epoch = snap.Epoch;
            // The payload is built once and reused for every peer. The signature covers only
            // clusterId, leader id and epoch, and the announce handler verifies against those same
            // three values.
            var payload = AgentJson.Serialize(new
            {
                clusterId,
                leaderUniqueId = leaderUid,
                leaderTerminalId = snap.LeaderTerminalId,
                leaderTerminalName = snap.LeaderTerminalName,
                epoch,
                source = string.IsNullOrWhiteSpace(snap.Source) ? "local-announce" : snap.Source,
                sig = AgentSecurity.SignAnnounce(clusterId, leaderUid, epoch),
            });

            int sent = 0;
            // Duplicates are detected by trimmed terminal id, ignoring case, so a peer listed
            // twice is called once. Example: peers A, A, self and B, where the call to B throws,
            // give one call each to A and B and a result of 1.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer == null || string.IsNullOrWhiteSpace(peer.TerminalId))
                    {
                        continue;
                    }

                    if (string.Equals(peer.UniqueId, selfUniqueId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.Equals(peer.TerminalId.Trim(), selfTerminalId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var tid = peer.TerminalId.Trim();
                    if (!seen.Add(tid))
                    {
                        continue;
                    }

                    // The log label prefers the terminal name and falls back to the unique id.
                    if (TryAnnounce(tid, peer.TerminalName ?? peer.UniqueId, payload))
                    {
                        sent++;
                    }
                }
            }

            return sent;
        }

        private static bool TryAnnounce(string terminalId, string label, string payload)
        {
            // A terminal id that is not a GUID is skipped without logging.
            if (!Guid.TryParse(terminalId, out var tid))
            {
                return false;
            }

            ITerminal terminal;
            try
            {
                terminal = PluginContext.Operations.TryGetTerminalById(tid);
            }
            catch (Exception exTerm)
            {
                PluginContext.Log.Warn("MonitoringAgent: announce skip " + label + ": " + exTerm.Message);
                return false;
            }

            // An unknown terminal is skipped silently, unlike a lookup that throws, which is
            // logged as a warning.
            if (terminal == null)
            {
                return false;
            }

            try
            {
                var resp = PluginContext.Operations.CallExternalOperation<string, string>(
                    MonitoringAgentOps.PluginModuleId,
                    "KioskMonitoringAgent",
                    "AnnounceLeadership",
                    payload,
                    terminal);
                PluginContext.Log.Info("MonitoringAgent: announce → " + label + " ok, resp=" + Truncate(resp, 80));
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: announce → " + label + " fail: " + ex.Message);
                return false;
            }
        }

        private static string Truncate(string s, int max)
        {
            // Null becomes an empty string, and text longer than max is cut to its first max
            // characters.
            return string.IsNullOrEmpty(s) || s.Length <= max ? (s ?? "") : s.Substring(0, max);
        }
    }
}
