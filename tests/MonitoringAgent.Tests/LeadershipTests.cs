/*
 * Drives the agent's leadership the way another agent would, through the AnnounceLeadership and
 * GetLeadership operations, and also through ClaimSelfAsMainAgent directly. Announce signs each
 * request with AgentSecurity.SignAnnounce unless a signature is given, so each rejection case
 * changes exactly one field of an otherwise valid announce. The first test checks four things: an
 * announce is applied once per epoch, it is refused for a lower epoch, another cluster, a bad
 * signature, a missing leaderTerminalId or this terminal as leader, and a signed announce with no
 * leader clears the role.
 */
using Brarovo.Front.Api.MonitoringAgent.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class LeadershipTests
    {
        private static JObject Announce(TestHost host, string clusterId, string leader, long epoch, string sig = null, string leaderTerminalId = "22222222-2222-2222-2222-222222222222")
        {
            return host.CallAsAgent("AnnounceLeadership", new
            {
                clusterId,
                leaderUniqueId = leader,
                leaderTerminalId,
                leaderTerminalName = "Касса 2",
                epoch,
                sig = sig ?? AgentSecurity.SignAnnounce(clusterId, leader ?? string.Empty, epoch)
            });
        }

        [Fact]
        public void AnnounceIsAppliedOnlyWhenSignedCurrentAndOfThisCluster()
        {
            using (var host = new TestHost())
            {
                var current = host.CallAsAgent("GetLeadership", new { });
                var cluster = current.Value<string>("clusterId");
                // When the host reports no cluster id yet, every announce in this test uses the
                // fixed id instead.
                cluster = string.IsNullOrEmpty(cluster) ? "org-100200" : cluster;
                // Adding 5 keeps the announce above the stored epoch. The cases below test epoch -
                // 1 and epoch + 1 around it.
                var epoch = current.Value<long>("epoch") + 5;

                var applied = Announce(host, cluster, "agent-t-22222222222222222222222222222222", epoch);
                Assert.Equal("applied", applied.Value<string>("message"));
                Assert.Equal("follower", applied.Value<string>("role"));
                // Sending the same signed announce again at the same epoch is reported as ignored
                // rather than applied.
                Assert.Equal("ignored", Announce(host, cluster, "agent-t-22222222222222222222222222222222", epoch).Value<string>("message"));

                Assert.Equal("announce: недопустимый epoch", Announce(host, cluster, "agent-t-2", epoch - 1).Value<string>("message"));
                Assert.Equal("announce: clusterId не совпадает", Announce(host, "org-other", "agent-t-2", epoch + 1).Value<string>("message"));
                Assert.Equal("announce: неверная подпись", Announce(host, cluster, "agent-t-2", epoch + 1, "00ff").Value<string>("message"));
                Assert.Equal("announce: leaderTerminalId обязателен", Announce(host, cluster, "agent-t-2", epoch + 1, leaderTerminalId: null).Value<string>("message"));
                // Even a correctly signed newer announce cannot name this host's own UniqueId as
                // leader.
                Assert.Equal("announce не может назначить эту кассу лидером", Announce(host, cluster, host.Agent.UniqueId, epoch + 1).Value<string>("message"));

                // epoch + 1 is still accepted here because every announce after the applied one
                // was rejected and left the stored epoch unchanged.
                var cleared = Announce(host, cluster, null, epoch + 1, leaderTerminalId: null);
                Assert.Equal("none", cleared.Value<string>("role"));
                Assert.False(host.Agent.IsLeader());
            }
        }

        [Fact]
        public void LocalClaimWithoutPeersMakesThisTerminalLeaderWithNextEpoch()
        {
            using (var host = new TestHost())
            {
                var before = host.Agent.GetLeadershipSnapshot().Epoch;
                // With no peers to reach, the claim falls back to local and takes the stored epoch
                // plus one. For example, 3 becomes 4.
                var claim = JObject.Parse(host.Agent.ClaimSelfAsMainAgent());
                Assert.True(claim.Value<bool>("success"));
                Assert.True(claim.Value<bool>("localFallback"));
                Assert.Equal(before + 1, claim.Value<long>("epoch"));
                Assert.Equal(host.Agent.UniqueId, claim.Value<string>("leaderUniqueId"));
                Assert.True(host.Agent.IsLeader());
            }
        }
    }
}
