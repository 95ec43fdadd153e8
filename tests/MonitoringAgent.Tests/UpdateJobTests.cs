/*
 * Tests the kiosk-update job: an update held until every registered kiosk's shift closes, an
 * update replaced while it downloads, the choice among package candidates, and the checks on
 * update zip files. The integration tests run a cloud server on a files folder, a TestHost pointed
 * at it, and kiosk roots registered as kiosks. They clear kiosks left from earlier runs, queue
 * commands through the cloud and read command state under cloud.Sync. With no updater exe beside
 * the agent, every job ends in failure at the handoff, and the tests use that as a known end
 * point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.MonitoringAgent.Core;
using CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class UpdateJobTests
    {
        [Fact]
        public void UpdateWaitsForEveryShiftThenGoesOnWithTheDefaultPackageName()
        {
            // Without MonitoringAgent.Updater.exe beside the agent the job stops at the handoff,
            // so the test process is never asked to exit.
            Assert.False(File.Exists(UpdateUpdaterLauncher.FindExePath()));
            var files = Path.Combine(Path.GetTempPath(), "cloud-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(files);
            // A package with the single file a.txt, served from the cloud at /files/pkg.zip.
            File.WriteAllBytes(Path.Combine(files, "pkg.zip"), KioskRoot.Package(new Dictionary<string, string> { { "a.txt", "a" } }));
            using (var cloud = new CloudServer(TestHost.FreePort(), files, new StringWriter()))
            using (var first = new KioskRoot())
            using (var second = new KioskRoot())
            {
                cloud.Start();
                using (var host = new TestHost(cloudBaseUrl: cloud.BaseUrl))
                {
                    // Kiosks left registered by earlier tests are removed, so only the two below
                    // have shifts to close.
                    foreach (var stale in host.Agent.ListLocalKiosks())
                        host.Agent.TryRemoveLocalKiosk(stale.MonitoringId);
                    var a = host.RegisterKiosk("K-a", pluginPath: first.Root);
                    var b = host.RegisterKiosk("K-b", pluginPath: second.Root);
                    // Waits until the agent has polled the cloud and registered, so the queued
                    // command will be picked up.
                    TestHost.WaitUntil(() => cloud.FindAgent(host.Agent.UniqueId) != null, "registration");

                    var command = cloud.Queue(host.Agent.UniqueId, "update",
                        "{\"version\":\"2.0\",\"packageUrl\":\"" + cloud.BaseUrl + "/files/pkg.zip\",\"executeAfterShiftClose\":true}");
                    TestHost.WaitUntil(() => { lock (cloud.Sync) return command.Progress.Any(p => p.Contains("\"step\":\"waiting_shift\"")); }, "waiting_shift");

                    // A call from another plug-in (module 3) is refused, and its shift close does
                    // not count.
                    Assert.False(JObject.Parse(host.Call("NotifyShiftClosed", "{\"monitoringId\":\"" + a + "\"}", "Other.Plugin", 3)).Value<bool>("success"));
                    Assert.Equal("bad_json", JObject.Parse(host.Call("NotifyShiftClosed", "{bad")).Value<string>("message"));
                    Assert.Equal("monitoringId_required", JObject.Parse(host.Call("NotifyShiftClosed", "{}")).Value<string>("message"));
                    // After kiosk a closes, the job is not ready because b is still open; b's
                    // close completes the set.
                    Assert.False(JObject.Parse(host.Call("NotifyShiftClosed", "{\"monitoringId\":\"" + a + "\"}")).Value<bool>("ready"));
                    Assert.True(JObject.Parse(host.Call("NotifyShiftClosed", "{\"monitoringId\":\"" + b + "\"}")).Value<bool>("ready"));

                    TestHost.WaitUntil(() => { lock (cloud.Sync) return command.Finished; }, "the job's end");
                    var result = JObject.Parse(command.ResultJson);
                    Assert.False(command.Success);
                    Assert.Contains(result["steps"], s => s.Value<string>("message") == "Все смены закрыты");
                    Assert.Contains(UpdaterExeName, result.Value<string>("error"));
                    // Once the job has ended, a further shift notice finds no waiting update.
                    Assert.Equal("no_active_waiting_update", JObject.Parse(host.Call("NotifyShiftClosed", "{\"monitoringId\":\"" + a + "\"}")).Value<string>("message"));
                    host.Agent.TryRemoveLocalKiosk(a);
                    host.Agent.TryRemoveLocalKiosk(b);
                }
            }

            Directory.Delete(files, true);
        }

        private const string UpdaterExeName = "MonitoringAgent.Updater.exe";

        [Fact]
        public void AnUpdateSupersededWhileItDownloadsNeverReachesTheUpdater()
        {
            var files = Path.Combine(Path.GetTempPath(), "cloud-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(files);
            var package = KioskRoot.Package(new Dictionary<string, string> { { "a.txt", "a" } });
            File.WriteAllBytes(Path.Combine(files, "pkg.zip"), package);
            // Holds the slow server's reply until the test sets it.
            var release = new System.Threading.ManualResetEventSlim();
            using (var cloud = new CloudServer(TestHost.FreePort(), files, new StringWriter()))
            using (var root = new KioskRoot())
            using (var slow = new HttpListener())
            {
                // The first package comes only when the test releases it.
                slow.Prefixes.Add("http://127.0.0.1:" + TestHost.FreePort() + "/");
                slow.Start();
                // Answers exactly one request, and only after release is set. Errors are swallowed
                // so that closing the listener cannot fault the pool thread.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var context = slow.GetContext();
                        release.Wait();
                        context.Response.OutputStream.Write(package, 0, package.Length);
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                });
                cloud.Start();
                using (var host = new TestHost(cloudBaseUrl: cloud.BaseUrl))
                {
                    foreach (var stale in host.Agent.ListLocalKiosks())
                        host.Agent.TryRemoveLocalKiosk(stale.MonitoringId);
                    var mid = host.RegisterKiosk("K-a", pluginPath: root.Root);
                    TestHost.WaitUntil(() => cloud.FindAgent(host.Agent.UniqueId) != null, "registration");

                    var first = cloud.Queue(host.Agent.UniqueId, "update", "{\"version\":\"2.0\",\"packageUrl\":\"" + slow.Prefixes.Single() + "p.zip\"}");
                    TestHost.WaitUntil(() => { lock (cloud.Sync) return first.Progress.Any(p => p.Contains("\"step\":\"downloading\"")); }, "downloading");
                    // The second update is queued while the first is still downloading, and runs
                    // to its end before the first package is released.
                    var second = cloud.Queue(host.Agent.UniqueId, "update", "{\"version\":\"2.1\",\"packageUrl\":\"" + cloud.BaseUrl + "/files/pkg.zip\"}");
                    TestHost.WaitUntil(() => { lock (cloud.Sync) return second.Finished; }, "the second job's end");
                    release.Set();
                    TestHost.WaitUntil(() => { lock (cloud.Sync) return first.Finished; }, "the first job's end");
                    Assert.Contains(UpdaterExeName, JObject.Parse(second.ResultJson).Value<string>("error"));
                    // Once released, the first job ends in failure and never reaches the
                    // updater_running step.
                    Assert.DoesNotContain(first.Progress, p => p.Contains("\"step\":\"updater_running\""));
                    Assert.False(first.Success);
                    host.Agent.TryRemoveLocalKiosk(mid);
                }
            }

            Directory.Delete(files, true);
        }

        [Fact]
        public void PackageChoicePrefersTheFrontApiThenWinX86FdThenTheFirstWithUrl()
        {
            // The first candidate has no Url. The second names front 9.1 for win-x64, the third
            // front 9.2 for win-x86_fd.
            var packages = new List<UpdatePackageCandidate>
            {
                new UpdatePackageCandidate { FileName = "BraratroKiosk_Update_2.0-front-8.9_win-x64.zip" },
                new UpdatePackageCandidate { Url = "u1", FileName = "BraratroKiosk_Update_2.0-front-9.1_win-x64.zip" },
                new UpdatePackageCandidate { Url = "u2", FileName = "BraratroKiosk_Update_2.0-front-9.2_win-x86_fd.zip" }
            };
            // Front "9.1" matches the second name. "8.9" matches only the candidate with no Url,
            // so the win-x86_fd one is chosen, as it is with no front version.
            Assert.Equal("u1", UpdatePackageApplier.SelectPackage(packages, "9.1").Url);
            Assert.Equal("u2", UpdatePackageApplier.SelectPackage(packages, "8.9").Url);
            Assert.Equal("u2", UpdatePackageApplier.SelectPackage(packages, null).Url);
            // Without a match or a win-x86_fd candidate, the first candidate that has a Url wins.
            // When no candidate has a Url, the result is null.
            Assert.Equal("u1", UpdatePackageApplier.SelectPackage(packages.Take(2).ToList(), "7.0").Url);
            Assert.Null(UpdatePackageApplier.SelectPackage(packages.Take(1).ToList(), null));
        }

        [Fact]
        public void ZipCheckWantsTheNameSizeAndManifest()
        {
            var dir = Path.Combine(Path.GetTempPath(), "zips-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string error;
                // A name with text before the expected package prefix, such as this
                // "AgentUpdateZip_7_" one, still passes the name check.
                var good = Path.Combine(dir, "AgentUpdateZip_7_BraratroKiosk_Update_2.0.zip");
                File.WriteAllBytes(good, KioskRoot.Package(new Dictionary<string, string> { { "a.txt", "a" } }));
                Assert.True(UpdatePackageApplier.ValidateZipName(good, out error), error);

                var wrongName = Path.Combine(dir, "Other_2.0.zip");
                File.Copy(good, wrongName);
                Assert.False(UpdatePackageApplier.ValidateZipName(wrongName, out error));
                Assert.StartsWith("Ожидается BraratroKiosk_Update_", error);

                // The name is right, but a one-byte file fails the size check.
                var tiny = Path.Combine(dir, "BraratroKiosk_Update_tiny.zip");
                File.WriteAllText(tiny, "x");
                Assert.False(UpdatePackageApplier.ValidateZipName(tiny, out error));

                var noManifest = Path.Combine(dir, "BraratroKiosk_Update_nomanifest.zip");
                // A 200-byte entry clears the size check, but with no manifest in the archive the
                // file is refused with the manifest error.
                using (var zip = System.IO.Compression.ZipFile.Open(noManifest, System.IO.Compression.ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("pkg/a.txt").Open()))
                    w.Write(new string('a', 200));
                Assert.False(UpdatePackageApplier.ValidateZipName(noManifest, out error));
                Assert.Equal("Нет update-manifest.txt", error);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
