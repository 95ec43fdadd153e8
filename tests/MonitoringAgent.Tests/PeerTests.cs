/*
 * Runs cross-terminal scenarios against one shared PeerTerminal. This process's agent is the one
 * that claims leadership, and the second terminal is driven through typed operation calls. All
 * tests share the fixture, so leadership and registered kiosks carry over from one test to the
 * next. Tests that need a leader call Claim first, and the discovery test clears leadership first.
 * Claim asserts success and returns the reply so tests can compare its epoch and cluster id with
 * what the peer reports.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class PeerTests : IClassFixture<PeerTerminal>
    {
        private readonly PeerTerminal _peer;

        public PeerTests(PeerTerminal peer)
        {
            _peer = peer;
        }

        /// <summary>
        /// Leader is the first terminal's agent. It only becomes leader after Claim succeeds.
        /// </summary>
        private MonitoringAgentHost Leader => _peer.Host.Agent;

        private JObject Claim()
        {
            var claim = JObject.Parse(Leader.ClaimSelfAsMainAgent());
            Assert.True(claim.Value<bool>("success"), claim.ToString());
            return claim;
        }

        [Fact]
        public void ClaimAnnouncesLeadershipToThePeerAndClearWithdrawsIt()
        {
            var claim = Claim();
            Assert.Equal("leader", claim.Value<string>("role"));
            // announced=1 matches the one peer that is running. The third terminal is listed but
            // never started.
            Assert.EndsWith("announced=1", claim.Value<string>("message"));
            Assert.True(Leader.IsLeader());

            var follower = _peer.Call("GetLeadership", new { });
            Assert.Equal("follower", follower.Value<string>("role"));
            // The peer names the first terminal's id as leader terminal, with the same epoch and
            // cluster as the claim.
            Assert.Equal("11111111-1111-1111-1111-111111111111", follower.Value<string>("leaderTerminalId"));
            Assert.Equal(claim.Value<long>("epoch"), follower.Value<long>("epoch"));
            Assert.Equal(claim.Value<string>("clusterId"), follower.Value<string>("clusterId"));

            var clear = JObject.Parse(Leader.ClearMainAgent());
            Assert.Equal("none", clear.Value<string>("role"));
            // After the clear on the leader, the peer also reports role none, so the clear reached
            // the peer as well.
            Assert.Equal("none", _peer.Call("GetLeadership", new { }).Value<string>("role"));
        }

        [Fact]
        public void FollowerForwardsAlertToLeaderAndLeaderCollectsPeerIncidents()
        {
            Claim();
            var kioskId = "K-" + Guid.NewGuid().ToString("N");
            // A fixed timestamp lets the test compare the incident's At exactly with the value
            // that was sent.
            const string at = "2999-02-03T04:05:06.0000000+00:00";
            // The kiosk id carries a fresh Guid so the incident filter finds only this test's
            // alert among any left by other tests.
            var stored = _peer.Call("ReportAlert", new { eventType = "printer", severity = "error", message = "jam " + kioskId, kioskId, at });
            Assert.True(stored.Value<bool>("stored"));
            // The notification line appears in the first terminal's output and carries the second
            // terminal's name, so the alert crossed from follower to leader.
            Assert.Contains("NOTIFY [error] Касса 2: jam " + kioskId, _peer.Host.Output.ToString());

            // Single proves the leader collected exactly one incident for this kiosk id, keeping
            // the peer's timestamp and terminal name.
            var incident = Leader.CollectEnterpriseIncidents(10, false, kioskId).Single();
            Assert.Equal(at, incident.At);
            Assert.Equal("Касса 2", incident.SourceTerminalName);
        }

        [Fact]
        public void CollectEnterpriseKiosksListsLocalAndPeerKiosksWithTheirTerminal()
        {
            // _peer.Host is the leader's own TestHost, so this kiosk is local to the leader.
            var local = _peer.Host.RegisterKiosk("K-local");
            var remote = RegisterOnPeer("K-remote", null);

            var kiosks = Leader.CollectEnterpriseKiosks().Kiosks;
            var localRow = kiosks.Single(k => k.MonitoringId == local);
            var remoteRow = kiosks.Single(k => k.MonitoringId == remote);
            Assert.True(localRow.Local);
            Assert.False(remoteRow.Local);
            Assert.Equal("Касса 2", remoteRow.SourceTerminalName);
            Assert.Equal(_peer.SecondId.ToString("D"), remoteRow.SourceTerminalId);
            // Only the local kiosk is removed. The remote one stays registered on the second
            // terminal.
            Leader.TryRemoveLocalKiosk(local);
        }

        [Fact]
        public void PeerKioskActionsRunOnTheTerminalThatHoldsTheKiosk()
        {
            using (var kiosk = TestHost.StartKiosk())
            {
                // The peer registration points at a running kiosk, so the status probe below finds
                // TcpUp true.
                var mid = RegisterOnPeer("K-peer", kiosk);
                var row = Leader.CollectEnterpriseKiosks().Kiosks.Single(k => k.MonitoringId == mid);

                var status = Leader.GetDeviceStatusForKiosk(row);
                Assert.True(status.Kiosks.Single().TcpUp);
                Assert.True(Leader.SetManualBlockForKiosk(row, true, "peer block").ManualBlocked);
                Assert.True(Leader.GetBlockStatusForKiosk(row).Blocked);
                Assert.False(Leader.SetManualBlockForKiosk(row, false).Blocked);
                Assert.True(Leader.RequestRebootForKiosk(row, 20).Success);
                // The reboot is carried out by the stub process, so its request text appears in
                // the peer's output, not in this process.
                Assert.Contains("reboot requested: /r /t 20", _peer.Output);

                Assert.True(Leader.TryRemoveKiosk(row));
                Assert.DoesNotContain(_peer.Call("ListKiosks", new { })["kiosks"], k => k.Value<string>("monitoringId") == mid);
                // Removing the same row a second time returns false because the peer no longer
                // holds that kiosk.
                Assert.False(Leader.TryRemoveKiosk(row));
            }
        }

        [Fact]
        public void TerminalThatIsNotRunningGivesTheErrorTheCodeThrows()
        {
            // The row names the third terminal as its source. That terminal is in the config but
            // was never started.
            var gone = new PeerKioskCollector.CollectedKiosk
            {
                MonitoringId = "gone",
                KioskId = "K-gone",
                SourceTerminalId = _peer.Config.Terminals[2].Id.ToString("D"),
                SourceTerminalName = "Касса 3"
            };

            Assert.Equal("Диагностика на кассе «Касса 3» не выполнена.",
                Assert.Throws<InvalidOperationException>(() => Leader.GetDeviceStatusForKiosk(gone)).Message);
            Assert.Throws<InvalidOperationException>(() => Leader.RequestRebootForKiosk(gone));
            Assert.Throws<InvalidOperationException>(() => Leader.TryRemoveKiosk(gone));
            // Block status reports the failure in its Message instead of throwing, unlike the
            // other actions.
            Assert.StartsWith("Команда блокировки на кассе «Касса 3» не выполнена", Leader.GetBlockStatusForKiosk(gone).Message);

            // A terminal id that is not in the config gives a not-found error instead of a failed
            // call.
            gone.SourceTerminalId = Guid.NewGuid().ToString("D");
            Assert.StartsWith("Не найден терминал «Касса 3»", Assert.Throws<InvalidOperationException>(() => Leader.GetDeviceStatusForKiosk(gone)).Message);
        }

        [Fact]
        public void FollowerFindsTheLeaderAmongTheTerminalsAndFollowsItsClear()
        {
            Leader.ClearMainAgent();
            var peer = _peer.PeerLeadership();
            // Adding 10 puts the peer's epoch above anything this agent has stored.
            var epoch = Leader.GetLeadershipSnapshot().Epoch + 10;
            // ListKiosks on the peer also returns the peer agent's UniqueId, which is used here as
            // the leader id.
            var second = _peer.Call("ListKiosks", new { }).Value<string>("uniqueId");
            // Writing the peer's store directly makes the peer consider itself leader without any
            // announce reaching this agent, so only the reconcile step can discover it.
            peer.Apply(new LeadershipSnapshot
            {
                ClusterId = Leader.GetLeadershipSnapshot().ClusterId, LeaderUniqueId = second,
                LeaderTerminalId = _peer.SecondId.ToString("D"), Epoch = epoch, Source = "local", Role = "leader"
            });

            // Given this agent's id, its terminal id and its snapshot, reconcile returns follower
            // state that names the peer as leader. TryApplyLeadership then accepts that state.
            var found = PeerKioskCollector.TryReconcileFollowerState(Leader.UniqueId, "11111111-1111-1111-1111-111111111111", Leader.GetLeadershipSnapshot());
            Assert.Equal("follower", found.Role);
            Assert.Equal(second, found.LeaderUniqueId);
            Assert.True(Leader.TryApplyLeadership(found));
            Assert.False(Leader.IsLeader());

            // A newer epoch with role none on the peer makes the next reconcile return none with
            // no leader id.
            peer.Apply(new LeadershipSnapshot { ClusterId = found.ClusterId, Epoch = epoch + 1, Source = "local", Role = "none" });
            var cleared = PeerKioskCollector.TryReconcileFollowerState(Leader.UniqueId, "11111111-1111-1111-1111-111111111111", Leader.GetLeadershipSnapshot());
            Assert.Equal("none", cleared.Role);
            Assert.Null(cleared.LeaderUniqueId);
        }

        private string RegisterOnPeer(string kioskId, KioskStandIn.KioskServer kiosk)
        {
            // Registers through the peer's RegisterKiosk operation. Without a kiosk, free ports
            // give endpoints where nothing listens.
            var reply = _peer.Call("RegisterKiosk", new
            {
                monitoringId = Guid.NewGuid().ToString("N"),
                kioskId,
                name = kioskId,
                sspBaseUrl = "http://127.0.0.1:" + (kiosk?.SspPort ?? TestHost.FreePort()),
                tcpPort = kiosk?.TcpPort ?? TestHost.FreePort()
            });
            Assert.True(reply.Value<bool>("success"), reply.ToString());
            return reply.Value<string>("monitoringId");
        }
    }
}
