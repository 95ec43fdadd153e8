/*
 * Tests the agent's self-update in its two halves. AgentSelfUpdater accepts a command, downloads
 * and checks the package, stages it and launches an updater. AgentSelfUpdateRunner swaps the
 * plug-in files, waits for the new agent's alive marker and rolls back when needed. Each test gets
 * its own temp directory: a root for the pending, result and alive files, and a plugin folder
 * holding an agent DLL reading "agent 1.0" plus a data database. The constructor creates it and
 * Dispose deletes it. Download and launch are passed in as delegates, and FakeHost records host
 * calls so their order can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class SelfUpdateTests : IDisposable
    {
        private const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";
        /// <summary>
        /// A new GUID per instance gives every test a separate directory, since xUnit creates a
        /// fresh class instance for each test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "self-update-" + Guid.NewGuid().ToString("N"));
        private readonly string _root;
        private readonly string _plugin;

        public SelfUpdateTests()
        {
            _root = Path.Combine(_dir, "root");
            _plugin = Path.Combine(_dir, "plugin");
            Directory.CreateDirectory(_root);
            Directory.CreateDirectory(Path.Combine(_plugin, "data"));
            File.WriteAllText(Path.Combine(_plugin, SelfUpdateFiles.AgentDllName), "agent 1.0");
            File.WriteAllText(Path.Combine(_plugin, "data", "monitoring-agent.db"), "db");
        }

        public void Dispose()
        {
            // Clean-up errors are swallowed so a file still locked by a background step cannot
            // fail the test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// The running version is always "1.0" and the list delegate always returns an empty list.
        /// The launch delegate records "exe job" with a single space, which the tests split to get
        /// the job path.
        /// </summary>
        private AgentSelfUpdater Updater(Func<string, string, Action<long>, bool> download, List<string> launched)
        {
            return new AgentSelfUpdater(null, () => new List<string>(), _root, _plugin, () => "1.0",
                download, (exe, job) => launched.Add(exe + " " + job));
        }

        /// <summary>
        /// With no arguments this builds a request that passes the synchronous checks. Each test
        /// overrides one field to break it.
        /// </summary>
        private static string Request(string version = "1.1", string url = "https://cloud.example/agent.zip", string sha = Sha)
        {
            return new JObject { ["version"] = version, ["packageUrl"] = url, ["packageSha256"] = sha }.ToString();
        }

        [Fact]
        public void AcceptRefusesBadRequestsAtOnce()
        {
            var updater = Updater((u, p, r) => true, new List<string>());
            // Each bad field throws InvalidOperationException at once, before any background work.
            // The message names the field that failed: the checksum, the https scheme, or a
            // missing version.
            Assert.Contains("packageSha256", Assert.Throws<InvalidOperationException>(() => updater.Accept(1, Request(sha: "abc"), null, null)).Message);
            Assert.Contains("https", Assert.Throws<InvalidOperationException>(() => updater.Accept(1, Request(url: "http://cloud.example/agent.zip"), null, null)).Message);
            // "1.0.0" is refused as the version already running, although the string is not equal
            // to "1.0".
            Assert.Contains("уже версии", Assert.Throws<InvalidOperationException>(() => updater.Accept(1, Request(version: "1.0.0"), null, null)).Message);
            Assert.Contains("version", Assert.Throws<InvalidOperationException>(() => updater.Accept(1, "{}", null, null)).Message);

            // A pending file written by hand is enough to make the updater busy.
            SelfUpdateFiles.Write(SelfUpdateFiles.PendingPath(_root), new SelfUpdatePending { CommandId = 7, Version = "1.1", StartedUtc = DateTime.UtcNow });
            Assert.True(updater.IsBusy);
            // While busy, a different command id is refused, but the same id 7 is accepted
            // silently.
            Assert.Contains("уже выполняется", Assert.Throws<InvalidOperationException>(() => updater.Accept(8, Request(), null, null)).Message);
            updater.Accept(7, Request(), null, null); // the same command again is ignored
        }

        [Fact]
        public void AcceptDownloadsChecksUnpacksStagesAndLaunchesTheUpdater()
        {
            // All three package entries sit under an "agent/" folder, and one is nested in Sub, to
            // show how the package is unpacked and what is copied.
            var package = Path.Combine(_dir, "package.zip");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "agent/" + SelfUpdateFiles.AgentDllName, "agent/" + AgentSelfUpdater.UpdaterExeName, "agent/Sub/extra.txt" })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write("new " + name);
            }

            var launched = new List<string>();
            var progress = new List<string>();
            string failure = null;
            var updater = Updater((url, path, report) => { File.Copy(package, path); return true; }, launched);
            // The checksum is computed from the real package, so verification passes and the run
            // reaches the handoff.
            updater.Accept(5, Request(sha: AgentSelfUpdater.Sha256Of(package)), progress.Add, e => failure = e);
            // Accept finishes in the background, so the test polls until the launch delegate or
            // the failure callback fires.
            TestHost.WaitUntil(() => launched.Count > 0 || failure != null, "launch");

            Assert.Null(failure);
            var job = SelfUpdateFiles.Read<SelfUpdateJob>(launched[0].Split(' ')[1]);
            // The updater exe is run from WorkDir/updater and gets WorkDir/job.json as its only
            // argument.
            Assert.Equal(Path.Combine(job.WorkDir, "updater", AgentSelfUpdater.UpdaterExeName) + " " + Path.Combine(job.WorkDir, "job.json"), launched[0]);
            Assert.True(File.Exists(Path.Combine(job.StagingDir, SelfUpdateFiles.AgentDllName)));
            // Only the updater exe is copied into the updater folder; the nested extra file is
            // not.
            Assert.False(File.Exists(Path.Combine(job.WorkDir, "updater", "extra.txt")));
            Assert.Equal("1.1", job.Version);
            Assert.Equal("1.0", job.FromVersion);
            // Progress is reported as JSON whose "step" values come in this exact order.
            Assert.Equal(new[] { "downloading", "verifying", "handoff" }, progress.Select(p => JObject.Parse(p).Value<string>("step")));
            // The pending file may be written after the launch, so the test waits for it before
            // reading the command id.
            TestHost.WaitUntil(() => !updater.IsBusy || File.Exists(SelfUpdateFiles.PendingPath(_root)), "pending");
            Assert.Equal(5, SelfUpdateFiles.Read<SelfUpdatePending>(SelfUpdateFiles.PendingPath(_root)).CommandId);
        }

        [Fact]
        public void AcceptWithAWrongChecksumFailsAndLeavesNoPending()
        {
            string failure = null;
            // The downloaded bytes are the text "zip", which does not match the requested
            // checksum. Failure is reported through the callback, and the updater is no longer
            // busy afterwards.
            var updater = Updater((url, path, report) => { File.WriteAllText(path, "zip"); return true; }, new List<string>());
            updater.Accept(6, Request(), null, e => failure = e);
            TestHost.WaitUntil(() => failure != null, "failure");
            Assert.Equal("контрольная сумма пакета не совпала", failure);
            Assert.False(updater.IsBusy);
        }

        /// <summary>
        /// Implements both the host and the recovery interface, so the same object goes into both
        /// runner parameters. OnStart lets a test write the alive marker at the moment the front
        /// starts.
        /// </summary>
        private sealed class FakeHost : ISelfUpdateHost, ISelfUpdateRecovery
        {
            public readonly List<string> Calls = new List<string>();
            public Action OnStart = () => { };
            public bool Running;

            public bool CanStart(out string reason) { reason = null; return true; }
            public void Stop(Action<string> log) { Calls.Add("stop"); Running = false; }
            public void Start(Action<string> log) { Calls.Add("start"); Running = true; OnStart(); }
            public bool IsFrontRunning() => Running;
            public void Arm(Action<string> log) => Calls.Add("arm");
            public void Disarm() => Calls.Add("disarm");
        }

        /// <summary>
        /// The staging folder holds agent "agent 1.1" and a data database reading "empty".
        /// WaitAliveSeconds = 2 bounds how long the runner waits for the alive marker.
        /// </summary>
        private SelfUpdateJob Job()
        {
            var staging = Path.Combine(_dir, "staging");
            Directory.CreateDirectory(Path.Combine(staging, "data"));
            File.WriteAllText(Path.Combine(staging, SelfUpdateFiles.AgentDllName), "agent 1.1");
            File.WriteAllText(Path.Combine(staging, "data", "monitoring-agent.db"), "empty");
            var work = SelfUpdateFiles.WorkDir(_root, 9);
            return new SelfUpdateJob
            {
                CommandId = 9, Version = "1.1", FromVersion = "1.0", PluginDir = _plugin, StagingDir = staging,
                BackupDir = Path.Combine(work, "backup"), WorkDir = work, AliveMarkerPath = SelfUpdateFiles.AlivePath(_root),
                ResultPath = SelfUpdateFiles.ResultPath(_root), WaitAliveSeconds = 2
            };
        }

        private void Alive(SelfUpdateJob job, string version)
        {
            SelfUpdateFiles.Write(job.AliveMarkerPath, new SelfUpdateAlive { Version = version, StartedUtc = DateTime.UtcNow });
        }

        private string Agent() => File.ReadAllText(Path.Combine(_plugin, SelfUpdateFiles.AgentDllName));

        [Fact]
        public void RunAppliesWhenTheNewAgentComesAliveAndKeepsData()
        {
            var job = Job();
            var host = new FakeHost();
            host.OnStart = () => Alive(job, "1.1");
            // Polls every 50 ms. Exit code 0 means the update was applied.
            Assert.Equal(0, AgentSelfUpdateRunner.Run(job, host, TimeSpan.FromMilliseconds(50), host));

            Assert.Equal("agent 1.1", Agent());
            // The data database still reads "db", not the staging copy, so data files survive the
            // swap.
            Assert.Equal("db", File.ReadAllText(Path.Combine(_plugin, "data", "monitoring-agent.db")));
            // Recovery is armed before the front stops and disarmed only after the new agent
            // reports alive.
            Assert.Equal(new[] { "arm", "stop", "start", "disarm" }, host.Calls);
            Assert.Equal(SelfUpdateResult.Applied, SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath).Status);
        }

        [Fact]
        public void RunRollsBackWhenAnotherVersionOrNoAgentComesUp()
        {
            var job = Job();
            var host = new FakeHost();
            host.OnStart = () => Alive(job, "1.0");
            // The agent that comes up reports version 1.0 instead of 1.1, so the runner restores
            // the backup and returns 1.
            Assert.Equal(1, AgentSelfUpdateRunner.Run(job, host, TimeSpan.FromMilliseconds(50), host));

            Assert.Equal("agent 1.0", Agent());
            var result = SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath);
            Assert.Equal(SelfUpdateResult.RolledBack, result.Status);
            Assert.Equal("загрузился агент версии 1.0, а ожидалась 1.1", result.Error);
            // The rollback adds a second stop and start before disarm.
            Assert.Equal(new[] { "arm", "stop", "start", "stop", "start", "disarm" }, host.Calls);

            host.OnStart = () => { };
            // No alive marker is written at all, so the wait times out after WaitAliveSeconds (2
            // s, which the error text quotes) and the old agent is restored.
            Assert.Equal(1, AgentSelfUpdateRunner.Run(job, host, TimeSpan.FromMilliseconds(50), host));
            Assert.Equal("новый агент не вышел на связь за 2 с", SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath).Error);
            Assert.Equal("agent 1.0", Agent());
        }

        [Fact]
        public void RecoverFinishesAnInterruptedUpdateByItsPhase()
        {
            var job = Job();
            var phase = Path.Combine(job.WorkDir, "phase.txt");
            var host = new FakeHost();
            // With no work folder or phase file, recovery does nothing and returns 0.
            Assert.Equal(0, AgentSelfUpdateRunner.Recover(job, host, TimeSpan.FromMilliseconds(50)));
            Assert.Empty(host.Calls);

            // Interrupted before the backup: only the front is started again.
            Directory.CreateDirectory(job.WorkDir);
            // Each phase file states how far the interrupted run got; recovery acts on it and then
            // writes PhaseDone.
            File.WriteAllText(phase, AgentSelfUpdateRunner.PhaseStopping);
            Assert.Equal(1, AgentSelfUpdateRunner.Recover(job, host, TimeSpan.FromMilliseconds(50)));
            Assert.Equal(new[] { "start" }, host.Calls);
            Assert.Equal(AgentSelfUpdateRunner.PhaseDone, File.ReadAllText(phase));

            // Interrupted after the copy, the new agent already up: it stays.
            AgentSelfUpdateRunner.CopyTree(_plugin, job.BackupDir, null, false, null);
            File.WriteAllText(Path.Combine(_plugin, SelfUpdateFiles.AgentDllName), "agent 1.1");
            File.WriteAllText(phase, AgentSelfUpdateRunner.PhaseCopied);
            Alive(job, "1.1");
            // A copied phase plus an alive marker of the target version counts as applied; the new
            // files stay and 0 is returned.
            Assert.Equal(0, AgentSelfUpdateRunner.Recover(job, host, TimeSpan.FromMilliseconds(50)));
            Assert.Equal(SelfUpdateResult.Applied, SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath).Status);
            Assert.Equal("agent 1.1", Agent());

            // Interrupted after the copy with no new agent, or right after the backup: back to the old files.
            foreach (var interrupted in new[] { AgentSelfUpdateRunner.PhaseCopied, AgentSelfUpdateRunner.PhaseBackedUp })
            {
                // The marker is deleted so the 1.1 marker from the step above cannot count.
                // OnStart then writes 1.0, so both phases end restored to the old agent.
                SelfUpdateFiles.TryDelete(job.AliveMarkerPath);
                File.WriteAllText(Path.Combine(_plugin, SelfUpdateFiles.AgentDllName), "agent 1.1");
                File.WriteAllText(phase, interrupted);
                host.OnStart = () => Alive(job, "1.0");
                Assert.Equal(1, AgentSelfUpdateRunner.Recover(job, host, TimeSpan.FromMilliseconds(50)));
                Assert.Equal("agent 1.0", Agent());
                Assert.Equal(SelfUpdateResult.RolledBack, SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath).Status);
            }
        }

        [Fact]
        public void PumpReportsTheUpdaterResultOnceAndDecidesByVersionAfterTimeout()
        {
            var updater = Updater((u, p, r) => true, new List<string>());
            var reports = new List<Tuple<long, bool, JObject>>();
            Action<long, bool, string> complete = (id, ok, json) => reports.Add(Tuple.Create(id, ok, JObject.Parse(json)));

            SelfUpdateFiles.Write(SelfUpdateFiles.PendingPath(_root), new SelfUpdatePending { CommandId = 3, Version = "1.1", FromVersion = "0.9", StartedUtc = DateTime.UtcNow });
            // A pending file with no result file yet produces no report.
            updater.Pump(complete);
            Assert.Empty(reports);

            SelfUpdateFiles.Write(SelfUpdateFiles.ResultPath(_root), new SelfUpdateResult { CommandId = 3, Status = SelfUpdateResult.RolledBack, Error = "boom", Steps = { "s1" } });
            updater.Pump(complete);
            // The second Pump adds nothing, so a result is reported only once; afterwards the
            // updater is no longer busy.
            updater.Pump(complete);
            Assert.Single(reports);
            Assert.False(reports[0].Item2);
            // A RolledBack status is reported as failure with step "rolled_back" and rolledBack
            // set to true.
            Assert.Equal("rolled_back", reports[0].Item3.Value<string>("step"));
            Assert.True(reports[0].Item3.Value<bool>("rolledBack"));
            Assert.False(updater.IsBusy);

            // No result for 30 minutes: the running version decides.
            SelfUpdateFiles.Write(SelfUpdateFiles.PendingPath(_root), new SelfUpdatePending { CommandId = 4, Version = "1.0", StartedUtc = DateTime.UtcNow.AddMinutes(-31) });
            updater.Pump(complete);
            Assert.True(reports[1].Item2);
            Assert.Equal("completed", reports[1].Item3.Value<string>("step"));
        }
    }
}
