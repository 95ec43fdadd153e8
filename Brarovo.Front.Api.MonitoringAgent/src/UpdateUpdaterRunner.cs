/*
 * Executes one update job read from a job file, which also serves as the progress record: each
 * step change is saved back to it, and the run ends with status ready_for_apk or failed. Run takes
 * an exclusive per-command lock file, resolves the deploy roots and checks the install profile. It
 * then either copies an earlier backup back over the roots, or stops the host, backs the roots up
 * and overlays the ZIP on each. Both modes then start services and the front and wait for the
 * infra healthcheck. On an apply failure, the backup is restored and the host restarted before the
 * error is recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class UpdateUpdaterRunner
    {
        /// <summary>
        /// Returns a process exit code: 2 when the job file is missing or unreadable, 3 when the
        /// lock cannot be opened, 1 after a failure in the main sequence, and 0 when the host is
        /// ready for the APK step. For codes 2 and 3 nothing is written to the job file.
        /// </summary>
        public static int Run(string jobPath)
        {
            if (string.IsNullOrWhiteSpace(jobPath) || !File.Exists(jobPath))
            {
                Console.Error.WriteLine("update-job не найден: " + jobPath);
                return 2;
            }

            UpdateJobFile job;
            try
            {
                job = UpdateJobFile.Load(jobPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Не удалось прочитать job: " + ex.Message);
                return 2;
            }

            // Append and SetStep write into Result.Steps without null checks, so both are created
            // here when the loaded job lacks them.
            if (job.Result == null)
            {
                job.Result = new UpdateCommandResult
                {
                    Steps = new List<UpdateStepEntry>(),
                    Version = job.Version
                };
            }

            if (job.Result.Steps == null)
            {
                job.Result.Steps = new List<UpdateStepEntry>();
            }

            // FileShare.None makes the open fail while another process holds this command's lock
            // file, so a second Updater for the same command exits with 3. Any other error here,
            // such as the jobs directory not being creatable, gives the same code and message.
            var lockPath = UpdateJobFile.LockPathFor(job.CommandId);
            FileStream? lockStream = null;
            try
            {
                Directory.CreateDirectory(UpdateJobFile.JobsDirectory);
                lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                Console.Error.WriteLine("Updater уже запущен (lock): " + lockPath);
                return 3;
            }

            // backupRoot is set only when an overlay method returns, and lifecycle as soon as an
            // overlay captures the snapshot. The failure path uses both to decide what it can
            // stop, restore and restart.
            string? backupRoot = null;
            var roots = ResolveRoots(job);
            UpdateHostLifecycle.Snapshot? lifecycle = null;
            // Any other mode, including null, runs the apply path.
            var isRestore = string.Equals(job.Mode, "restore", StringComparison.OrdinalIgnoreCase);

            try
            {
                // Saved before any host work, so the job file shows the run has begun even if the
                // process dies early.
                job.Status = "running";
                job.Message = isRestore ? "Updater: откат из backup…" : "Updater: выполняется";
                job.Result.Step = "updater_running";
                Persist(job, jobPath);

                // Thrown inside the try so an empty root list ends as a recorded failure with code
                // 1; TryEmergencyRestore skips its work when there are no roots.
                if (roots.Count == 0)
                {
                    throw new InvalidOperationException("DeployRoots пусты");
                }

                SetStep(job, jobPath, "checking_install_profile", "Updater: проверка kiosk.install.json…");
                KioskInstallProfile.EnsureAllPresent(
                    roots.Select(r => r.Item2),
                    msg => Append(job, "checking_install_profile", true, msg));

                if (isRestore)
                {
                    backupRoot = RunRestoreOverlay(job, jobPath, roots, out lifecycle);
                }
                else
                {
                    backupRoot = RunApplyOverlay(job, jobPath, roots, out lifecycle);
                }

                StartServicesAndFront(job, jobPath, lifecycle);
                EnsureInfraHealthy(job, jobPath, lifecycle);
                // ready_for_apk is reported in both modes, so the waiting agent resumes from the
                // same status after an apply or a restore.
                job.Status = "ready_for_apk";
                job.Message = isRestore
                    ? "Updater: откат готов — ждём агент"
                    : "Updater готов — ждём агент для APK";
                job.Error = null;
                job.Result.Step = "ready_for_apk";
                job.Result.Message = job.Message;
                Append(job, "ready_for_apk", true, job.Message!);
                Persist(job, jobPath);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Updater failed: " + ex.Message);
                // Runs before the status is written, because the message and step below depend on
                // RolledBack. A failure inside the apply leaves its backup only in job.BackupDir.
                TryEmergencyRestore(job, jobPath, lifecycle, backupRoot ?? job.BackupDir, roots, isRestore);
                job.Status = "failed";
                job.Error = ex.Message;
                job.Message = job.Result.RolledBack
                    ? "Updater: ошибка, выполнен откат: " + ex.Message
                    : "Updater: ошибка: " + ex.Message;
                // RolledBack is true either because the emergency restore finished, or because a
                // restore-mode run had already copied the backup back before a later step failed.
                job.Result.Step = job.Result.RolledBack ? "rolled_back" : "failed";
                job.Result.Error = ex.Message;
                job.Result.Message = job.Message;
                Append(job, job.Result.Step!, false, job.Message!);
                Persist(job, jobPath);
                return 1;
            }
            finally
            {
                // The lock is closed and its file deleted on every exit from the main sequence.
                // Failures of either are ignored so they cannot change the exit code.
                try
                {
                    lockStream?.Dispose();
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(lockPath))
                    {
                        File.Delete(lockPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds (label, full path) pairs. Blank and non-existent entries are dropped, paths are
        /// made absolute and deduplicated case-insensitively, and the label is the last folder
        /// name. For example, C:\Kiosk\App\ becomes (App, C:\Kiosk\App\), because separators are
        /// trimmed only for the label.
        /// </summary>
        private static List<Tuple<string, string>> ResolveRoots(UpdateJobFile job)
        {
            return (job.DeployRoots ?? new List<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => Tuple.Create(Path.GetFileName(r.TrimEnd('\\', '/')) ?? r, r))
                .ToList();
        }


        /// <summary>
        /// Restore mode copies an existing backup back over the roots. The host is captured and
        /// stopped first, with all stop messages logged under rolled_back instead of the usual
        /// stopping steps. RolledBack is set only after RestoreAll returns.
        /// </summary>
        private static string RunRestoreOverlay(
            UpdateJobFile job,
            string jobPath,
            List<Tuple<string, string>> roots,
            out UpdateHostLifecycle.Snapshot lifecycle)
        {
            var backupRoot = job.BackupDir;
            if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot))
            {
                // Checked before the host is touched, so a missing backup fails without stopping
                // anything.
                throw new InvalidOperationException("BackupDir пуст или не найден: " + backupRoot);
            }

            SetStep(job, jobPath, "rolled_back", "Updater: откат файлов из backup…");
            lifecycle = UpdateHostLifecycle.Capture(roots.Select(r => r.Item2));
            AppendProfile(job, lifecycle, "Restore");
            // Out parameters cannot be used inside a lambda, so the snapshot is copied to a local
            // for the unlock callback below.
            var snap = lifecycle;
            StopServicesThenFront(job, jobPath, snap, logStep: "rolled_back");
            UpdateBackup.RestoreAll(backupRoot, roots,
                msg => Append(job, "rolled_back", true, msg),
                () =>
                {
                    Append(job, "rolled_back", true, "Повторный unlock UI перед копированием…");
                    UpdateHostLifecycle.ReleaseUiFileLocks(snap, msg => Append(job, "rolled_back", true, msg));
                });
            job.Result.RolledBack = true;
            Append(job, "rolled_back", true, "Файлы восстановлены из backup");
            return backupRoot;
        }


        /// <summary>
        /// Apply mode checks the ZIP before stopping anything. It then captures and stops the host,
        /// backs every root up into one new backup root, and overlays the ZIP on each root in
        /// order. lifecycle is assigned through the out parameter before the stop, so Run's failure
        /// path has the snapshot even when stopping, backup or copying throws.
        /// </summary>
        private static string RunApplyOverlay(
            UpdateJobFile job,
            string jobPath,
            List<Tuple<string, string>> roots,
            out UpdateHostLifecycle.Snapshot lifecycle)
        {
            if (string.IsNullOrWhiteSpace(job.ZipPath) || !File.Exists(job.ZipPath))
            {
                throw new FileNotFoundException("ZIP не найден", job.ZipPath);
            }

            lifecycle = UpdateHostLifecycle.Capture(roots.Select(r => r.Item2));
            AppendProfile(job, lifecycle, "Профиль");
            StopServicesThenFront(job, jobPath, lifecycle);

            SetStep(job, jobPath, "backing_up", "Updater: резервная копия…");
            var backupRoot = UpdateBackup.CreateBackupRoot(job.CommandId);
            // Set before the first root is copied, and saved by the Persist below once all roots
            // are backed up, before any package file is written.
            job.BackupDir = backupRoot;
            job.Result.BackupDir = backupRoot;

            foreach (var (label, root) in roots)
            {
                UpdateBackup.BackupDirectory(root, backupRoot, label,
                    msg => Append(job, "backing_up", true, msg));
            }
            Persist(job, jobPath);

            SetStep(job, jobPath, "applying", "Updater: наложение пакета…");
            var totalCopied = 0;
            // The first root with any failed copy throws, quoting at most five of its errors.
            // Later roots are left untouched, and roots already overwritten are restored by the
            // failure path from the backup made above.
            foreach (var (label, root) in roots)
            {
                var apply = UpdatePackageApplier.Apply(job.ZipPath!, root,
                    msg => Append(job, "applying", true, label + ": " + msg));
                totalCopied += apply.Copied;
                if (apply.Failed > 0)
                {
                    throw new InvalidOperationException("Ошибки копирования в " + label + ": "
                                                        + string.Join("; ", apply.Errors.Take(5)));
                }
            }

            // Copied counts are summed over roots; for example, 120 and 35 give 155.
            Append(job, "applying", true, "Скопировано " + totalCopied);
            return backupRoot;
        }

        /// <summary>
        /// Stops in a fixed order: host services and UI first, then the front with a 90 s limit,
        /// then EnsureStoppedForApply with another 90 s. With logStep null, each phase gets its own
        /// saved step (stopping, stopping_front). With logStep set, nothing is saved and every
        /// message is logged under that name.
        /// </summary>
        private static void StopServicesThenFront(
            UpdateJobFile job,
            string jobPath,
            UpdateHostLifecycle.Snapshot lifecycle,
            string? logStep = null)
        {
            var servicesStep = logStep ?? "stopping";
            if (logStep == null)
            {
                SetStep(job, jobPath, "stopping", "Updater: остановка UI + SSP / Integration / Scanner…");
            }

            UpdateHostLifecycle.Stop(lifecycle,
                msg => Append(job, servicesStep, true, msg),
                false);

            var frontStep = logStep ?? "stopping_front";
            if (logStep == null)
            {
                SetStep(job, jobPath, "stopping_front", "Updater: остановка iikoFront ("
                    + UpdateFrontHost.DescribeMode(lifecycle) + ")…");
            }

            UpdateFrontHost.Stop(lifecycle,
                msg => Append(job, frontStep, true, msg),
                TimeSpan.FromSeconds(90));

            UpdateHostLifecycle.EnsureStoppedForApply(lifecycle, TimeSpan.FromSeconds(90),
                msg => Append(job, frontStep, true, msg));
        }

        /// <summary>
        /// When the snapshot allows a KioskOps boot, the UI is left out of Start and handled on the
        /// KioskOps path. Otherwise the UI starts with the services and the front is started
        /// directly. In both cases services get up to 90 s to become ready before any front start.
        /// </summary>
        private static void StartServicesAndFront(
            UpdateJobFile job,
            string jobPath,
            UpdateHostLifecycle.Snapshot lifecycle)
        {
            var useKioskOps = UpdateHostLifecycle.CanBootViaKioskOps(lifecycle);
            SetStep(job, jobPath, "starting", useKioskOps
                ? "Updater: запуск SSP / Integration (UI/Front → KioskOps)…"
                : "Updater: запуск SSP / Integration / UI…");

            UpdateHostLifecycle.Start(lifecycle,
                msg => Append(job, "starting", true, msg),
                includeUi: !useKioskOps);

            UpdateHostLifecycle.WaitServicesReady(lifecycle, TimeSpan.FromSeconds(90),
                msg => Append(job, "starting", true, msg));

            if (useKioskOps)
            {
                BootUiAndFrontViaKioskOps(job, jobPath, lifecycle);
                return;
            }

            SetStep(job, jobPath, "starting_front", "Updater: запуск iikoFront ("
                + UpdateFrontHost.DescribeMode(lifecycle) + ")…");
            UpdateFrontHost.Start(lifecycle,
                msg => Append(job, "starting_front", true, msg));
        }

        private static void BootUiAndFrontViaKioskOps(
            UpdateJobFile job,
            string jobPath,
            UpdateHostLifecycle.Snapshot lifecycle)
        {
            // A front run through the cash server is started before KioskOps runs.
            if (UpdateFrontHost.UsesCashServer(lifecycle))
            {
                SetStep(job, jobPath, "starting_front", "Updater: запуск iikoFront (служба) перед KioskOps…");
                UpdateFrontHost.Start(lifecycle,
                    msg => Append(job, "starting_front", true, msg));
            }

            var kioskOps = UpdateHostLifecycle.PickKioskOpsExe(lifecycle);
            if (string.IsNullOrWhiteSpace(kioskOps) || !File.Exists(kioskOps))
            {
                throw new InvalidOperationException(
                    "KioskOps.exe не найден для --scheduled-start");
            }

            SetStep(job, jobPath, "starting_front", "Updater: KioskOps --scheduled-start…");
            Append(job, "starting_front", true, "KioskOps: " + kioskOps);
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = kioskOps,
                Arguments = "--scheduled-start",
                WorkingDirectory = Path.GetDirectoryName(kioskOps) ?? "",
                UseShellExecute = false
            };

            using (var p = System.Diagnostics.Process.Start(psi))
            {
                if (p == null)
                {
                    throw new InvalidOperationException("Не удалось запустить KioskOps --scheduled-start");
                }

                // Waits at most 5 minutes (300000 ms). On timeout the process is killed, a kill
                // failure is ignored, and the timeout error is still thrown.
                if (!p.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                    }

                    throw new InvalidOperationException(
                        "KioskOps --scheduled-start не завершился за 5 мин");
                }

                // A non-zero exit code throws, with a message pointing to KioskOps's own log in
                // the temp folder.
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "KioskOps --scheduled-start завершился с кодом " + p.ExitCode +
                        " (лог %TEMP%\\KioskOps-scheduled-start.log)");
                }
            }

            Append(job, "starting_front", true, "KioskOps --scheduled-start: OK");
        }

        /// <summary>
        /// The requirements come from the snapshot, so SSP and Integration are checked only when
        /// the profile needs them. The first wait lasts up to 180 s. If it fails, the front is
        /// restarted, services get 60 s, and a second check runs for up to 120 s; only that second
        /// failure throws, so these waits total up to 360 s plus the restart.
        /// </summary>
        private static void EnsureInfraHealthy(
            UpdateJobFile job,
            string jobPath,
            UpdateHostLifecycle.Snapshot lifecycle)
        {
            SetStep(job, jobPath, "healthcheck", "Updater: infra Front / SSP / Integration…");
            var need = new UpdateInfraHealthcheck.Requirements
            {
                RequireSsp = lifecycle.NeedSsp,
                RequireIntegration = lifecycle.NeedIntegration,
                FrontViaCashServer = lifecycle.FrontViaCashServer,
                DeployRoots = lifecycle.DeployRoots
            };
            if (!need.RequireSsp)
            {
                Append(job, "healthcheck", true, "SSP: пропуск (нет в профиле)");
            }

            if (!need.RequireIntegration)
            {
                Append(job, "healthcheck", true, "Integration: пропуск (нет в профиле)");
            }

            var hc = UpdateInfraHealthcheck.Wait(job.Endpoints, TimeSpan.FromSeconds(180),
                msg => Append(job, "healthcheck", true, msg), need);
            if (hc.Ok)
            {
                return;
            }

            // The first failure is recorded as a not-ok step but does not end the run.
            Append(job, "healthcheck", false, hc.Message);
            Append(job, "restarting_front", true, "Infra fail — Restart iikoFront…");
            UpdateFrontHost.Restart(lifecycle,
                msg => Append(job, "restarting_front", true, msg));
            UpdateHostLifecycle.WaitServicesReady(lifecycle, TimeSpan.FromSeconds(60),
                msg => Append(job, "starting", true, msg));
            hc = UpdateInfraHealthcheck.Wait(job.Endpoints, TimeSpan.FromSeconds(120),
                msg => Append(job, "healthcheck", true, msg), need);
            if (!hc.Ok)
            {
                throw new InvalidOperationException(hc.Message);
            }
        }

        /// <summary>
        /// Rollback for apply runs only, and only with a backup path and at least one root. With a
        /// snapshot, it stops the host, copies the backup back and restarts as
        /// StartServicesAndFront does, but without the service wait or healthcheck; without a
        /// snapshot it only copies files. RolledBack is set only when all of this succeeds. Any
        /// exception is logged as a failed rolled_back step and swallowed, so Run still reports the
        /// original error.
        /// </summary>
        private static void TryEmergencyRestore(
            UpdateJobFile job,
            string jobPath,
            UpdateHostLifecycle.Snapshot? snap,
            string? backupRoot,
            List<Tuple<string, string>> roots,
            bool isRestore)
        {
            if (isRestore || string.IsNullOrEmpty(backupRoot) || roots.Count == 0)
            {
                return;
            }

            try
            {
                Append(job, "rolled_back", true, "Updater: откат после ошибки apply…");
                if (snap != null)
                {
                    UpdateHostLifecycle.Stop(snap,
                        msg => Append(job, "rolled_back", true, msg),
                        false);
                    UpdateFrontHost.Stop(snap,
                        msg => Append(job, "rolled_back", true, msg),
                        null);
                }

                UpdateBackup.RestoreAll(backupRoot!, roots,
                    msg => Append(job, "rolled_back", true, msg),
                    () =>
                    {
                        if (snap == null)
                        {
                            return;
                        }

                        Append(job, "rolled_back", true, "Повторный unlock UI перед копированием…");
                        UpdateHostLifecycle.ReleaseUiFileLocks(snap, msg => Append(job, "rolled_back", true, msg));
                    });
                if (snap != null)
                {
                    var useKioskOps = UpdateHostLifecycle.CanBootViaKioskOps(snap);
                    UpdateHostLifecycle.Start(snap,
                        msg => Append(job, "starting", true, "после ошибки: " + msg),
                        includeUi: !useKioskOps);
                    if (useKioskOps)
                    {
                        BootUiAndFrontViaKioskOps(job, jobPath, snap);
                    }
                    else
                    {
                        UpdateFrontHost.Start(snap,
                            msg => Append(job, "starting_front", true, "после ошибки: " + msg));
                    }
                }

                job.Result.RolledBack = true;
            }
            catch (Exception rollbackEx)
            {
                Append(job, "rolled_back", false, "Откат не удался: " + rollbackEx.Message);
            }
        }

        /// <summary>
        /// Logs the captured host profile as one updater_running step; uiPaths is 0 when the
        /// snapshot has no UI path list.
        /// </summary>
        private static void AppendProfile(
            UpdateJobFile job,
            UpdateHostLifecycle.Snapshot lifecycle,
            string prefix)
        {
            Append(job, "updater_running", true,
                prefix + ": FrontViaCashServer=" + lifecycle.FrontViaCashServer
                + " ssp=" + lifecycle.NeedSsp
                + " integration=" + lifecycle.NeedIntegration
                + " scanner=" + lifecycle.NeedScanner
                + " uiPaths=" + (lifecycle.UiExePaths?.Count ?? 0));
        }

        /// <summary>
        /// Updates the current step and message on both Result and the job, adds a history entry
        /// and saves the file, so each phase change reaches readers of the job file at once.
        /// </summary>
        private static void SetStep(UpdateJobFile job, string path, string step, string message)
        {
            job.Result.Step = step;
            job.Result.Message = message;
            job.Message = message;
            Append(job, step, true, message);
            Persist(job, path);
        }

        /// <summary>
        /// Adds a UTC-timestamped history entry in memory and echoes it to the console; reaching
        /// the file needs SetStep or Persist. Only the newest 100 entries are kept: a job loaded
        /// with 102 entries has 103 after an add, and the oldest 3 are removed.
        /// </summary>
        private static void Append(UpdateJobFile job, string name, bool ok, string message)
        {
            job.Result.Steps.Add(new UpdateStepEntry
            {
                Name = name,
                At = DateTimeOffset.UtcNow.ToString("o"),
                Ok = ok,
                Message = message
            });
            if (job.Result.Steps.Count > 100)
            {
                job.Result.Steps.RemoveRange(0, job.Result.Steps.Count - 100);
            }

            Console.WriteLine((ok ? "[ok] " : "[!] ") + name + ": " + message);
        }

        /// <summary>
        /// Save errors are only printed, so a job file that cannot be written does not stop the
        /// update, and its readers see older state.
        /// </summary>
        private static void Persist(UpdateJobFile job, string path)
        {
            try
            {
                job.Save(path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Save job: " + ex.Message);
            }
        }
    }
}
