using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class CloudLoopTests : IDisposable
    {
        /// <summary>
        /// The folder name carries a fresh GUID, so repeated or parallel runs never share cloud
        /// files.
        /// </summary>
        private readonly string _files = Path.Combine(Path.GetTempPath(), "cloud-files-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer _cloud;

        public CloudLoopTests()
        {
            Directory.CreateDirectory(_files);
            // The cloud's log goes to a StringWriter that is never read.
            _cloud = new CloudServer(TestHost.FreePort(), _files, new StringWriter());
            _cloud.Start();
        }

        public void Dispose()
        {
            _cloud.Dispose();
            // Cleanup errors are swallowed so that a leftover file cannot fail a test that passed.
            try { Directory.Delete(_files, true); } catch { }
        }

        private Agent Registered(TestHost host)
        {
            // Registration happens in the background: this waits until the cloud has a record for
            // the agent's UniqueId, then returns that same record.
            TestHost.WaitUntil(() => _cloud.FindAgent(host.Agent.UniqueId) != null, "registration");
            return _cloud.FindAgent(host.Agent.UniqueId);
        }

        private Command Finished(Command command)
        {
            // Finished is read under Sync because the cloud writes it. The same command object is
            // returned, so callers read Success and ResultJson from it directly.
            TestHost.WaitUntil(() => { lock (_cloud.Sync) return command.Finished; }, "command #" + command.Id + " " + command.Type);
            return command;
        }

        [Fact]
        public void RegistersSyncsKiosksSoonAfterRegistrationAndRegistersAgainAfter401()
        {
            using (var host = new TestHost(cloudBaseUrl: _cloud.BaseUrl))
            {
                var agent = Registered(host);
                Assert.Equal("org-100200", agent.ClusterId);
                Assert.Equal("Касса 1", agent.TerminalName);

                // The random id ensures the sync check cannot match a kiosk left over from another
                // run.
                var kioskId = "K-" + Guid.NewGuid().ToString("N");
                host.RegisterKiosk(kioskId);
                // No command is queued here: the kiosk must reach the cloud record through the
                // agent's own sync.
                TestHost.WaitUntil(() => { lock (_cloud.Sync) return agent.Kiosks.Any(k => k.Value<string>("kioskId") == kioskId); }, "kiosk sync");

                // The wait expects the revoked key to read "revoked" until the agent is refused
                // and registers again, which gives it a different key.
                _cloud.Revoke(agent.UniqueId);
                TestHost.WaitUntil(() => { lock (_cloud.Sync) return agent.ApiKey != "revoked"; }, "registration after 401");
            }
        }

        [Fact]
        public void EachCommandTypeIsDispatchedAndCompleted()
        {
            var plugin = Path.Combine(_files, "kiosk");
            Directory.CreateDirectory(Path.Combine(plugin, "Logs"));
            // The log file name uses today's local date in yyyy-MM-dd form, so collect_logs finds
            // a kiosk- entry to zip.
            File.WriteAllText(Path.Combine(plugin, "Logs", "kiosk-" + DateTime.Today.ToString("yyyy-MM-dd") + ".log"), "today");
            using (var host = new TestHost(cloudBaseUrl: _cloud.BaseUrl))
            {
                var agent = Registered(host);
                var mid = host.RegisterKiosk("K-logs", pluginPath: plugin);
                // All six commands are queued before any is awaited. Each is awaited on its own,
                // so the order in which they complete does not matter.
                var systemInfo = _cloud.Queue(agent.UniqueId, "system_info", "{}");
                var logs = _cloud.Queue(agent.UniqueId, "collect_logs", "{}");
                // reindex is not a type the agent handles, so it must fail with unknown_command.
                var unknown = _cloud.Queue(agent.UniqueId, "reindex", "{}");
                // An agent_update that does carry a packageUrl must still fail; the test does not
                // check the reason.
                var badAgentUpdate = _cloud.Queue(agent.UniqueId, "agent_update", "{\"version\":\"9.9\",\"packageUrl\":\"http://x/p.zip\"}");
                var badUpdate = _cloud.Queue(agent.UniqueId, "update", "{}");
                // The relay's host must be refused with host_not_allowed.
                var remote = _cloud.Queue(agent.UniqueId, "remote_session", "{\"sessionId\":\"s1\",\"relayUrl\":\"http://relay.invalid/s1\"}");

                Assert.True(Finished(systemInfo).Success);
                // The test and the agent run on the same machine, so cpu.logicalProcessors must
                // equal this process's ProcessorCount.
                Assert.Equal(Environment.ProcessorCount, JObject.Parse(systemInfo.ResultJson)["cpu"].Value<int>("logicalProcessors"));

                Assert.True(Finished(logs).Success);
                // The logs come back as a base64 zip inside the result JSON, which is decoded and
                // opened in memory.
                var zip = Convert.FromBase64String(JObject.Parse(logs.ResultJson).Value<string>("zipBase64"));
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                    Assert.Contains(archive.Entries, e => e.Name.StartsWith("kiosk-"));

                Assert.False(Finished(unknown).Success);
                Assert.Equal("unknown_command", JObject.Parse(unknown.ResultJson).Value<string>("error"));
                Assert.False(Finished(badAgentUpdate).Success);
                Assert.Equal("packageUrl_missing", JObject.Parse(Finished(badUpdate).ResultJson).Value<string>("error"));
                Assert.Equal("host_not_allowed", JObject.Parse(Finished(remote).ResultJson).Value<string>("error"));
                // Removes the kiosk from the agent's local registry so the entry does not outlast
                // the test.
                host.Agent.TryRemoveLocalKiosk(mid);
            }
        }

        [Fact]
        public void ClaimGoesThroughCloudAndAStaleEpochComesBackAsConflict()
        {
            using (var host = new TestHost(cloudBaseUrl: _cloud.BaseUrl))
            {
                var agent = Registered(host);
                // A first poll must complete before the claim, so the agent already holds the
                // cloud's leadership state.
                TestHost.WaitUntil(() => agent.LastPollUtc != default(DateTime), "first poll");

                var claim = JObject.Parse(host.Agent.ClaimSelfAsMainAgent());
                Assert.True(claim.Value<bool>("success"), claim.ToString());
                // source "cloud" shows the claim was decided by the cloud, which then names this
                // agent as leader.
                Assert.Equal("cloud", claim.Value<string>("source"));
                Assert.Equal(agent.UniqueId, _cloud.Clusters[agent.ClusterId].LeaderUniqueId);
                // The cloud's time of the change is kept to the tick, not reread as local time.
                Assert.Equal(_cloud.Clusters[agent.ClusterId].UpdatedAt, host.Agent.GetLeadershipSnapshot().UpdatedAt);

                // Right after a poll the agent has not seen the cloud's newer epoch yet.
                var polled = agent.LastPollUtc;
                // Waits for a fresh poll to end first, so the epoch bump lands between polls and
                // the claim is sent with the old epoch.
                TestHost.WaitUntil(() => agent.LastPollUtc != polled, "next poll");
                lock (_cloud.Sync)
                    _cloud.Clusters[agent.ClusterId].Epoch += 100;
                var conflict = JObject.Parse(host.Agent.ClaimSelfAsMainAgent());
                Assert.False(conflict.Value<bool>("success"));
                Assert.Equal("stale_epoch", conflict.Value<string>("message"));
                // Right after the conflict, without waiting for another poll, the agent's snapshot
                // must show the cloud's raised epoch.
                Assert.Equal(_cloud.Clusters[agent.ClusterId].Epoch, host.Agent.GetLeadershipSnapshot().Epoch);
            }
        }
    }
}
