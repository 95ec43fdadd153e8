/*
 * Tests the remote-session side of the agent: when the session manager refuses a session, how it
 * runs and ends RemoteHost processes, and how the frame loop adjusts quality. Manager builds a
 * session manager with a default launcher. Error takes a refused TryStart and returns the "error"
 * field from its JSON reply. The process test runs real RemoteHost processes against a cloud
 * server on a free port. The frame test drives RunLoop through an in-memory channel whose first
 * sends are delayed, so quality has to drop and then come back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Brarovo.Front.Api.MonitoringAgent.Core.Remote;
using CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class RemoteTests
    {
        /// <summary>
        /// The first constructor argument is null and the launcher is always a new
        /// RemoteHostLauncher. Hours goes last, so a test can shorten the standby time.
        /// </summary>
        private static RemoteSessionManager Manager(bool enabled, string cloud, string allowed = "", double hours = 8)
        {
            return new RemoteSessionManager(null, enabled, cloud, allowed, new RemoteHostLauncher(), hours);
        }

        /// <summary>
        /// Works only for refusals: it asserts TryStart fails on channel 1, then parses the result
        /// as JSON for its "error" code.
        /// </summary>
        private static string Error(RemoteSessionManager manager, string request)
        {
            string result;
            Assert.False(manager.TryStart(1, request, out result));
            return JObject.Parse(result).Value<string>("error");
        }

        [Fact]
        public void SessionsAreRefusedWhenDisabledOrTheRelayHostIsNotAllowed()
        {
            const string relay = "{\"sessionId\":\"s1\",\"relayUrl\":\"http://relay.example/s1\"}";
            // With remoting disabled the reply is remote_disabled, even though the relay host
            // matches the cloud host.
            Assert.Equal("remote_disabled", Error(Manager(false, "http://relay.example"), relay));
            // Enabled, but the relay host differs from the cloud host and the allowed list is
            // empty, so the host is refused.
            Assert.Equal("host_not_allowed", Error(Manager(true, "https://cloud.example"), relay));
            // A request with no sessionId is bad_request, and so is JSON that cannot be parsed.
            Assert.Equal("bad_request", Error(Manager(true, "https://cloud.example"), "{\"relayUrl\":\"http://relay.example/s1\"}"));
            Assert.Equal("bad_request", Error(Manager(true, "https://cloud.example"), "{bad"));

            // The allowed list is comma-separated with spaces. Listing relay.example lets the
            // relay through although the cloud is another host.
            var allowed = Manager(true, "https://cloud.example", "other.example, relay.example");
            string started;
            // The reply is passed as the assertion message, so a refusal reason shows when the
            // test fails.
            Assert.True(allowed.TryStart(1, relay, out started), started);
            allowed.Dispose();
        }

        [Fact]
        public void ManagerStartsOneRemoteHostPerSessionAndEndsThem()
        {
            // The RemoteHost exe lies beside the agent in the test folder, as in the plug-in folder.
            Assert.True(File.Exists(RemoteHostLauncher.FindExePath()));
            using (var cloud = new CloudServer(TestHost.FreePort(), Path.GetTempPath(), new StringWriter()))
            {
                cloud.Start();
                var first = cloud.OpenSession();
                var second = cloud.OpenSession();
                // 0.0005 hours is 1.8 seconds of standby, short enough for the process to end by
                // itself during the test.
                var manager = Manager(true, cloud.BaseUrl, hours: 0.0005);

                string result;
                Assert.True(manager.TryStart(1, first.ToString(), out result));
                var process = Process.GetProcessById(JObject.Parse(result).Value<int>("pid"));
                // A second start for a session that is already live reports "running" and launches
                // no new process.
                Assert.True(manager.TryStart(1, first.ToString(), out result));
                Assert.Equal("running", JObject.Parse(result).Value<string>("step"));

                // The standby time (here under two seconds) ends the session; it can be started anew.
                Assert.True(process.WaitForExit(20000));
                Assert.True(manager.TryStart(1, first.ToString(), out result));
                Assert.Equal("started", JObject.Parse(result).Value<string>("step"));
                manager.Dispose();

                // A new manager with the default 8 hours of standby; here it is Dispose, not
                // standby, that must end the process.
                manager = Manager(true, cloud.BaseUrl);
                Assert.True(manager.TryStart(2, second.ToString(), out result));
                process = Process.GetProcessById(JObject.Parse(result).Value<int>("pid"));
                manager.Dispose();
                Assert.True(process.WaitForExit(20000));
            }
        }

        /// <summary>A channel with a viewer whose frame sends are slow, then fast.</summary>
        private sealed class SlowThenFastChannel : IRemoteChannel
        {
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            public readonly List<JObject> Messages = new List<JObject>();
            public int Frames;
            /// <summary>
            /// SlowFrames is how many of the first binary sends are delayed by 250 ms. Stop is the
            /// frame count at which the token is cancelled, which ends the loop.
            /// </summary>
            public int SlowFrames = 2;
            public int Stop = 20;

            public bool ViewerConnected => true;
            public CancellationToken Token => _cts.Token;

            public Task SendJsonAsync(object payload)
            {
                Messages.Add(JObject.Parse(AgentJson.Serialize(payload)));
                return Task.FromResult(0);
            }

            public Task SendBinaryAsync(byte[] data) => SendBinaryAsync(data, data.Length);

            public async Task SendBinaryAsync(byte[] data, int count)
            {
                // The counter is incremented before the comparison, so with SlowFrames = 2 frames
                // 1 and 2 are slow and frame 3 onward is fast.
                if (++Frames <= SlowFrames)
                    await Task.Delay(250);
                if (Frames >= Stop)
                    _cts.Cancel();
            }

            public Task SendErrorAsync(string rid, string error) => SendJsonAsync(new { type = "error", rid, error });

            public void Log(string message, string level = "info")
            {
            }
        }

        [Fact]
        public void FrameLoopStepsQualityDownOnSlowFramesAndBackUpOnFastOnes()
        {
            // Stop = 14 cancels the token on the fourteenth send, so the loop sends exactly 14
            // frames.
            var channel = new SlowThenFastChannel { Stop = 14 };
            var quality = new AdaptiveScreenQuality(60, 1280, 20);
            var widths = new List<int>();
            // The frame source receives a width and a quality and always returns the same 3-byte
            // stream, so only send timing drives the quality changes.
            var code = RemoteHostProgram.RunLoop(channel, quality, (width, q) =>
            {
                widths.Add(width);
                var frame = new MemoryStream();
                frame.Write(new byte[] { 1, 2, 3 }, 0, 3);
                return frame;
            }).GetAwaiter().GetResult();

            Assert.Equal(0, code);
            // Collects the quality value of every "level" message. The two slow sends should step
            // quality from 60 down to 45, and the fast ones back to 60, leaving the quality not
            // degraded.
            var levels = channel.Messages.Where(m => m.Value<string>("type") == "level").Select(m => m.Value<int>("quality")).ToList();
            Assert.Equal(new[] { 45, 60 }, levels);
            Assert.False(quality.IsDegraded);
            Assert.Equal(14, channel.Frames);
            // The loop sends a "hello" message before any level message or frame.
            Assert.Equal("hello", channel.Messages.First().Value<string>("type"));
        }
    }
}
