/*
 * Collects incidents from other terminals. Peers come from the leadership snapshot, or from Front
 * discovery when the snapshot has no peer with a TerminalId. This terminal is skipped,
 * ListIncidents is called on each remaining peer, and the replies are parsed into IncidentDto
 * rows. A peer that cannot be resolved is skipped, and a peer that throws is logged and skipped,
 * so the list holds only what the answering peers returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class PeerIncidentClient
    {
        public static List<IncidentDto> CollectFromPeers(
            LeadershipSnapshot snap,
            string selfUniqueId,
            int limitPerPeer = 50,
            string kioskId = null,
            string monitoringId = null)
        {
            var all = new List<IncidentDto>();
            var selfUid = selfUniqueId ?? string.Empty;
            // This terminal is recognised by either its unique id or its trimmed host TerminalId,
            // both compared ignoring case.
            var selfTid = (HostIdentity.Capture().TerminalId ?? string.Empty).Trim();

            IReadOnlyList<ClusterPeerInfo> peers = snap?.Peers;
            // Discovery replaces the snapshot list even when it has entries, if none of them has a
            // usable TerminalId.
            if (peers == null || peers.Count == 0 || !peers.Any(p => p != null && !string.IsNullOrWhiteSpace(p.TerminalId)))
            {
                peers = PeerKioskCollector.DiscoverPeersFromFront(selfUid, selfTid);
            }

            if (peers == null)
            {
                return all;
            }

            // The payload is serialised once and sent to every peer. Each peer is asked for up to
            // limitPerPeer rows, so three peers at 50 can add up to 150 rows.
            var requestPayload = AgentJson.Serialize(new ListIncidentsRequest
            {
                Limit = limitPerPeer,
                KioskId = kioskId,
                MonitoringId = monitoringId
            });

            foreach (var peer in peers)
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.TerminalId))
                {
                    continue;
                }

                if (string.Equals(peer.UniqueId, selfUid, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(peer.TerminalId.Trim(), selfTid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var peerTerminal = PeerTerminalResolver.TryResolveByTerminalId(peer.TerminalId);
                    if (peerTerminal == null)
                    {
                        continue;
                    }

                    var raw = PluginContext.Operations.CallExternalOperation<string, string>(
                        MonitoringAgentOps.PluginModuleId,
                        "KioskMonitoringAgent",
                        "ListIncidents",
                        requestPayload,
                        peerTerminal);

                    // The peer's TerminalName, or its UniqueId, is the last fallback for a row's
                    // terminal name.
                    Append(all, raw, peer.TerminalName ?? peer.UniqueId);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn(
                        "MonitoringAgent: ListIncidents peer «" + (peer.TerminalName ?? "?") + "»: " + ex.Message);
                }
            }

            return all;
        }

        /// <summary>
        /// Parses one peer reply without throwing. Blank text, invalid JSON, success set to false,
        /// or no incidents array all add nothing; a reply with no success field is accepted.
        /// </summary>
        private static void Append(List<IncidentDto> target, string raw, string fallbackTerminal)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            JObject root;
            try
            {
                root = AgentJson.Deserialize<JObject>(raw);
            }
            catch
            {
                return;
            }

            if (root.Value<bool?>("success") == false)
            {
                return;
            }

            var peerName = root.Value<string>("terminalName") ?? fallbackTerminal;
            if (!(root["incidents"] is JArray arr))
            {
                return;
            }

            // Entries that are not objects are skipped. Missing fields default to id 0, severity
            // error and active true. SourceUniqueId falls back to the reply's uniqueId, and the
            // terminal name to the reply's terminalName.
            foreach (var token in arr)
            {
                if (!(token is JObject o))
                {
                    continue;
                }

                target.Add(new IncidentDto
                {
                    Id = o.Value<long?>("id") ?? 0,
                    At = o.Value<string>("at"),
                    EventType = o.Value<string>("eventType"),
                    Severity = o.Value<string>("severity") ?? "error",
                    Message = o.Value<string>("message"),
                    MonitoringId = o.Value<string>("monitoringId"),
                    KioskId = o.Value<string>("kioskId"),
                    KioskName = o.Value<string>("kioskName"),
                    Active = o.Value<bool?>("active") ?? true,
                    ClearedAt = o.Value<string>("clearedAt"),
                    SourceUniqueId = o.Value<string>("sourceUniqueId") ?? root.Value<string>("uniqueId"),
                    SourceTerminalName = o.Value<string>("sourceTerminalName") ?? peerName
                });
            }
        }
    }
}
