/*
 * Checks a downloaded agent package and hands it to a separate updater process, then reports that
 * updater's outcome to the service on a later agent run. Accept validates the command on the
 * command thread and starts a background thread that runs Prepare. Prepare downloads, verifies and
 * unpacks the package, copies the updater, writes the job file and then the pending marker, and
 * launches the updater. Pump runs on the watchdog thread and reads the pending marker and the
 * result file under the root. It reports the outcome through its callback and then removes both
 * files. The pending file and the _busy flag together decide whether another update may start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate
{
    /// <summary>
    /// Обновление агента через выделенный обновлятор (см. SelfUpdateFiles): пакет
    /// проверяется здесь, а замена файлов и перезапуск Front выполняются отдельным
    /// процессом — надёжно и не задевает SSE-поток команд агента по которому идёт
    /// отчёт об успехе. Отчёт об обновлении уходит «из другой жизни» агента: на
    /// успешном запуске агент смотрит результат обновлятора и досылает его.
    /// Потокобезопасно: Accept (SSE-поток), Pump/MarkAlive (сторожевой поток).
    /// </summary>
    internal sealed class AgentSelfUpdater
    {
        /// <summary>
        /// The package payload must contain this executable, and it is launched from the separate
        /// updater copy, not from the payload.
        /// </summary>
        public const string UpdaterExeName = "MonitoringAgent.Updater.exe";
        /// <summary>
        /// Passed as the third argument to DetachedProcess.Start, together with the updater path
        /// and the job path.
        /// </summary>
        public const string UpdaterSwitch = "--agent";

        /// <summary>
        /// 300 MiB, that is 314,572,800 bytes, checked both against the Content-Length header and
        /// against the running byte count while the package downloads.
        /// </summary>
        private const long MaxPackageBytes = 300L * 1024 * 1024;
        /// <summary>
        /// 600 MiB, compared with the sum of the declared uncompressed entry lengths before
        /// anything is extracted.
        /// </summary>
        private const long MaxUnpackedBytes = 600L * 1024 * 1024;
        /// <summary>
        /// Pump counts failed report calls in pending.ReportAttempts, and on the 20th failure it
        /// stops retrying and clears the pending state.
        /// </summary>
        private const int MaxReportAttempts = 20;
        /// <summary>
        /// Measured from pending.StartedUtc; once it passes, Pump builds its own verdict instead of
        /// waiting for the updater.
        /// </summary>
        private static readonly TimeSpan ResultTimeout = TimeSpan.FromMinutes(30);

        private readonly AgentLogStore _logs;
        private readonly string _root;
        private readonly string _pluginDir;
        private readonly string _dataDir;
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked so that the alive marker is written once
        /// per process.
        /// </summary>
        private int _aliveMarked;
        private readonly Func<string> _currentVersion;
        private readonly Func<IList<string>> _deployRoots;
        private readonly Func<string, string, Action<long>, bool> _download;
        private readonly Action<string, string> _launch;
        /// <summary>
        /// Set to 1 by Accept's CompareExchange and cleared when the background thread ends, so it
        /// covers only the in-process preparation.
        /// </summary>
        private int _busy;

        /// <summary>
        /// Each null argument falls back to a production default, so callers can swap the download,
        /// the launch, the version source or the directories.
        /// </summary>
        public AgentSelfUpdater(
            AgentLogStore logs,
            Func<IList<string>> deployRoots,
            string root = null,
            string pluginDir = null,
            Func<string> currentVersion = null,
            Func<string, string, Action<long>, bool> download = null,
            Action<string, string> launch = null)
        {
            _logs = logs;
            _deployRoots = deployRoots ?? (() => new List<string>());
            _root = root ?? SelfUpdateFiles.Root;
            _pluginDir = pluginDir ?? AgentDatabase.PluginDirectory;
            // The data directory is resolved only when no plugin directory was passed in, so an
            // explicit pluginDir leaves DataDir in the job null.
            _dataDir = pluginDir == null ? SafeDataDir() : null;
            _currentVersion = currentVersion ?? CloudAgentClient.AgentVersion;
            _download = download ?? Download;
            _launch = launch ?? ((exe, job) => DetachedProcess.Start(exe, job, UpdaterSwitch));
        }

        /// <summary>
        /// Yields null if the module path cannot be read, and that null then goes into the job as
        /// FrontExeHint.
        /// </summary>
        private static string CurrentProcessPath()
        {
            try { return Process.GetCurrentProcess().MainModule.FileName; }
            catch { return null; }
        }

        private static string SafeDataDir()
        {
            try { return AgentDatabase.DefaultDataDirectory; }
            catch { return null; }
        }

        /// <summary>Обновление идёт: подготовлено, но ещё не закончено.</summary>
        public bool IsBusy => System.Threading.Volatile.Read(ref _busy) != 0 ||
                              SelfUpdateFiles.Read<SelfUpdatePending>(SelfUpdateFiles.PendingPath(_root)) != null;

        /// <summary>Вызывается со сторожевого потока раз за запуск: «после обновления
        /// агент запустился» — основание для обновлятора снять миграционные копии.</summary>
        public void MarkAlive()
        {
            // Only the first call in a process gets past this point, because Exchange returns the
            // previous value.
            if (Interlocked.Exchange(ref _aliveMarked, 1) != 0)
                return;
            try
            {
                SelfUpdateFiles.Write(SelfUpdateFiles.AlivePath(_root),
                    new SelfUpdateAlive { Version = _currentVersion(), StartedUtc = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                // Resetting the flag after a failed write lets a later call try to write the
                // marker again.
                Interlocked.Exchange(ref _aliveMarked, 0);
                Log("отметка «агент на связи» не записана: " + ex.Message, "warn");
            }
        }

        /// <summary>Команда агенту получена: версия/ссылка/контрольная сумма. Не-null
        /// исключение — сразу отказ (уйдёт в итог команды); иначе подготовка идёт в
        /// фоне и итог придёт отчётом об обновлении.</summary>
        public void Accept(long commandId, string requestJson, Action<string> progress, Action<string> fail)
        {
            // A resent copy of the command that is already pending returns silently before any
            // validation runs, so it is not refused as a busy update.
            var pending = SelfUpdateFiles.Read<SelfUpdatePending>(SelfUpdateFiles.PendingPath(_root));
            if (pending != null && pending.CommandId == commandId)
                return; // эта же команда — просто повторно присланная

            // Malformed JSON makes Parse throw here, and that exception reaches the caller as an
            // immediate refusal.
            var req = JObject.Parse(requestJson ?? "{}");
            string version = ((string)req["version"] ?? string.Empty).Trim();
            string url = ((string)req["packageUrl"] ?? string.Empty).Trim();
            string sha256 = ((string)req["packageSha256"] ?? string.Empty).Trim();

            if (version.Length == 0 || url.Length == 0)
                throw new InvalidOperationException("agent_update: нужны version и packageUrl");
            // Only the length is checked here; the hex text is later compared to the computed hash
            // without regard to case.
            if (sha256.Length != 64)
                throw new InvalidOperationException("agent_update: нужна контрольная сумма пакета (packageSha256)");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && !IsLocalDebug(uri)))
                throw new InvalidOperationException("agent_update: ссылка на пакет должна быть https");
            // Asking for the version that is already running is refused, and the message names the
            // current version.
            if (SelfUpdateFiles.SameVersion(version, _currentVersion()))
                throw new InvalidOperationException("агент уже версии " + _currentVersion());

            // The pending file blocks a second update across restarts, while _busy blocks one
            // during preparation. CompareExchange sets the flag to 1 only if it was 0.
            if (SelfUpdateFiles.Read<SelfUpdatePending>(SelfUpdateFiles.PendingPath(_root)) != null ||
                Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                throw new InvalidOperationException("обновление агента уже выполняется");

            new Thread(() =>
            {
                try
                {
                    Prepare(commandId, version, url, sha256, progress);
                }
                catch (Exception ex)
                {
                    Log($"обновление до {version} не начато: {ex.Message}", "warn");
                    // Prepare writes the pending file just before launching, so on failure it is
                    // removed here together with the work directory, and no half-started update
                    // stays marked.
                    SelfUpdateFiles.TryDelete(SelfUpdateFiles.PendingPath(_root));
                    SelfUpdateFiles.TryDelete(SelfUpdateFiles.WorkDir(_root, commandId));
                    try { fail?.Invoke(ex.Message); } catch { }
                }
                finally
                {
                    // The flag clears even after a successful handoff; from then on the pending
                    // file keeps IsBusy true until Pump reports.
                    Interlocked.Exchange(ref _busy, 0);
                }
            })
            { IsBackground = true, Name = "AgentSelfUpdate" }.Start();
        }

        private void Prepare(long commandId, string version, string url, string sha256, Action<string> progress)
        {
            string workDir = SelfUpdateFiles.WorkDir(_root, commandId);
            // остатки от прошлых попыток/версий — не нужны
            try
            {
                // Every job-* directory under the root is removed first, and errors from listing
                // or deleting are ignored.
                foreach (var dir in Directory.GetDirectories(_root, "job-*"))
                    SelfUpdateFiles.TryDelete(dir);
            }
            catch { }
            SelfUpdateFiles.TryDelete(workDir);
            Directory.CreateDirectory(workDir);

            string zip = Path.Combine(workDir, "package.zip");
            Report(progress, "downloading", "скачивание пакета " + version);
            // A false return or an exception from the download aborts the preparation; both reach
            // the catch in Accept.
            if (!_download(url, zip, null))
                throw new InvalidOperationException("пакет не скачался");

            Report(progress, "verifying", "проверка пакета");
            // Sha256Of returns lowercase hex, so an uppercase checksum in the command still
            // matches.
            if (!string.Equals(Sha256Of(zip), sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("контрольная сумма пакета не совпала");

            string extractedDir = Path.Combine(workDir, "extracted");
            Extract(zip, extractedDir);
            File.Delete(zip);

            // The shallowest directory holding the agent DLL is chosen. For example, given
            // a/agent.dll and a/old/agent.dll, the path a wins with one separator fewer. Ties keep
            // the order GetFiles returned.
            string payload = Directory.GetFiles(extractedDir, "Brarovo.Front.Api.MonitoringAgent.dll", SearchOption.AllDirectories)
                .Select(Path.GetDirectoryName)
                .OrderBy(d => d.Count(c => c == Path.DirectorySeparatorChar))
                .FirstOrDefault();
            if (payload == null)
                throw new InvalidOperationException("в пакете нет Brarovo.Front.Api.MonitoringAgent.dll");
            if (!File.Exists(Path.Combine(payload, UpdaterExeName)))
                throw new InvalidOperationException("в пакете нет " + UpdaterExeName);

            // обновлятор работает из отдельной копии пакета (в папку агента он сам
            // заменит отдельные библиотеки — «сам себя» не трогает)
            string updaterDir = Path.Combine(workDir, "updater");
            Directory.CreateDirectory(updaterDir);
            // Only the top-level .dll, .exe and .config files of the payload are copied, and
            // subfolders are skipped; existing copies are overwritten.
            foreach (var file in Directory.GetFiles(payload))
            {
                string ext = (Path.GetExtension(file) ?? string.Empty).ToLowerInvariant();
                if (ext == ".dll" || ext == ".exe" || ext == ".config")
                    File.Copy(file, Path.Combine(updaterDir, Path.GetFileName(file)), true);
            }

            var job = new SelfUpdateJob
            {
                CommandId = commandId,
                Version = version,
                FromVersion = _currentVersion(),
                PluginDir = _pluginDir,
                StagingDir = payload,
                BackupDir = Path.Combine(workDir, "backup"),
                WorkDir = workDir,
                DataDir = _dataDir,
                FrontExeHint = CurrentProcessPath(),
                DeployRoots = (_deployRoots() ?? new List<string>()).ToList(),
                AliveMarkerPath = SelfUpdateFiles.AlivePath(_root),
                ResultPath = SelfUpdateFiles.ResultPath(_root)
            };
            string jobPath = Path.Combine(workDir, "job.json");
            SelfUpdateFiles.Write(jobPath, job);
            // Clearing the old result before the pending marker appears keeps Pump from pairing a
            // stale result with the new command. Pump also checks CommandId.
            SelfUpdateFiles.TryDelete(job.ResultPath);

            // The pending marker is written after the job file and before the launch. From here on
            // the update counts as handed off, even across a restart.
            SelfUpdateFiles.Write(SelfUpdateFiles.PendingPath(_root), new SelfUpdatePending
            {
                CommandId = commandId,
                Version = version,
                FromVersion = job.FromVersion,
                StartedUtc = DateTime.UtcNow
            });

            Report(progress, "handoff", "пакет проверен, запускаем обновлятор — Front будет перезапущен");
            Log($"обновление агента {job.FromVersion} → {version}: запуск обновлятора");
            // The updater gets the job path as its argument; if launching throws, Accept's catch
            // removes the pending file again.
            _launch(Path.Combine(updaterDir, UpdaterExeName), jobPath);
        }

        /// <summary>Сторожевой поток: дождаться итога обновлятора и доложить его
        /// сервису. Пока отдать отчёт не удалось (нет связи с облаком) — повторяем
        /// при следующих запусках агента, но ограниченное число раз.</summary>
        public void Pump(Action<long, bool, string> complete)
        {
            string pendingPath = SelfUpdateFiles.PendingPath(_root);
            var pending = SelfUpdateFiles.Read<SelfUpdatePending>(pendingPath);
            // Nothing is reported while no update is pending or while preparation in this process
            // is still running.
            if (pending == null || Volatile.Read(ref _busy) != 0)
                return;

            var result = SelfUpdateFiles.Read<SelfUpdateResult>(SelfUpdateFiles.ResultPath(_root));
            // A result counts only if it belongs to the pending command and has a status.
            bool haveResult = result != null && result.CommandId == pending.CommandId &&
                              !string.IsNullOrEmpty(result.Status);
            string current = _currentVersion();

            if (!haveResult)
            {
                // обновлятор молчит слишком долго — честный вывод по факту: запущен ли
                // новый агент (в команды мог успеть модуль с уже новой версией)
                if (DateTime.UtcNow - pending.StartedUtc < ResultTimeout)
                    return; // ещё ждём
                result = new SelfUpdateResult
                {
                    CommandId = pending.CommandId,
                    Version = pending.Version,
                    FromVersion = pending.FromVersion,
                    Steps = result?.Steps ?? new List<string>(),
                    Status = SelfUpdateFiles.SameVersion(current, pending.Version) ? "applied" : "failed",
                    Error = "обновлятор не сообщил итог за " + (int)ResultTimeout.TotalMinutes + " мин"
                };
            }

            // Success needs both the updater's applied status and the running version to match. If
            // the updater says applied but the old version runs, the report has step applied, ok
            // is false, and the error falls back to naming the running version when the updater
            // gave none.
            bool ok = result.Status == "applied" && SelfUpdateFiles.SameVersion(current, pending.Version);
            string status = ok ? "completed" : result.Status;
            string resultJson = AgentJson.Serialize(new
            {
                step = status,
                version = pending.Version,
                fromVersion = pending.FromVersion,
                runningVersion = current,
                rolledBack = result.Status == "rolled_back",
                error = ok ? null : (result.Error ?? "работает версия " + current),
                steps = result.Steps
            });

            try
            {
                // If the report throws, the attempt is counted; otherwise the code goes on to
                // cleanup.
                complete(pending.CommandId, ok, resultJson);
            }
            catch (Exception ex)
            {
                pending.ReportAttempts++;
                if (pending.ReportAttempts < MaxReportAttempts)
                {
                    // Saving the count and returning leaves the pending and result files in place
                    // for the next Pump call.
                    SelfUpdateFiles.Write(pendingPath, pending);
                    return; // сеть недоступна — попробуем на следующем запуске
                }
                // On the twentieth failure the update is given up and the code falls through to
                // cleanup as if it had been reported.
                Log("итог обновления до " + pending.Version + " облако не приняло (" + ex.Message + ") — больше не повторяем", "warn");
            }

            Log(ok
                ? "агент обновлён до " + current
                : "обновление до " + pending.Version + " не удалось (" + result.Status + "): " + result.Error,
                ok ? "info" : "warn");
            SelfUpdateFiles.TryDelete(pendingPath);
            SelfUpdateFiles.TryDelete(SelfUpdateFiles.ResultPath(_root));
            // The work directory is deleted only on success; after a failure it stays on disk with
            // the job and backup.
            if (ok)
                SelfUpdateFiles.TryDelete(SelfUpdateFiles.WorkDir(_root, pending.CommandId));
        }

        // --- скачивание и распаковка с ограничениями по размеру ---

        private static bool Download(string url, string path, Action<long> progress)
        {
            // A new HttpClient with a 30-minute timeout is created per download, and the async
            // calls are waited on synchronously.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(30);
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length makes this comparison false, so only the streaming
                    // check below enforces the limit.
                    if (response.Content.Headers.ContentLength > MaxPackageBytes)
                        throw new InvalidOperationException("пакет слишком большой");

                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = File.Create(path))
                    {
                        var buf = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += read;
                            // The limit is checked before a chunk is written, so the file on disk
                            // never grows past MaxPackageBytes.
                            if (total > MaxPackageBytes)
                                throw new InvalidOperationException("пакет слишком большой");
                            output.Write(buf, 0, read);
                            progress?.Invoke(total);
                        }
                    }
                }
            }
            // Returns true whenever no exception was thrown; every failure surfaces as an
            // exception.
            return true;
        }

        internal static string Sha256Of(string path)
        {
            // The result is 64 lowercase hex characters, which is the form Accept requires for the
            // checksum.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>Распаковка с защитой от zip-slip и от архивных бомб.</summary>
        internal static void Extract(string zipPath, string targetDir)
        {
            // The trailing separator keeps a sibling such as "extracted2" from passing the
            // "extracted" prefix check below.
            string baseDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(baseDir);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Uses the lengths declared in the archive and checks them before the first file
                // is written.
                long total = archive.Entries.Sum(e => e.Length);
                if (total > MaxUnpackedBytes)
                    throw new InvalidOperationException("пакет слишком большой после распаковки");

                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries, and folders are created as
                    // needed for the files.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // папка
                    // GetFullPath resolves segments such as "..". An entry like ../x.dll therefore
                    // ends up outside baseDir, fails the prefix check, and the whole extraction is
                    // aborted.
                    string dest = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                    if (!dest.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("в пакете недопустимый путь: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? baseDir);
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        private static bool IsLocalDebug(Uri uri) => false;

        private static void Report(Action<string> progress, string step, string message)
        {
            // The progress payload is JSON with step and message, and exceptions from the callback
            // are ignored so that reporting cannot stop the update.
            try { progress?.Invoke(AgentJson.Serialize(new { step, message })); } catch { }
        }

        private void Log(string text, string level = "info")
        {
            // A null log store or a failing write is ignored, so logging never interrupts the
            // update flow.
            try { _logs?.Write("agent_update", text, null, level, null); } catch { }
        }
    }
}
