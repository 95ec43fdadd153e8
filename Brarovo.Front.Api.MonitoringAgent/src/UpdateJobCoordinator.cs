/*
 * Runs one cloud update command at a time. Accept checks the request, creates a JobState and
 * starts a pool thread. That thread checks install profiles, downloads the ZIP and an APK verified
 * by SHA-256, and, if asked, waits until every registered MonitoringId has been reported closed
 * through HandleNotifyShiftClosed. It then writes a job file, saves a resume record in settings,
 * launches the detached Updater and schedules this process to exit. In the next process, Pump
 * calls TryStartResumeAfterUpdater, which loads that record and runs RunAfterUpdater: it waits for
 * the Updater's status, checks health and the plugin, offers the APK to Android kiosks and
 * completes the command. A failed check hands a restore job back to the Updater. The fields _job
 * and _resumeStarted are guarded by _gate, and a saved resume record blocks new commands until it
 * is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// <c>ExecuteAfterShiftClose</c>: пакет скачивается сразу; после закрытия всех смен агент запускает
    /// <c>MonitoringAgent.Updater</c> (stop/apply/start включая Front).
    /// ShiftClosed приходит от плагинов через notifyShiftClosed по MonitoringId из реестра.
    /// </summary>
    internal sealed class UpdateJobCoordinator
    {
        /// <summary>
        /// Source of every MonitoringId, plugin path, kiosk id and endpoint set used for shift
        /// waiting, deploy roots, health checks and APK offers.
        /// </summary>
        private readonly KioskRegistry _registry;
        private readonly AgentLogStore _logs;
        /// <summary>
        /// Holds the persisted resume JSON under the key "updateResumeJson", and the apiKey and
        /// unique id read when a job is rebuilt after a restart.
        /// </summary>
        private readonly AgentSettingsStore _settings;
        /// <summary>
        /// The single in-memory job. It is null when idle, after a handoff to the Updater, or after
        /// a cloud abort, and is only reassigned while _gate is held.
        /// </summary>
        private JobState _job;
        /// <summary>
        /// Set when a resume run starts so later Pump calls do not start RunAfterUpdater a second
        /// time. ClearResumeUnlocked and CompleteUpdaterHandoff reset it.
        /// </summary>
        private bool _resumeStarted;
        /// <summary>
        /// Monitor used for all reads and writes of _job, _resumeStarted and a job's Result that
        /// can race between the cloud thread, plugin notifications and worker threads.
        /// </summary>
        private readonly object _gate = new object();

        public UpdateJobCoordinator(KioskRegistry registry, AgentLogStore logs, AgentSettingsStore settings)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>Идёт обновление или сохранён resume после Updater — второе не запускать и не trust-abort.</summary>
        public bool HasActiveJob
        {
            // Counts as active when the in-memory job is unfinished, or when a resume record is
            // still saved. The second case covers the gap after a handoff, when _job is already
            // null.
            get
            {
                lock (_gate)
                {
                    if (_job != null && !_job.Finished)
                        return true;
                }
                return HasSavedResume();
            }
        }

        /// <summary>
        /// Checks run in a fixed order: saved resume, redelivered id, job already with the Updater,
        /// replace a pending job, parse, check URLs, create the job. All of it, including the calls
        /// to the cloud client, runs under _gate.
        /// </summary>
        public void Accept(CloudCommand command, CloudAgentClient client, string uniqueId, string apiKey, string cloudBaseUrl)
        {
            if (command == null)
                return;
            lock (_gate)
            {
                // While the previous job sits between the Updater and its resume, every new
                // command is completed as failed with update_resume_busy.
                if (HasSavedResume())
                {
                    client.Complete(uniqueId, apiKey, command.Id, false, AgentJson.Serialize(new UpdateCommandResult
                    {
                        Step = "failed",
                        Message = "Идёт продолжение предыдущего обновления (Updater/APK)",
                        Error = "update_resume_busy"
                    }));
                    return;
                }
                if (_job != null && !_job.Finished)
                {
                    // The same command delivered again is ignored without an answer, so the
                    // running job is neither restarted nor completed twice.
                    if (_job.CommandId == command.Id)
                        return;
                    // A job already handed to the Updater cannot be replaced, because its files
                    // are being applied outside this process.
                    if (_job.HandedToUpdater)
                    {
                        client.Complete(uniqueId, apiKey, command.Id, false, AgentJson.Serialize(new UpdateCommandResult
                        {
                            Step = "failed",
                            Message = "Уже выполняется другое обновление #" + _job.CommandId + " (Updater)",
                            Error = "update_busy"
                        }));
                        return;
                    }
                    // задача ещё не передана Updater — новая заменяет старую
                    _job.Finished = true;
                    _job.Result.Step = "failed";
                    _job.Result.Message = "Заменено задачей #" + command.Id;
                    _job.Result.Error = "superseded";
                    _logs.Write("update", "Снято #" + _job.CommandId + " → новая #" + command.Id, null, "warn");
                    _job = null;
                }

                UpdateCommandRequest req;
                try
                {
                    // A request that deserializes to null becomes an empty request. It then fails
                    // the URL check below with packageUrl_missing.
                    req = AgentJson.Deserialize<UpdateCommandRequest>(command.RequestJson) ?? new UpdateCommandRequest();
                }
                catch (Exception ex)
                {
                    client.Complete(uniqueId, apiKey, command.Id, false, AgentJson.Serialize(new UpdateCommandResult
                    {
                        Step = "failed",
                        Message = "Некорректный requestJson: " + ex.Message,
                        Error = ex.Message
                    }));
                    return;
                }

                // At least one usable URL is required. For example, packages [null, {Url:" "}]
                // with no packageUrl counts as missing.
                var hasUrl = !string.IsNullOrWhiteSpace(req.PackageUrl);
                var hasMulti = req.Packages != null && req.Packages.Any(p => p != null && !string.IsNullOrWhiteSpace(p.Url));
                if (!hasUrl && !hasMulti)
                {
                    client.Complete(uniqueId, apiKey, command.Id, false, AgentJson.Serialize(new UpdateCommandResult
                    {
                        Step = "failed",
                        Message = "packageUrl / packages пусты",
                        Error = "packageUrl_missing"
                    }));
                    return;
                }

                // MonitoringIds are trimmed and deduplicated without regard to case, so "K1" and "
                // k1 " become one required shift. If the flag is off or no kiosk has an id, the
                // set is empty and the shift wait is skipped.
                var required = req.ExecuteAfterShiftClose
                    ? _registry.ListAll()
                        .Where(k => !string.IsNullOrWhiteSpace(k.MonitoringId))
                        .Select(k => k.MonitoringId.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                    : new List<string>();

                // A null cloudBaseUrl is stored as empty. The prepare thread then ends the job
                // locally without reporting to the cloud.
                _job = new JobState
                {
                    CommandId = command.Id,
                    Request = req,
                    UniqueId = uniqueId,
                    ApiKey = apiKey,
                    CloudBaseUrl = cloudBaseUrl ?? string.Empty,
                    RequiredShiftIds = new HashSet<string>(required, StringComparer.OrdinalIgnoreCase),
                    ShiftClosedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    Result = new UpdateCommandResult
                    {
                        Step = "delivered",
                        Version = req.Version,
                        ExecuteAfterShiftClose = req.ExecuteAfterShiftClose,
                        Steps = new List<UpdateStepEntry>(),
                        ShiftClosed = Array.Empty<string>(),
                        AwaitingShift = required.Count > 0 ? required.ToArray() : Array.Empty<string>(),
                        Message = "Команда получена"
                    }
                };
                // The step is recorded and reported before the thread starts, so the cloud sees
                // "delivered" before any later step. StartPrepareThread runs here under _gate.
                AppendStep(_job, "delivered", true, "Команда доставлена агенту");
                ReportProgress(client, _job);
                StartPrepareThread(_job);
            }
        }

        /// <summary>notifyShiftClosed от доверенного плагина — отмечает закрытую смену по MonitoringId.</summary>
        public string HandleNotifyShiftClosed(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            // Only a trusted kiosk registrar may mark a shift closed. Every outcome is returned as
            // a JSON object rather than thrown.
            if (!AgentSecurity.IsTrustedKioskRegistrar(callerPluginName, callerPluginModuleId))
                return AgentJson.Serialize(new { success = false, message = "NotifyShiftClosed: недоверенный caller" });

            string monitoringId = null;
            try
            {
                // A null request parses as an empty object and ends in monitoringId_required.
                // Malformed JSON, or a monitoringId that cannot be read as a string, ends in
                // bad_json.
                var o = Newtonsoft.Json.Linq.JObject.Parse(requestJson ?? "{}");
                monitoringId = (string)o["monitoringId"];
            }
            catch
            {
                return AgentJson.Serialize(new { success = false, message = "bad_json" });
            }
            monitoringId = (monitoringId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(monitoringId))
                return AgentJson.Serialize(new { success = false, message = "monitoringId_required" });

            JobState job;
            lock (_gate)
            {
                job = _job;
                // With no job waiting, the call still reports success, so the notification counts
                // as handled rather than as an error.
                if (job == null || job.Finished || job.HandedToUpdater)
                    return AgentJson.Serialize(new { success = true, message = "no_active_waiting_update", monitoringId });

                // Any id is recorded, including ids outside the required set. The count in the
                // progress text is therefore the number of closed ids received and can go above
                // the required count, for example 3/2.
                job.ShiftClosedIds.Add(monitoringId);
                RefreshShiftArrays(job);
                var progress = "Смена закрыта: " + monitoringId + " (" + job.ShiftClosedIds.Count + "/" + job.RequiredShiftIds.Count + ")";
                AppendStep(job, "waiting_shift", true, progress);
                // The headline step only changes while the job is at delivered or waiting_shift,
                // so a later step such as downloading is not overwritten. The entry is still added
                // to the step list.
                if (job.Result.Step == "waiting_shift" || job.Result.Step == "delivered")
                {
                    job.Result.Step = "waiting_shift";
                    job.Result.Message = progress;
                }
            }
            _logs.Write("update", "ShiftClosed " + monitoringId + " for #" + job.CommandId);
            // Readiness is computed after the lock is released. It is true only when every
            // required id is among the closed ids.
            return AgentJson.Serialize(new { success = true, message = "ok", monitoringId, ready = IsShiftReady(job) });
        }

        /// <summary>
        /// First gives a saved resume record a chance to start. Then, for a job not yet handed to
        /// the Updater, it republishes progress. A false reply from the cloud is treated as a
        /// cancellation.
        /// </summary>
        public void Pump(CloudAgentClient client)
        {
            TryStartResumeAfterUpdater();
            lock (_gate)
            {
                var job = _job;
                if (job == null || job.Finished || job.HandedToUpdater)
                    return;
                RefreshShiftArrays(job);
                // ReportProgress returns true when the call throws, so only an explicit false from
                // the cloud aborts the job, never a network error.
                if (!ReportProgress(client, job))
                    AbortJobUnlocked(job, "Отменено в облаке");
            }
        }

        /// <summary>После перезапуска Front — продолжить Android/health без нового update от облака.</summary>
        public void TryStartResumeAfterUpdater()
        {
            UpdateResumeState resume;
            lock (_gate)
            {
                // Nothing happens while a resume run has already started or an unfinished job is
                // in memory.
                if (_resumeStarted || (_job != null && !_job.Finished))
                    return;
                resume = LoadResume();
                if (resume == null)
                    return;
                // A resume record whose job file is missing cannot be continued, so it is
                // discarded and _resumeStarted is reset.
                if (string.IsNullOrWhiteSpace(resume.JobFilePath) || !File.Exists(resume.JobFilePath))
                {
                    ClearResumeUnlocked();
                    return;
                }
                // The rebuilt job is marked as started and handed over. Pump and
                // HandleNotifyShiftClosed then ignore it, and StartPrepareThread would not run it.
                _resumeStarted = true;
                _job = JobFromResume(resume);
                _job.UpdateThreadStarted = true;
                _job.HandedToUpdater = true;
            }
            _logs.Write("update", "Resume после Updater #" + resume.CommandId, null, "info");
            // The post-Updater pipeline runs on a pool thread because it blocks for minutes while
            // waiting for status, health and the APK download.
            ThreadPool.QueueUserWorkItem(_ => RunAfterUpdater(_job, resume.JobFilePath));
        }

        private void StartPrepareThread(JobState job)
        {
            // Prevents a second prepare thread for the same job and never starts one for a
            // finished job.
            if (job.UpdateThreadStarted || job.Finished)
                return;
            job.UpdateThreadStarted = true;
            ThreadPool.QueueUserWorkItem(_ => RunPrepareAndHandoff(job));
        }

        private void RunPrepareAndHandoff(JobState job)
        {
            // Builds its own client from the job's base URL, because it runs after Accept has
            // returned. With no URL, the job is only finished locally and logged, and the cloud
            // command is not completed.
            var baseUrl = job.CloudBaseUrl ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                FinishWithoutClient(job, false, "cloud baseUrl пуст");
                return;
            }
            var client = new CloudAgentClient(baseUrl);
            try
            {
                // Deploy roots are the existing plugin folders from the registry. An empty list
                // throws into the failure path below.
                var roots = ResolveApplyRoots();
                if (roots.Count == 0)
                    throw new InvalidOperationException("Не найдены каталоги плагинов/deploy.");

                SetStep(job, client, "checking_install_profile", "Проверка kiosk.install.json…");
                // Each message from the profile check is recorded as a checking_install_profile
                // step.
                KioskInstallProfile.EnsureAllPresent(roots, msg => AppendStep(job, "checking_install_profile", true, msg));
                AppendStep(job, "checking_install_profile", true, "Профили установки OK (" + roots.Count + " корень/корней)");
                ReportProgress(client, job);

                SetStep(job, client, "downloading", "Скачивание пакета…");
                job.LocalZipPath = DownloadPackage(job);

                // The APK is downloaded only when an ApkUrl is given and at least one registered
                // plugin needs it. The expected hash is then mandatory.
                if (!string.IsNullOrWhiteSpace(job.Request.ApkUrl) && !ShouldSkipApkDownload())
                {
                    var hash = (job.Request.ApkSha256 ?? string.Empty).Trim();
                    if (hash.Length == 0)
                        throw new InvalidOperationException("apkSha256 обязателен при apkUrl");
                    job.LocalApkPath = DownloadUrl(job.Request.ApkUrl, Path.Combine(Path.GetTempPath(), "AgentUpdateApk_" + job.CommandId + ".apk"));
                    var actual = ComputeSha256Hex(job.LocalApkPath);
                    // ComputeSha256Hex returns uppercase hex, so the comparison ignores case to
                    // accept a lowercase expected hash.
                    if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("APK SHA256 mismatch: got " + actual + ", expected " + hash);
                    // The expected hash is stored only after it matches. OfferApkToAndroid skips
                    // the offer when this stays empty.
                    job.LocalApkSha256 = hash;
                    AppendStep(job, "downloading", true, "APK скачан, SHA256 OK");
                }
                else if (!string.IsNullOrWhiteSpace(job.Request.ApkUrl))
                {
                    AppendStep(job, "downloading", true, "APK пропущен — нет Android UI");
                }

                SetStep(job, client, "verifying", "Проверка пакета…");
                string zipErr;
                if (!UpdatePackageApplier.ValidateZipName(job.LocalZipPath, out zipErr))
                    throw new InvalidOperationException(zipErr);

                // May block until every required shift closes, or until the job is cancelled in
                // the cloud or replaced by a newer command.
                WaitForShiftCloseIfNeeded(job, client);
                // A job superseded or cancelled in the cloud while it prepared never reaches the Updater.
                if (job.Finished)
                    throw new InvalidOperationException("Обновление отменено до запуска Updater");

                // The job file is named by command id. JobFilePath is set before the handoff so
                // SaveResume records where the Updater will write its status.
                var jobFile = BuildJobFile(job, roots);
                var jobPath = UpdateJobFile.PathFor(job.CommandId);
                jobFile.Save(jobPath);
                job.JobFilePath = jobPath;

                SetStep(job, client, "updater_running", "Запуск MonitoringAgent.Updater (stop/apply/start включая Front)…");
                // After this call the process is scheduled to exit, and the job continues in
                // RunAfterUpdater in the next process.
                CompleteUpdaterHandoff(job, client, jobPath, "updater_running", "Updater запущен — агент уступит Front", "apply handoff #" + job.CommandId);
            }
            catch (Exception ex)
            {
                _logs.Write("update", "prepare failed #" + job.CommandId + ": " + ex.Message, null, "warn");
                try { PluginContext.Log.Warn("MonitoringAgent: update prepare failed #" + job.CommandId + ": " + ex.Message); } catch { }
                job.Result.Error = ex.Message;
                job.Result.Step = "failed";
                job.Result.Message = "Ошибка подготовки обновления: " + ex.Message;
                AppendStep(job, "failed", false, job.Result.Message);
                // Removes any resume record, including one already saved if the handoff itself
                // threw after SaveResume. A dead job therefore cannot block later commands.
                ClearResume();
                // Completes the cloud command as failed first, then deletes the downloaded ZIP and
                // APK.
                Finish(job, client, false);
                TryDelete(job.LocalZipPath);
                TryDelete(job.LocalApkPath);
            }
        }

        /// <summary>Продолжение после обновления Front/IikoIntegration через Updater — на уже поднятом Front.</summary>
        private void RunAfterUpdater(JobState job, string jobFilePath)
        {
            // Runs in the restarted process. The client comes from the base URL saved in the
            // resume record.
            var client = new CloudAgentClient(job.CloudBaseUrl ?? string.Empty);
            try
            {
                SetStep(job, client, "updater_running", "Ожидание готовности Updater…");
                // Polls the job file for up to 15 minutes. Every status line becomes a step and a
                // progress report. A timeout throws into the catch below, which tries a restore.
                var fileDone = WaitJobReady(jobFilePath, TimeSpan.FromMinutes(15), msg =>
                {
                    AppendStep(job, "updater_running", true, msg);
                    ReportProgress(client, job);
                });

                MergeUpdaterFileIntoJob(job, fileDone);

                // An Updater failure is reported with the Updater's own step and message. No
                // restore is started from here, because the Updater already ran.
                if (string.Equals(fileDone.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    job.Result.Step = fileDone.Result?.Step ?? "failed";
                    job.Result.Message = fileDone.Message ?? fileDone.Error ?? "Updater failed";
                    job.Result.Error = fileDone.Error ?? job.Result.Message;
                    Finish(job, client, false);
                    ClearResume();
                    return;
                }

                // False means a restore was handed to the Updater and this process is exiting. The
                // finally block then keeps the temp files, because the job is not Finished.
                if (!RunPostUpdaterHealth(job, client, jobFilePath, fileDone.Endpoints))
                    return;

                SetStep(job, client, "checking_plugin", "Проверка iikoKioskPlugin на диске…");
                // Waits up to 60 seconds for the plugin to show up as promoted in the deploy roots
                // the Updater wrote. A failure throws into the restore path.
                var plugin = UpdatePluginCheck.WaitPromoted(
                    fileDone.DeployRoots ?? new List<string>(),
                    TimeSpan.FromSeconds(60),
                    msg => AppendStep(job, "checking_plugin", true, msg));
                if (!plugin.Ok)
                    throw new InvalidOperationException(plugin.Message);

                // The APK is offered only for a real update, not after a rollback. Problems inside
                // OfferApkToAndroid are recorded as steps and do not fail the job.
                if (!job.Result.RolledBack)
                    OfferApkToAndroid(job, client);
                else
                    AppendStep(job, "offering_apk", true, "APK пропущен: выполнен откат");

                // A rollback with healthy services is still completed as unsuccessful. The job
                // file is updated with the final status, and a failed save is ignored.
                if (job.Result.RolledBack)
                {
                    job.Result.Step = "rolled_back";
                    job.Result.Error = "rolled_back";
                    job.Result.Message = "Откат выполнен, health OK — точка на предыдущей версии (обновление не применено)";
                    AppendStep(job, "rolled_back", true, job.Result.Message);
                    try
                    {
                        fileDone.Status = "failed";
                        fileDone.Message = job.Result.Message;
                        fileDone.Error = job.Result.Error;
                        fileDone.Result = job.Result;
                        fileDone.Save(jobFilePath);
                    }
                    catch { }
                    Finish(job, client, false);
                }
                else
                {
                    // On success the job file is updated to completed, so the Updater and later
                    // runs see the final result.
                    job.Result.Step = "completed";
                    job.Result.Error = null;
                    job.Result.Message = "Обновление " + (job.Request?.Version) + " применено";
                    AppendStep(job, "completed", true, job.Result.Message);
                    try
                    {
                        fileDone.Status = "completed";
                        fileDone.Message = job.Result.Message;
                        fileDone.Result = job.Result;
                        fileDone.Save(jobFilePath);
                    }
                    catch { }
                    Finish(job, client, true);
                }
                ClearResume();
            }
            catch (Exception ex)
            {
                _logs.Write("update", "resume APK failed #" + job.CommandId + ": " + ex.Message, null, "warn");
                job.Result.Error = ex.Message;
                // If there was no rollback yet, a restore is attempted using the job file on disk.
                // When it is handed off the process is exiting, so nothing more is reported here.
                if (!job.Result.RolledBack && HandOffRestoreToUpdater(job, client, TryLoadJob(jobFilePath), ex.Message))
                    return;
                job.Result.Step = "failed";
                // After a rollback no second restore is tried, and the command fails with a
                // message saying the restore was not confirmed.
                job.Result.Message = job.Result.RolledBack
                    ? "Откат выполнен, но восстановление не подтверждено: " + ex.Message
                    : "Ошибка после Updater: " + ex.Message;
                AppendStep(job, "failed", false, job.Result.Message);
                Finish(job, client, false);
                ClearResume();
            }
            finally
            {
                // Resumed jobs always have HandedToUpdater set, so the temp files are deleted only
                // once the job is Finished. After a restore handoff they stay for the restore job
                // that references them.
                if (job.Finished || !job.HandedToUpdater)
                {
                    TryDelete(job.LocalZipPath);
                    TryDelete(job.LocalApkPath);
                }
            }
        }

        /// <summary>
        /// The Updater's step list replaces the agent's list only when it is non-empty. RolledBack
        /// can only be raised to true here, never cleared. BackupDir is taken when present.
        /// </summary>
        private static void MergeUpdaterFileIntoJob(JobState job, UpdateJobFile file)
        {
            if (file?.Result?.Steps != null && file.Result.Steps.Count > 0)
                job.Result.Steps = file.Result.Steps;
            if (file?.Result != null && file.Result.RolledBack)
                job.Result.RolledBack = true;
            if (!string.IsNullOrWhiteSpace(file?.BackupDir))
                job.Result.BackupDir = file.BackupDir;
        }

        /// <returns>true — health ok, можно ставить плагин; false — передан restore в Updater, агент уступает Front.</returns>
        private bool RunPostUpdaterHealth(JobState job, CloudAgentClient client, string jobFilePath, IList<UpdateJobEndpoint> endpoints = null)
        {
            // The same check runs under a different step name after a rollback, so the cloud can
            // tell a normal check from a recovery check.
            var healthStep = job.Result.RolledBack ? "recovery_healthcheck" : "healthcheck";
            SetStep(job, client, healthStep, job.Result.RolledBack
                ? "После отката Updater: проверка сервисов…"
                : "После Updater: проверка сервисов…");
            var roots = ResolveApplyRoots();
            // Captures how the host is run, so the health check knows whether Front is reached
            // through the cash server.
            var lifecycle = UpdateHostLifecycle.Capture(roots);
            // Waits up to 180 seconds for the registered services and the endpoints from the job
            // file. Each message becomes a step and a progress report.
            var health = UpdateHealthcheck.WaitHealthy(
                _registry,
                TimeSpan.FromSeconds(180),
                msg =>
                {
                    AppendStep(job, healthStep, true, msg);
                    ReportProgress(client, job);
                },
                endpoints: endpoints,
                deployRoots: roots,
                frontViaCashServer: lifecycle.FrontViaCashServer);
            if (health.Ok)
            {
                if (job.Result.RolledBack)
                    AppendStep(job, "recovery_healthcheck", true, "Откат Updater OK — health после restore подтверждён, продолжаем пайп");
                return true;
            }

            AppendStep(job, healthStep, false, health.Message);
            ReportProgress(client, job);

            // A failed check after a rollback cannot be rolled back again. The throw reaches
            // RunAfterUpdater's catch, which sees RolledBack and just fails the command.
            if (job.Result.RolledBack)
                throw new InvalidOperationException("После отката health не OK: " + health.Message);

            // If the restore cannot be handed off, the health message is thrown. RunAfterUpdater's
            // catch then makes its own restore attempt before failing.
            if (!HandOffRestoreToUpdater(job, client, TryLoadJob(jobFilePath), health.Message))
                throw new InvalidOperationException(health.Message);
            return false;
        }

        /// <summary>
        /// Returns null when the path is empty, the file is missing or it cannot be read, so the
        /// callers fall back to in-memory data.
        /// </summary>
        private static UpdateJobFile TryLoadJob(string jobFilePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(jobFilePath) && File.Exists(jobFilePath))
                    return UpdateJobFile.Load(jobFilePath);
            }
            catch { }
            return null;
        }

        /// <summary>Откат вне Front: Updater.exe subprocess script-file restore → resume на свежем Front.</summary>
        private bool HandOffRestoreToUpdater(JobState job, CloudAgentClient client, UpdateJobFile fileFromDisk, string reason)
        {
            // The backup folder is looked up in this order: the job file on disk, the job result,
            // then a folder named by command id under the common application data folder.
            var backupDir = fileFromDisk?.BackupDir ?? job.Result?.BackupDir;
            if (string.IsNullOrWhiteSpace(backupDir))
                backupDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "braratroKiosk", "update-backup", job.CommandId.ToString());
            // Without an existing backup folder a restore is impossible. False is returned, and
            // the caller reports the original failure.
            if (string.IsNullOrWhiteSpace(backupDir) || !Directory.Exists(backupDir))
            {
                AppendStep(job, "rolled_back", false, "Откат невозможен: backup не найден (" + reason + ")");
                return false;
            }

            // Deploy roots come only from the job file on disk. They are filtered to existing
            // folders, normalised to full paths and deduplicated without regard to case.
            var roots = (fileFromDisk?.DeployRoots ?? new List<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r))
                .Select(r => Path.GetFullPath(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (roots.Count == 0)
            {
                AppendStep(job, "rolled_back", false, "Откат невозможен: DeployRoots пусты (" + reason + ")");
                return false;
            }

            try
            {
                var jobPath = job.JobFilePath ?? UpdateJobFile.PathFor(job.CommandId);
                // Reuses the job file passed in, otherwise reloads it from the job path, otherwise
                // starts a new file. The fields below then turn it into a prepared restore job.
                var restoreJob = fileFromDisk ?? (File.Exists(jobPath) ? UpdateJobFile.Load(jobPath) : null)
                    ?? new UpdateJobFile { CommandId = job.CommandId };
                restoreJob.CommandId = job.CommandId;
                restoreJob.Mode = "restore";
                restoreJob.BackupDir = backupDir;
                restoreJob.DeployRoots = roots;
                restoreJob.Endpoints = restoreJob.Endpoints ?? new List<UpdateJobEndpoint>();
                restoreJob.Status = "prepared";
                // Truncate keeps long reasons, such as a full exception text, from growing the job
                // file and the step messages without limit.
                restoreJob.Message = "Откат: причина — " + Truncate(reason, 200);
                restoreJob.Error = null;
                restoreJob.Result = job.Result;
                restoreJob.ZipPath = job.LocalZipPath;
                restoreJob.LocalApkPath = job.LocalApkPath;
                restoreJob.LocalApkSha256 = job.LocalApkSha256;
                restoreJob.Version = job.Request?.Version;
                // Saved at the same path the resume record will point to, so the next process
                // waits on this restore job's status.
                restoreJob.Save(jobPath);
                job.JobFilePath = jobPath;

                job.Result.BackupDir = backupDir;
                job.Result.Error = reason;

                SetStep(job, client, "rolled_back", "Запуск Updater для отката (вне Front). Причина: " + Truncate(reason, 160));
                // Saves a fresh resume record, launches the Updater and exits. The next process
                // then resumes and runs the health check in recovery mode.
                CompleteUpdaterHandoff(job, client, jobPath, "rolled_back", "Updater restore запущен — ждём resume", "restore handoff #" + job.CommandId);
                return true;
            }
            catch (Exception restoreEx)
            {
                // The flag is reset so the caller's message does not claim a rollback that never
                // started.
                job.Result.RolledBack = false;
                AppendStep(job, "rolled_back", false, "Не удалось запустить Updater restore: " + restoreEx.Message);
                return false;
            }
        }

        private void CompleteUpdaterHandoff(JobState job, CloudAgentClient client, string jobPath, string step, string message, string exitReason)
        {
            // The resume record is written before the Updater starts and before the exit is
            // scheduled. The next process can then always find the job, however abruptly this one
            // ends.
            SaveResume(job);
            UpdateUpdaterLauncher.StartDetached(jobPath, msg => AppendStep(job, step, true, msg));
            // Kiosk plugins are asked to shut down so the Updater can replace their files.
            // Messages from the launch and the shutdown request are recorded as steps.
            PluginShutdownClient.RequestKioskPlugins(_registry, msg => AppendStep(job, step, true, msg));
            // From here Pump, shift notifications and the supersede logic in Accept leave this job
            // alone.
            job.HandedToUpdater = true;
            job.Result.Message = message;
            AppendStep(job, step, true, message);
            ReportProgress(client, job);
            _logs.Write("update", "#" + job.CommandId + " handed to Updater (" + exitReason + ")", null, "info");
            lock (_gate)
            {
                // _job is cleared only if it is still this job. Resetting _resumeStarted lets
                // TryStartResumeAfterUpdater pick up the saved record if this process keeps
                // running.
                if (ReferenceEquals(_job, job))
                    _job = null;
                _resumeStarted = false;
            }
            ShutdownForUpdateHandler.ScheduleSelfExit(exitReason);
        }

        private static string Truncate(string s, int max)
        {
            // A string longer than max keeps its first max characters plus an ellipsis: 250
            // characters with max 200 gives 201. Null gives an empty string.
            if (!string.IsNullOrEmpty(s) && s.Length > max)
                return s.Substring(0, max) + "…";
            return s ?? string.Empty;
        }

        /// <summary>
        /// Polls every 2 seconds. It returns on ready_for_apk, failed or completed, and any other
        /// status is logged. Read errors, such as a file caught mid-write, are logged and retried.
        /// On timeout it throws, quoting the last status seen, for example "900с" for 15 minutes.
        /// </summary>
        private static UpdateJobFile WaitJobReady(string jobFilePath, TimeSpan timeout, Action<string> log)
        {
            var until = DateTime.UtcNow + timeout;
            UpdateJobFile last = null;
            while (DateTime.UtcNow < until)
            {
                if (!File.Exists(jobFilePath))
                {
                    if (log != null) log("job-файл ещё нет: " + Path.GetFileName(jobFilePath));
                    Thread.Sleep(2000);
                    continue;
                }
                try
                {
                    last = UpdateJobFile.Load(jobFilePath);
                    if (string.Equals(last.Status, "ready_for_apk", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(last.Status, "failed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(last.Status, "completed", StringComparison.OrdinalIgnoreCase))
                    {
                        if (log != null) log("Updater status=" + last.Status);
                        return last;
                    }
                    if (log != null) log("Updater status=" + (last.Status ?? "?") + ": " + last.Message);
                }
                catch (Exception ex)
                {
                    if (log != null) log("Чтение job: " + ex.Message);
                }
                Thread.Sleep(2000);
            }
            throw new TimeoutException("Updater не ответил за " + (int)timeout.TotalSeconds + "с"
                + (last != null ? " (status=" + last.Status + ")" : ""));
        }

        private UpdateJobFile BuildJobFile(JobState job, List<string> roots)
        {
            // One endpoint entry per registry snapshot, without deduplication. Each carries the
            // monitoring id, the SSP and integration base URLs, the module id and the UI platform,
            // for the Updater's checks.
            var eps = new List<UpdateJobEndpoint>();
            foreach (var snap in _registry.ListAll())
            {
                var e = snap.Endpoints;
                eps.Add(new UpdateJobEndpoint
                {
                    MonitoringId = snap.MonitoringId,
                    SspBaseUrl = e?.SspBaseUrl,
                    BraratroIntegrationBaseUrl = e?.IikoIntegrationBaseUrl,
                    CallerPluginModuleId = snap.CallerPluginModuleId,
                    UiPlatform = snap.UiPlatform
                });
            }
            // An apply job starts as prepared. Result is the job's own result object, so the steps
            // so far travel to the Updater.
            return new UpdateJobFile
            {
                CommandId = job.CommandId,
                Version = job.Request?.Version,
                Mode = "apply",
                ZipPath = job.LocalZipPath,
                LocalApkPath = job.LocalApkPath,
                LocalApkSha256 = job.LocalApkSha256,
                DeployRoots = roots,
                Endpoints = eps,
                Status = "prepared",
                Message = "Подготовлено агентом",
                Result = job.Result
            };
        }

        private void OfferApkToAndroid(JobState job, CloudAgentClient client)
        {
            // The offer needs the APK file on disk and its verified hash. Without them the offer
            // is skipped and the host update stands.
            if (string.IsNullOrEmpty(job.LocalApkPath) || !File.Exists(job.LocalApkPath))
                return;
            if (string.IsNullOrWhiteSpace(job.LocalApkSha256))
            {
                AppendStep(job, "offering_apk", false, "APK пропущен: LocalApkSha256 пуст — хост не откатываем");
                return;
            }

            SetStep(job, client, "offering_apk", "Раздача APK Android по LAN…");
            ApkOfferMeta pub;
            try
            {
                // Publishes the APK for LAN download. A publish error is recorded and the offer
                // ends, with no effect on the host result.
                pub = ApkOfferRuntime.Publish(job.LocalApkPath, job.LocalApkSha256, job.Request?.Version);
            }
            catch (Exception pubEx)
            {
                AppendStep(job, "offering_apk", false,
                    "apk_http: fail — " + Truncate(pubEx.Message, 160) + " (хост не откатываем)");
                return;
            }

            if (!ApkOfferRuntime.IsLanReachable || string.IsNullOrWhiteSpace(pub?.PublicUrl))
            {
                AppendStep(job, "offering_apk", false,
                    "apk_http: not_lan_reachable — Android не достучится. Хост не откатываем.");
                return;
            }

            AppendStep(job, "offering_apk", true,
                "apk_http: " + pub.PublicUrl + (string.IsNullOrWhiteSpace(pub.Version) ? "" : " v" + pub.Version) + " (store)");

            // The download-started handler may fire more than once, possibly from another thread.
            // Interlocked.Exchange makes only the first call log and report, and the handler
            // unsubscribes itself.
            int downloadStartedLogged = 0;
            Action onStarted = null;
            onStarted = () =>
            {
                if (Interlocked.Exchange(ref downloadStartedLogged, 1) != 0)
                    return;
                AppendStep(job, "offering_apk", true, "download_started");
                ReportProgress(client, job);
                ApkOfferRuntime.DownloadStarted -= onStarted;
            };
            ApkOfferRuntime.DownloadStarted += onStarted;

            var androidTargets = 0;
            var signalSent = 0;
            // Several registry snapshots can share a kiosk id. Each kiosk is offered the APK only
            // once.
            var kioskIdsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ssp = ResolveSspBaseUrl();
            foreach (var snap in _registry.ListAll())
            {
                var kioskId = (snap.KioskId ?? string.Empty).Trim();
                if (kioskId.Length == 0 || !kioskIdsSeen.Add(kioskId))
                    continue;
                var profile = KioskInstallProfile.TryLoad(snap.PluginPath);
                // Only kiosks whose install profile needs APK distribution are counted as Android
                // targets.
                if (!ApkOfferPolicy.NeedsApkDistribution(profile))
                    continue;
                androidTargets++;
                // Each kiosk uses its own SSP base URL without a trailing slash, and falls back to
                // the first one found in the registry.
                var slotBase = (snap.Endpoints?.SspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
                if (slotBase.Length == 0)
                    slotBase = ssp;
                if (slotBase.Length == 0)
                {
                    AppendStep(job, "offering_apk", false, "no_signal: " + kioskId + " — нет SspBaseUrl в реестре");
                    continue;
                }
                var offer = KioskApkUpdateClient.Offer(slotBase, kioskId, pub.PublicUrl, job.LocalApkSha256 ?? "", pub.Version, 15000);
                if (offer.Success)
                {
                    signalSent++;
                    AppendStep(job, "offering_apk", true,
                        "signal_sent: " + kioskId + " → " + slotBase
                        + (string.IsNullOrEmpty(offer.RequestId) ? "" : " requestId=" + offer.RequestId));
                }
                else
                    AppendStep(job, "offering_apk", false, "no_signal: " + kioskId + " → " + slotBase + " — " + offer.Message);
            }

            // Every early exit unsubscribes the handler, so a later download event cannot touch
            // this job.
            if (androidTargets == 0)
            {
                AppendStep(job, "offering_apk", true, "APK: нет Android-целей — пропуск");
                ApkOfferRuntime.DownloadStarted -= onStarted;
                return;
            }
            if (signalSent == 0)
            {
                AppendStep(job, "offering_apk", false, "no_signal: 0/" + androidTargets + " — SSP недоступен / pending не записан. Хост OK; повторите update или проверьте SSP.");
                ApkOfferRuntime.DownloadStarted -= onStarted;
                return;
            }

            AppendStep(job, "offering_apk", true, "ждём download_started / download_ok…");
            // Waits up to 3 minutes for an Android kiosk to finish the download. A timeout leaves
            // the APK published and the host update completed.
            if (!ApkOfferRuntime.WaitUntilDownloaded(TimeSpan.FromMinutes(3)))
            {
                AppendStep(job, "offering_apk", false,
                    "signal_sent, но download_ok нет за 3 мин — LAN/SignalR. Хост не откатываем; APK в store, админка Android — «Обновление».");
                ApkOfferRuntime.DownloadStarted -= onStarted;
                return;
            }

            // If the download finished before the handler logged it, download_started is added
            // here, so the list always shows it before download_ok.
            if (Volatile.Read(ref downloadStartedLogged) == 0)
                AppendStep(job, "offering_apk", true, "download_started");
            AppendStep(job, "offering_apk", true, "download_ok — Android принял APK");
            ApkOfferRuntime.DownloadStarted -= onStarted;
        }

        private string ResolveSspBaseUrl()
        {
            // Returns the first non-empty SSP base URL from the registry, without a trailing
            // slash, or a fixed local default when none is set.
            foreach (var snap in _registry.ListAll())
            {
                var ssp = (snap.Endpoints?.SspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
                if (ssp.Length > 0)
                    return ssp;
            }
            return "http://127.0.0.1:6400";
        }

        private List<string> ResolveApplyRoots()
        {
            // Registry order is kept. Paths are made absolute and deduplicated without regard to
            // case, and missing folders are skipped.
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var snap in _registry.ListAll())
            {
                var root = (snap.PluginPath ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    continue;
                root = Path.GetFullPath(root);
                if (seen.Add(root))
                    roots.Add(root);
            }
            return roots;
        }

        private string DownloadPackage(JobState job)
        {
            string chosenUrl;
            string chosenFileName;
            var list = job.Request.Packages;
            // With a package list, the ZIP is chosen to match the Front API version read from the
            // local plugin manifests. Its URL and file name are written back into the request, so
            // the job file and resume record name the package actually used.
            if (list != null && list.Any(p => p != null && !string.IsNullOrWhiteSpace(p.Url)))
            {
                var local = ResolveLocalFrontApi();
                var chosen = UpdatePackageApplier.SelectPackage(list, local);
                if (chosen == null || string.IsNullOrWhiteSpace(chosen.Url))
                    throw new InvalidOperationException("Не удалось выбрать ZIP под Front API " + (local ?? "?"));
                chosenUrl = chosen.Url;
                // The file name comes from the package entry, otherwise from the last segment of
                // the URL path. Path.GetFileName strips any folders given in the name.
                chosenFileName = string.IsNullOrWhiteSpace(chosen.FileName)
                    ? Path.GetFileName(new Uri(chosenUrl).AbsolutePath)
                    : Path.GetFileName(chosen.FileName);
                AppendStep(job, "downloading", true,
                    "ZIP выбран: " + chosenFileName + " (Front " + (chosen.FrontApi ?? local ?? "?") + ")");
                job.Request.PackageFileName = chosenFileName;
                job.Request.PackageUrl = chosenUrl;
            }
            else
            {
                chosenUrl = job.Request.PackageUrl;
                chosenFileName = string.IsNullOrWhiteSpace(job.Request.PackageFileName)
                    ? "BraratroKiosk_Update_package.zip"
                    : Path.GetFileName(job.Request.PackageFileName);
            }
            // Makes sure there is a ".zip" name. For example, name "pkg" with command 42 becomes
            // "AgentUpdateZip_42_pkg.zip" in the temp folder.
            if (string.IsNullOrWhiteSpace(chosenFileName))
                chosenFileName = "BraratroKiosk_Update_package.zip";
            if (!chosenFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                chosenFileName += ".zip";
            var path = Path.Combine(Path.GetTempPath(), "AgentUpdateZip_" + job.CommandId + "_" + chosenFileName);
            return DownloadUrl(chosenUrl, path);
        }

        private string ResolveLocalFrontApi()
        {
            // Uses the first plugin whose manifest yields a Front API value. Null means none was
            // found, and the error text then shows "?".
            foreach (var snap in _registry.ListAll())
            {
                var api = UpdatePackageApplier.ReadFrontApiFromManifest(snap.PluginPath);
                if (!string.IsNullOrWhiteSpace(api))
                    return api;
            }
            return null;
        }

        /// <summary>Ни одному зарегистрированному плагину APK не нужен — не скачиваем.</summary>
        private bool ShouldSkipApkDownload()
        {
            // Collects every non-empty plugin path. The APK is skipped only when the policy finds
            // that none of them needs it.
            var roots = new List<string>();
            foreach (var snap in _registry.ListAll())
            {
                if (!string.IsNullOrWhiteSpace(snap.PluginPath))
                    roots.Add(snap.PluginPath);
            }
            return !ApkOfferPolicy.ShouldDownloadApkForRoots(roots);
        }

        private static string DownloadUrl(string url, string destPath)
        {
            // Blocks the worker thread for up to 30 minutes. The whole body is buffered in memory
            // before it is written. A non-success status throws HttpRequestException into the
            // prepare failure path.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var resp = http.GetAsync(url).GetAwaiter().GetResult())
            {
                resp.EnsureSuccessStatusCode();
                var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                File.WriteAllBytes(destPath, bytes);
                return destPath;
            }
        }

        private static string ComputeSha256Hex(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                // The 32-byte hash becomes 64 uppercase hex characters, two per byte via "X2".
                var hash = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        private void WaitForShiftCloseIfNeeded(JobState job, CloudAgentClient client)
        {
            // Returns at once when waiting was not requested or no shift is required. If every
            // shift is already closed, this is recorded and no wait happens.
            if (!job.Request.ExecuteAfterShiftClose || job.RequiredShiftIds.Count == 0)
                return;
            if (IsShiftReady(job))
            {
                AppendStep(job, "waiting_shift", true, "Смены уже закрыты");
                return;
            }
            SetStep(job, client, "waiting_shift", "Пакет готов; ожидание закрытия смены (" + job.RequiredShiftIds.Count + ")");
            // Once a second, under _gate, it checks readiness, refreshes the shift lists and
            // reports progress. A false reply from the cloud aborts the job. Accept can also end
            // the loop by marking the job Finished when a newer command replaces it.
            while (!job.Finished)
            {
                lock (_gate)
                {
                    if (IsShiftReady(job))
                        break;
                    RefreshShiftArrays(job);
                    if (!ReportProgress(client, job))
                    {
                        AbortJobUnlocked(job, "Отменено в облаке");
                        break;
                    }
                }
                Thread.Sleep(1000);
            }
            // Any way of leaving the loop without readiness throws, so the prepare thread never
            // writes a job file for a cancelled job.
            if (job.Finished)
                throw new InvalidOperationException("Обновление отменено во время ожидания смены");
            AppendStep(job, "waiting_shift", true, "Все смены закрыты");
        }

        private void SetStep(JobState job, CloudAgentClient client, string step, string message)
        {
            // Step, message, step entry and progress report change together under _gate. The log
            // write happens after the lock is released.
            lock (_gate)
            {
                job.Result.Step = step;
                job.Result.Message = message;
                AppendStep(job, step, true, message);
                if (client != null)
                    ReportProgress(client, job);
            }
            _logs.Write("update", "#" + job.CommandId + " " + step + ": " + message);
        }

        private void Finish(JobState job, CloudAgentClient client, bool success)
        {
            lock (_gate)
            {
                // Finished is set before the cloud call, so the job counts as done even if
                // completion fails. That failure is only logged.
                job.Finished = true;
                RefreshShiftArrays(job);
                try
                {
                    client.Complete(job.UniqueId, job.ApiKey, job.CommandId, success, AgentJson.Serialize(job.Result));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("MonitoringAgent: update complete failed: " + ex.Message);
                }
            }
        }

        private void FinishWithoutClient(JobState job, bool success, string message)
        {
            // Used when no cloud client can be built. The result is updated in memory and logged,
            // and nothing is sent to the cloud.
            lock (_gate)
            {
                job.Finished = true;
                job.Result.Step = success ? "completed" : "failed";
                job.Result.Message = message;
                job.Result.Error = success ? null : message;
            }
            _logs.Write("update", "#" + job.CommandId + " " + message, null, success ? "info" : "warn");
        }

        private static bool ReportProgress(CloudAgentClient client, JobState job)
        {
            // Returns the cloud's answer, where false means cancelled. A thrown error is logged
            // and counted as true, so a network problem never cancels a job.
            try
            {
                RefreshShiftArrays(job);
                return client.ReportProgress(job.UniqueId, job.ApiKey, job.CommandId, AgentJson.Serialize(job.Result));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: update progress failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// The caller must hold _gate. The job is marked failed with error "cancelled" and _job is
        /// cleared if it is still this job.
        /// </summary>
        private void AbortJobUnlocked(JobState job, string message)
        {
            job.Finished = true;
            job.Result.Step = "failed";
            job.Result.Message = message;
            job.Result.Error = "cancelled";
            AppendStep(job, "failed", false, message);
            if (ReferenceEquals(_job, job))
                _job = null;
            _logs.Write("update", "#" + job.CommandId + " " + message, null, "warn");
        }

        private static void AppendStep(JobState job, string name, bool ok, string message)
        {
            if (job.Result.Steps == null)
                job.Result.Steps = new List<UpdateStepEntry>();
            job.Result.Steps.Add(new UpdateStepEntry
            {
                Name = name,
                At = DateTimeOffset.UtcNow.ToString("o"),
                Ok = ok,
                Message = message
            });
            // The step list is capped at 80 entries, dropping the oldest. At 81 entries, one is
            // removed from the front.
            if (job.Result.Steps.Count > 80)
                job.Result.Steps.RemoveRange(0, job.Result.Steps.Count - 80);
        }

        private static bool IsShiftReady(JobState job)
        {
            // With nothing required the job is always ready. Closed ids outside the required set
            // have no effect.
            if (job.RequiredShiftIds.Count == 0)
                return true;
            foreach (var id in job.RequiredShiftIds)
            {
                if (!job.ShiftClosedIds.Contains(id))
                    return false;
            }
            return true;
        }

        private static void RefreshShiftArrays(JobState job)
        {
            // When waiting is not requested, both arrays are reported empty. Otherwise both are
            // sorted without regard to case, so the reported lists keep a stable order.
            if (job.Request == null || !job.Request.ExecuteAfterShiftClose)
            {
                job.Result.ShiftClosed = Array.Empty<string>();
                job.Result.AwaitingShift = Array.Empty<string>();
                return;
            }
            job.Result.ShiftClosed = job.ShiftClosedIds
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            job.Result.AwaitingShift = job.RequiredShiftIds
                .Where(id => !job.ShiftClosedIds.Contains(id))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Ignores null or missing paths and swallows deletion errors, so cleanup never hides the
        /// real result.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        private bool HasSavedResume()
        {
            // Any non-whitespace value counts as a saved resume, even one that LoadResume would
            // later discard as corrupt.
            return !string.IsNullOrWhiteSpace(_settings.Get("updateResumeJson", string.Empty));
        }

        private UpdateResumeState LoadResume()
        {
            var json = _settings.Get("updateResumeJson", string.Empty);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                // A record that cannot be parsed is logged and cleared so it cannot block commands
                // forever. ClearResume takes _gate again, which Monitor allows on the thread that
                // already holds it.
                return AgentJson.Deserialize<UpdateResumeState>(json);
            }
            catch (Exception ex)
            {
                _logs.Write("update", "resume JSON битый: " + ex.Message, null, "warn");
                ClearResume();
                return null;
            }
        }

        private void SaveResume(JobState job)
        {
            // Phase is always awaiting_updater. The request and result are saved too, so the next
            // process can rebuild the job and keep adding to its steps.
            var resume = new UpdateResumeState
            {
                CommandId = job.CommandId,
                CloudBaseUrl = job.CloudBaseUrl,
                Phase = "awaiting_updater",
                JobFilePath = job.JobFilePath,
                LocalZipPath = job.LocalZipPath,
                LocalApkPath = job.LocalApkPath,
                LocalApkSha256 = job.LocalApkSha256,
                Version = job.Request?.Version,
                Request = job.Request,
                Result = job.Result
            };
            _settings.Set("updateResumeJson", AgentJson.Serialize(resume));
        }

        private void ClearResume()
        {
            lock (_gate)
            {
                ClearResumeUnlocked();
            }
        }

        private void ClearResumeUnlocked()
        {
            // A failed write to settings is swallowed. _resumeStarted is reset either way.
            try { _settings.Set("updateResumeJson", string.Empty); } catch { }
            _resumeStarted = false;
        }

        private JobState JobFromResume(UpdateResumeState resume)
        {
            // не ставить _resumeStarted=false — иначе Pump снова вызовет Run
            var job = new JobState
            {
                CommandId = resume.CommandId,
                Request = resume.Request ?? new UpdateCommandRequest(),
                UniqueId = AgentCloudOptions.EnsureUniqueId(_settings),
                ApiKey = _settings.Get("apiKey", string.Empty),
                CloudBaseUrl = resume.CloudBaseUrl ?? string.Empty,
                RequiredShiftIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                ShiftClosedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Result = resume.Result ?? new UpdateCommandResult { Steps = new List<UpdateStepEntry>(), Version = resume.Version },
                LocalZipPath = resume.LocalZipPath,
                LocalApkPath = resume.LocalApkPath,
                LocalApkSha256 = resume.LocalApkSha256,
                JobFilePath = resume.JobFilePath
            };
            return job;
        }

        /// <summary>
        /// Mutable state of one command, shared between the cloud thread, plugin notifications and
        /// a worker thread. Changes that matter across threads go through _gate.
        /// </summary>
        private sealed class JobState
        {
            public long CommandId;
            public UpdateCommandRequest Request;
            public string UniqueId;
            public string ApiKey;
            public string CloudBaseUrl;
            /// <summary>
            /// Required ids are fixed when the command is accepted. Closed ids grow with each
            /// notification, and the job is ready when the first set is contained in the second.
            /// </summary>
            public HashSet<string> RequiredShiftIds;
            public HashSet<string> ShiftClosedIds;
            public UpdateCommandResult Result;
            /// <summary>
            /// Set once a worker thread has been queued for this job, whether for preparation or
            /// for the post-Updater run.
            /// </summary>
            public bool UpdateThreadStarted;
            /// <summary>
            /// True once the Updater owns the files. Pump, shift notifications and replacement by a
            /// newer command then ignore the job.
            /// </summary>
            public bool HandedToUpdater;
            /// <summary>
            /// Set by completion, abort or replacement. Wait loops and the prepare thread check it
            /// to stop early.
            /// </summary>
            public bool Finished;
            public string LocalZipPath;
            public string LocalApkPath;
            public string LocalApkSha256;
            /// <summary>
            /// Path of the file shared with the Updater for status and result. It is saved in the
            /// resume record.
            /// </summary>
            public string JobFilePath;
        }
    }
}
