/*
 * Tests the updater's job-file mode end to end against a temporary kiosk root. Each test writes a
 * package zip and a prepared job file, runs the runner on that job's path, then reloads the job to
 * check its status, result steps and the files on disk. The constructor replaces the static
 * process probe with a check for a marker file that the fake front script creates, so a health
 * check passes only after the runner has started the front. Dispose puts the probe back and
 * deletes the root, the backup folder and the job file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Xunit;

namespace MonitoringAgent.Tests
{
    /// <summary>
    /// MonitoringAgent.Updater's job-path mode on a kiosk root whose profile needs no Windows service.
    /// The front it restarts is a script beside the root; the process probe sees it once it ran.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly KioskRoot _kiosk = new KioskRoot();
        private readonly string _started;
        /// <summary>
        /// A random id keeps the job file and backup paths of separate test runs apart. The range
        /// is 100000 up to int.MaxValue minus one.
        /// </summary>
        private readonly long _commandId = new Random().Next(100000, int.MaxValue);
        /// <summary>
        /// The probe is static and shared by every test, so the original is kept here for Dispose
        /// to restore.
        /// </summary>
        private readonly Func<string[], bool> _probe = LocalEndpointProbe.AnyProcessRunning;

        public UpdaterTests()
        {
            var front = Path.Combine(_kiosk.Front, "Brarovo.Front.Main.exe");
            // The front is a shell script marked executable through chmod, so these tests need a
            // Unix host with /bin/sh and chmod.
            File.WriteAllText(front, "#!/bin/sh\ntouch \"$(dirname \"$0\")/front-started\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + front + "\"").WaitForExit();
            _started = Path.Combine(_kiosk.Front, "front-started");
            // The replacement probe ignores the process names it is given and only checks whether
            // the marker file exists.
            LocalEndpointProbe.AnyProcessRunning = names => File.Exists(_started);
        }

        public void Dispose()
        {
            LocalEndpointProbe.AnyProcessRunning = _probe;
            _kiosk.Dispose();
            // Errors are swallowed because these paths may never have been created if a test
            // stopped early.
            try { Directory.Delete(UpdateBackup.CreateBackupRoot(_commandId), true); } catch { }
            try { File.Delete(UpdateJobFile.PathFor(_commandId)); } catch { }
        }

        /// <summary>
        /// corruptHashOf is passed through to Package, which names the entry whose hash is spoiled
        /// so the manifest check fails.
        /// </summary>
        private UpdateJobFile Job(string corruptHashOf = null)
        {
            var zip = Path.Combine(_kiosk.Front, "BraratroKiosk_Update_2.0.zip");
            File.WriteAllBytes(zip, KioskRoot.Package(new Dictionary<string, string>
            {
                { KioskRoot.PluginDll, "plugin v2" },
                { "readme.txt", "new" }
            }, corruptHashOf));
            var job = new UpdateJobFile
            {
                CommandId = _commandId,
                Version = "2.0",
                Mode = UpdateJobFile.ModeApply,
                ZipPath = zip,
                DeployRoots = new List<string> { _kiosk.Root },
                Endpoints = new List<UpdateJobEndpoint>(),
                Status = UpdateJobFile.StatusPrepared
            };
            job.Save();
            return job;
        }

        [Fact]
        public void ApplyBacksUpCopiesAndRestartsThenRestoreModePutsTheBackupBack()
        {
            Job();
            // Exit code 0 means the apply succeeded.
            Assert.Equal(0, UpdateUpdaterRunner.Run(UpdateJobFile.PathFor(_commandId)));

            var applied = UpdateJobFile.Load(UpdateJobFile.PathFor(_commandId));
            Assert.Equal("ready_for_apk", applied.Status);
            Assert.Equal("plugin v2", _kiosk.Read(KioskRoot.PluginDll));
            Assert.Equal("new", _kiosk.Read("readme.txt"));
            // The backup keeps the replaced file under BackupDir in a Kiosk subfolder.
            Assert.Equal("plugin v1", File.ReadAllText(Path.Combine(applied.BackupDir, "Kiosk", KioskRoot.PluginDll)));
            Assert.True(File.Exists(_started));
            Assert.Contains(applied.Result.Steps, s => s.Name == "healthcheck" && s.Message.StartsWith("Infra OK стабильно"));

            // The same job is rerun in restore mode. Deleting the marker first proves that the
            // restore starts the front again.
            applied.Mode = UpdateJobFile.ModeRestore;
            applied.Save();
            File.Delete(_started);
            Assert.Equal(0, UpdateUpdaterRunner.Run(UpdateJobFile.PathFor(_commandId)));

            var restored = UpdateJobFile.Load(UpdateJobFile.PathFor(_commandId));
            Assert.True(restored.Result.RolledBack);
            Assert.Equal("plugin v1", _kiosk.Read(KioskRoot.PluginDll));
            Assert.True(File.Exists(_started));
        }

        private static System.Diagnostics.Process KioskOps(string folder)
        {
            Directory.CreateDirectory(folder);
            // A copy of sleep named KioskOps gives a process with the name the lifecycle looks
            // for, and the argument 60 keeps it alive.
            File.Copy("/bin/sleep", Path.Combine(folder, "KioskOps"));
            return System.Diagnostics.Process.Start(Path.Combine(folder, "KioskOps"), "60");
        }

        [Fact]
        public void KioskOpsInASiblingFolderIsNeitherCountedNorStopped()
        {
            var demo = KioskOps(Path.Combine(_kiosk.Front, "Plugins", "Kiosk-demo", "KioskOps"));
            System.Diagnostics.Process old = null;
            try
            {
                var snap = UpdateHostLifecycle.Capture(new[] { _kiosk.Root });
                Assert.False(snap.KioskOpsWasRunning);

                // This process starts after Capture, so it is not in the snapshot, and Stop must
                // leave it running.
                old = KioskOps(Path.Combine(_kiosk.Root, "KioskOps-old"));
                UpdateHostLifecycle.Stop(snap, null);
                Assert.False(old.HasExited);
            }
            finally
            {
                // Both processes are killed in finally so they never outlive the test.
                demo.Kill();
                old?.Kill();
            }
        }

        [Fact]
        public void ApplyThatFailsTheManifestRestoresTheBackup()
        {
            Job(corruptHashOf: "readme.txt");
            Assert.Equal(1, UpdateUpdaterRunner.Run(UpdateJobFile.PathFor(_commandId)));

            var failed = UpdateJobFile.Load(UpdateJobFile.PathFor(_commandId));
            Assert.Equal("failed", failed.Status);
            Assert.True(failed.Result.RolledBack, string.Join("\n", failed.Result.Steps.Select(s => s.Name + " " + s.Ok + " " + s.Message)));
            Assert.Equal("rolled_back", failed.Result.Step);
            Assert.Equal("plugin v1", _kiosk.Read(KioskRoot.PluginDll));
            Assert.Equal(2, UpdateUpdaterRunner.Run(Path.Combine(_kiosk.Front, "missing.json")));
        }
    }
}
