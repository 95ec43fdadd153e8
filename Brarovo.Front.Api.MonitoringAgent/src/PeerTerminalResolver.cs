/*
 * Maps a collected kiosk to the ITerminal that reported it, so commands can be sent back there.
 * The kiosk's own SourceTerminalId is tried first. If it is blank, the source unique id is looked
 * up in the leadership snapshot's peers, and after that among peers found by a full GetTerminals
 * discovery, which calls ListKiosks on every other terminal. A miss at any stage ends as null
 * rather than an exception.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Разрешает ITerminal по собранному киоску (TerminalId из ListKiosks или snapshot.Peers).</summary>
    internal static class PeerTerminalResolver
    {
        /// <summary>
        /// Blank or non-GUID text returns null without a lookup. A lookup that throws is logged as
        /// a warning and also returns null.
        /// </summary>
        public static ITerminal TryResolveByTerminalId(string terminalId)
        {
            var tid = (terminalId ?? string.Empty).Trim();
            if (tid.Length == 0) return null;
            if (!Guid.TryParse(tid, out var guid)) return null;
            try
            {
                return PluginContext.Operations.TryGetTerminalById(guid);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: TryGetTerminalById: " + ex.Message);
                return null;
            }
        }

        public static ITerminal TryResolve(
            PeerKioskCollector.CollectedKiosk kiosk,
            LeadershipSnapshot snap,
            string selfUniqueId)
        {
            if (kiosk == null) return null;

            var tid = (kiosk.SourceTerminalId ?? string.Empty).Trim();
            if (tid.Length == 0)
                tid = FindTerminalIdByUniqueId(kiosk.SourceUniqueId, snap, selfUniqueId);

            return TryResolveByTerminalId(tid);
        }

        private static string FindTerminalIdByUniqueId(string sourceUniqueId, LeadershipSnapshot snap, string selfUniqueId)
        {
            var uid = (sourceUniqueId ?? string.Empty).Trim();
            // Returns an empty string when nothing matches, which TryResolveByTerminalId then
            // turns into null.
            if (uid.Length == 0) return string.Empty;

            var peers = snap?.Peers;
            if (peers != null)
            {
                var found = peers.FirstOrDefault(p => p != null
                    && string.Equals(p.UniqueId, uid, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(p.TerminalId));
                if (found != null) return found.TerminalId.Trim();
            }

            // Discovery needs this terminal's id so it can skip itself, so the id is captured here
            // from HostIdentity.
            var selfTerminal = (HostIdentity.Capture().TerminalId ?? string.Empty).Trim();
            var discovered = PeerKioskCollector.DiscoverPeersFromFront(selfUniqueId ?? string.Empty, selfTerminal);
            var discoveredPeer = discovered.FirstOrDefault(p => p != null
                && string.Equals(p.UniqueId, uid, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(p.TerminalId));
            if (discoveredPeer != null) return discoveredPeer.TerminalId.Trim();

            return string.Empty;
        }
    }
}
