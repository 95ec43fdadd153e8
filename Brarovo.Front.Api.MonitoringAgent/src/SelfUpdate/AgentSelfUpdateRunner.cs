namespace Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate
{
    /// <summary>
    /// Применение новой версии агента из staging-папки (<c>--agent &lt;job.json&gt;</c>).
    /// Один последовательный сеанс: стоп Front &rarr; бэкап &rarr; раскладка пакета &rarr; старт
    /// &rarr; ожидание маркера новой версии &rarr; итоговый JSON. Любая ошибка после бэкапа — откат
    /// на бэкап (и повторный старт Front); если и откат не удался — код 3, бэкап остаётся на диске.
    /// Сбой до стопа Front не трогает.
    /// </summary>
    internal static class AgentSelfUpdateRunner
    {
        private const int StartAttempts = 3;

        /// <summary>
        /// Фазы пишутся в <c>phase.txt</c> ДО шага, который эта фаза означает (<c>done</c> — в самом
        /// конце). Если обновлятор прервут посреди шага, восстановление читает фазу и завершает
        /// обновление.
        /// </summary>
        internal const string PhaseStopping = "stopping";
        internal const string PhaseBackedUp = "backed_up";
        internal const string PhaseCopied = "copied";
        internal const string PhaseDone = "done";

        /// <summary>
        /// Сколько повторять копирование одного файла при временной блокировке; между попытками
        /// паузы 500 мс.
        /// </summary>
        private static readonly System.TimeSpan CopyRetryFor = System.TimeSpan.FromSeconds(40);

        /// <summary>
        /// Бюджет повторов при ОТКАТЕ: Front к этому моменту уже остановлен, поэтому долго ждать
        /// освобождения каждого файла незачем; по истечении ошибка уходит обычным путём.
        /// </summary>
        private static readonly System.TimeSpan RollbackRetryFor = System.TimeSpan.FromSeconds(3);

        /// <summary>
        /// Бюджет повторов текущего потока для <see cref="Retry"/>: <see cref="CopyRetryFor"/> либо
        /// <see cref="RollbackRetryFor"/>.
        /// </summary>
        [System.ThreadStatic] private static System.TimeSpan _retryFor;

        public static int Run(string jobPath)
        {
            var job = SelfUpdateFiles.Read<SelfUpdateJob>(jobPath);
            // Exit codes: 2 unreadable job, 4 another updater holds the lock, 1 state capture
            // failed; the rest come from Run.
            if (job == null) return 2;

            if (!TryLock(job, out var lockStream)) return 4; // другой обновлятор этого агента уже работает, этот не вмешивается
            using (lockStream)
            {
                ISelfUpdateHost host;
                try
                {
                    // Состояние записывается ДО первого касания кассы
                    var snap = UpdateHostLifecycle.Capture(job.DeployRoots ?? new System.Collections.Generic.List<string>());
                    // The hint is used only when capture found no Front executable and the hinted
                    // file exists.
                    if (snap.FrontExePaths.Count == 0 && !string.IsNullOrWhiteSpace(job.FrontExeHint) &&
                        System.IO.File.Exists(job.FrontExeHint))
                        snap.FrontExePaths.Add(job.FrontExeHint);
                    // Saved before Front is touched, so Recover can rebuild the host from the
                    // pre-update state.
                    SelfUpdateFiles.Write(SnapshotPath(job), snap);
                    host = new FrontAndKioskHost(snap);
                }
                catch (System.Exception ex)
                {
                    // Nothing has been stopped yet, so a failed result is recorded and the till is
                    // left as it is.
                    SelfUpdateFiles.Write(job.ResultPath, new SelfUpdateResult
                    {
                        CommandId = job.CommandId,
                        Version = job.Version,
                        FromVersion = job.FromVersion,
                        Status = SelfUpdateResult.Failed,
                        Error = "не удалось определить состояние Front: " + ex.Message,
                    });
                    return 1;
                }
                // Marker polling runs every 2 s.
                return Run(job, host, System.TimeSpan.FromSeconds(2), new ScheduledRecovery(jobPath));
            }
        }

        /// <summary>
        /// Восстановление прерванного обновления (его запускает страховочная задача
        /// <see cref="ScheduledRecovery"/>). Нечего восстанавливать → код 0. В сохранённом снимке
        /// сбрасываются PID Front: сейчас Front ищут по имени процесса. Страховку снимают здесь.
        /// </summary>
        public static int Recover(string jobPath)
        {
            var recovery = new ScheduledRecovery(jobPath);
            var job = SelfUpdateFiles.Read<SelfUpdateJob>(jobPath);
            // Without a readable job there is nothing to recover, so the task is removed to stop
            // it repeating.
            if (job == null) { recovery.Disarm(); return 2; }

            // This branch returns without Disarm, so the scheduled task keeps firing and retries
            // once the lock is free.
            if (!TryLock(job, out var lockStream)) return 0; // обновлятор ещё работает: он сам знает, что с агентом и Front
            using (lockStream)
            {
                var snap = SelfUpdateFiles.Read<UpdateHostLifecycle.Snapshot>(SnapshotPath(job));
                snap?.FrontPids.Clear(); // снимок — о состоянии ДО обновления; сейчас Front ищут по имени процесса
                if (snap == null)
                    snap = UpdateHostLifecycle.Capture(job.DeployRoots ?? new System.Collections.Generic.List<string>());
                var host = new FrontAndKioskHost(snap);
                // Disarm runs only if Recover returns; an exception leaves the task armed for the
                // next run.
                int code = Recover(job, host, System.TimeSpan.FromSeconds(2));
                recovery.Disarm();
                return code;
            }
        }

        /// <summary>
        /// Возобновление по фазе: после бэкапа — откат; после замены файлов — если новая версия уже
        /// вышла на связь, она остаётся, иначе откат. На более ранней фазе Front просто поднимают.
        /// </summary>
        internal static int Recover(SelfUpdateJob job, ISelfUpdateHost host, System.TimeSpan pollEvery)
        {
            var phase = ReadPhase(job);
            // Null also covers a missing or unreadable phase.txt; WritePhase ignores its own
            // failures.
            if (phase == null || phase == PhaseDone) return 0; // обновление завершено до конца, восстанавливать нечего

            var result = SelfUpdateFiles.Read<SelfUpdateResult>(job.ResultPath) ?? new SelfUpdateResult
            {
                CommandId = job.CommandId,
                Version = job.Version,
                FromVersion = job.FromVersion,
            };
            var log = Logger(job, result);
            // Keeps an error already recorded by the interrupted run, if its result file was
            // readable.
            result.Error = result.Error ?? "обновлятор был прерван (этап: " + phase + ")";
            log("восстановление после прерванного обновления, этап: " + phase);

            try
            {
                if (phase == PhaseBackedUp)
                    return Rollback(job, host, result, log, pollEvery);

                if (phase == PhaseCopied)
                {
                    // ждём только остаток срока, отсчитанный от записи фазы
                    var phasedAt = PhaseTimeUtc(job);
                    // Remaining wait is measured from when phase.txt was written. Example:
                    // WaitAliveSeconds 420, phase written 300 s ago, so up to 120 s more. Past 420
                    // s, left is negative.
                    var left = System.TimeSpan.FromSeconds(job.WaitAliveSeconds) - (System.DateTime.UtcNow - phasedAt);
                    // A zero timeout still reads the marker once, so a marker already on disk is
                    // accepted. phasedAt as the lower bound rejects a marker that started before
                    // the files were replaced.
                    var alive = WaitAlive(job.AliveMarkerPath, host.IsFrontRunning() && left > System.TimeSpan.Zero ? left : System.TimeSpan.Zero, pollEvery, phasedAt);
                    if (alive != null && SelfUpdateFiles.SameVersion(alive.Version, job.Version))
                    {
                        // новая версия уже работает — вернуть прошлую хуже, чем оставить эту
                        result.Status = SelfUpdateResult.Applied;
                        result.Error = null;
                        log("новая версия " + alive.Version + " уже работает — возврат не нужен");
                        return 0;
                    }
                    return Rollback(job, host, result, log, pollEvery);
                }

                // файлы ещё не трогали — достаточно поднять Front
                result.Status = SelfUpdateResult.Failed;
                StartFront(host, log);
                return 1;
            }
            finally
            {
                // Written first and on every path, so the next scheduled run reads done and
                // returns 0 even if this recovery threw.
                WritePhase(job, PhaseDone);
                try { SelfUpdateFiles.Write(job.ResultPath, result); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Основная последовательность <c>--agent</c>: стоп &rarr; бэкап &rarr; раскладка пакета
        /// &rarr; старт &rarr; ожидание маркера новой версии &rarr; итоговый JSON. Любая ошибка после
        /// бэкапа уводит на <see cref="Rollback"/>; если Front уже остановили, а бэкапа нет — Front
        /// поднимают обратно. Итоговый JSON пишется на любом пути.
        /// <paramref name="recovery"/> опционален.
        /// </summary>
        internal static int Run(SelfUpdateJob job, ISelfUpdateHost host, System.TimeSpan pollEvery,
                                ISelfUpdateRecovery recovery = null)
        {
            var result = new SelfUpdateResult
            {
                CommandId = job.CommandId,
                Version = job.Version,
                FromVersion = job.FromVersion,
            };
            var log = Logger(job, result);
            bool backedUp = false, stopped = false;
            try
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(job.StagingDir, "Brarovo.Front.Api.MonitoringAgent.dll")))
                    throw new System.InvalidOperationException("в пакете нет Brarovo.Front.Api.MonitoringAgent.dll");
                if (!host.CanStart(out var reason))
                    throw new System.InvalidOperationException("обновление отменено, Front не останавливали: " + reason);

                // Страховка ставится ДО стопа Front
                recovery?.Arm(log);

                // Written before Stop, so an interruption during stop or backup leads recovery to
                // only start Front, since no files were replaced yet.
                WritePhase(job, PhaseStopping);
                log("остановка Front");
                // Set before Stop is called, so a Stop that throws partway still makes the catch
                // try to start Front again.
                stopped = true;
                host.Stop(log);

                log("резервная копия папки агента");
                // The old backup is removed first because RemoveExtra uses the backup as the
                // reference list. Leftover files from an earlier backup would otherwise survive a
                // rollback.
                SelfUpdateFiles.TryDelete(job.BackupDir);
                CopyTree(job.PluginDir, job.BackupDir, skip: IsLogs, mergeConfig: false, onError: null);
                if (HasExternalData(job))
                    CopyTree(job.DataDir, ExternalDataBackup(job), skip: null, mergeConfig: false, onError: null);
                // Set only after both backup copies finish. With onError null, a failing file
                // throws, leaves this false, and the catch only restarts Front; the plugin folder
                // has not been touched yet.
                backedUp = true;
                // Written before the package copy, so an interruption mid-copy leads recovery to
                // roll back rather than keep a half-copied plugin.
                WritePhase(job, PhaseBackedUp);

                log("замена файлов агента на версию " + job.Version);
                CopyTree(job.StagingDir, job.PluginDir, skip: SelfUpdateFiles.IsKept,
                         mergeConfig: true, onError: null);
                // From this phase on, recovery keeps the new version if it reports in, and
                // otherwise rolls back.
                WritePhase(job, PhaseCopied);

                // старый маркер мог содержать и чужую версию — новый агент о себе напишет свежий
                SelfUpdateFiles.TryDelete(job.AliveMarkerPath);
                // Taken before Start, so a marker the new agent writes while Front is starting
                // still qualifies.
                var appliedAt = System.DateTime.UtcNow;
                log("запуск Front");
                host.Start(log);

                log("ждём, что новый агент загрузится и выйдет на связь (до " + job.WaitAliveSeconds + " с)");
                var alive = WaitAlive(job.AliveMarkerPath, System.TimeSpan.FromSeconds(job.WaitAliveSeconds), pollEvery, appliedAt);
                if (alive == null)
                    throw new System.InvalidOperationException("новый агент не вышел на связь за " + job.WaitAliveSeconds + " с");
                if (!SelfUpdateFiles.SameVersion(alive.Version, job.Version))
                    throw new System.InvalidOperationException("загрузился агент версии " + alive.Version + ", а ожидалась " + job.Version);

                result.Status = SelfUpdateResult.Applied;
                log("готово: работает версия " + alive.Version);
                return 0;
            }
            catch (System.Exception ex)
            {
                result.Error = ex.Message;
                log("ошибка: " + ex.Message);
                // Rollback decides the code: 1 when every file came back, 3 otherwise.
                if (backedUp)
                    return Rollback(job, host, result, log, pollEvery);

                result.Status = SelfUpdateResult.Failed;
                // Front was stopped but no backup was finished, so the files are unchanged and
                // only a restart is needed.
                if (stopped) StartFront(host, log);
                log("обновление не выполнено, агент прежний");
                return 1;
            }
            finally
            {
                // Written on every path, including after Rollback, so the scheduled task finds
                // nothing left to do.
                WritePhase(job, PhaseDone);
                try { SelfUpdateFiles.Write(job.ResultPath, result); } catch { /* ignore */ }
                // страховку снимают только после записи результата
                try { recovery?.Disarm(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Возвращает прежнюю версию из бэкапа: Front снова останавливают, копируют файлы бэкапа
        /// обратно, убирают лишние файлы нового пакета и поднимают Front. Каждый файл, который не
        /// удалось вернуть, считается сбоем отката.
        /// </summary>
        /// <returns>1 — прежняя версия возвращена; 3 — вернуть удалось не всё, бэкап остаётся на диске.</returns>
        private static int Rollback(SelfUpdateJob job, ISelfUpdateHost host, SelfUpdateResult result,
                                    System.Action<string> log, System.TimeSpan pollEvery)
        {
            int failures = 0;
            try
            {
                log("возврат прежней версии: остановка Front");
                try { host.Stop(log); }
                catch (System.Exception ex) { log("остановка Front: " + ex.Message); }

                log("возврат прежних файлов и базы агента");
                // Each file that cannot be copied back or deleted adds one failure. The catch
                // below adds one for a whole step that throws, e.g. a missing backup folder.
                var onError = new System.Action<string>(t => { failures++; log(t); });
                // _retryFor is thread-static, so this shortens retries only on the current thread.
                // The finally below restores the 40 s budget for later copies. With 3 s and 500 ms
                // pauses, a locked file gets about seven attempts before it counts as a rollback
                // failure.
                _retryFor = RollbackRetryFor; // Front уже остановлен — откат не ждёт долгих блокировок
                CopyTree(job.BackupDir, job.PluginDir, skip: null, mergeConfig: false, onError: onError);
                RemoveExtra(job.PluginDir, job.BackupDir, skip: IsLogs, onError: onError);
                // External data is restored only if its own backup folder exists.
                if (HasExternalData(job) && System.IO.Directory.Exists(ExternalDataBackup(job)))
                {
                    CopyTree(ExternalDataBackup(job), job.DataDir, skip: null, mergeConfig: false, onError: onError);
                    RemoveExtra(job.DataDir, ExternalDataBackup(job), skip: null, onError: onError);
                }
            }
            catch (System.Exception ex)
            {
                failures++;
                log("возврат файлов: " + ex.Message);
            }
            finally
            {
                _retryFor = CopyRetryFor; // обычный бюджет для остальных копирований
                // The marker is deleted before restarting, so the wait below sees only a marker
                // written after the restart.
                SelfUpdateFiles.TryDelete(job.AliveMarkerPath);
                StartFront(host, log);
            }

            // No lower time bound here; the marker was deleted just before the restart.
            var alive = WaitAlive(job.AliveMarkerPath, System.TimeSpan.FromSeconds(job.WaitAliveSeconds), pollEvery, null);
            // Status and return code depend only on file failures. Whether the agent reported in
            // changes only the log line.
            result.Status = failures == 0 ? SelfUpdateResult.RolledBack : SelfUpdateResult.Failed;
            if (failures > 0)
                result.Error = (result.Error ?? string.Empty) +
                               "; при возврате не удалось восстановить файлов: " + failures +
                               " (копия прежней версии: " + job.BackupDir + ")";
            log(alive != null
                ? "работает версия " + alive.Version
                : "прежние файлы возвращены, но агент пока не вышел на связь — проверьте кассу");
            return failures == 0 ? 1 : 3;
        }

        /// <summary>
        /// Поднимает Front, повторяя при сбое; если все попытки не удались, пишет в журнал, что нужен
        /// запуск вручную.
        /// </summary>
        private static void StartFront(ISelfUpdateHost host, System.Action<string> log)
        {
            // At most 3 attempts with two 5 s pauses. This method never throws, so the callers'
            // return codes do not show whether Front actually started.
            for (int i = 1; i <= StartAttempts; i++)
            {
                try
                {
                    log(i == 1 ? "запуск Front" : "запуск Front, попытка " + i);
                    host.Start(log);
                    return;
                }
                catch (System.Exception ex)
                {
                    log("запуск Front не удался: " + ex.Message);
                    if (i < StartAttempts)
                        System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(5));
                }
            }
            log("Front запустить не удалось — нужен запуск вручную");
        }

        /// <summary>
        /// Ждёт, пока агент запишет маркер с версией: если задан <paramref name="notBeforeUtc"/>,
        /// годится только маркер, начатый не раньше него (с запасом 5 с); совпала ли версия, решает
        /// вызывающий. По истечении <paramref name="timeout"/> — <c>null</c>.
        /// </summary>
        internal static SelfUpdateAlive WaitAlive(string markerPath, System.TimeSpan timeout, System.TimeSpan pollEvery,
                                                  System.Nullable<System.DateTime> notBeforeUtc = null)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                var alive = SelfUpdateFiles.Read<SelfUpdateAlive>(markerPath);
                if (alive != null && !string.IsNullOrWhiteSpace(alive.Version) &&
                    (notBeforeUtc == null || alive.StartedUtc.ToUniversalTime() >= notBeforeUtc.Value.AddSeconds(-5)))
                    return alive;
                // The timeout is checked after the read, so every call reads the marker at least
                // once.
                if (clock.Elapsed >= timeout) return null;
                System.Threading.Thread.Sleep(pollEvery);
            }
        }

        /// <summary>Путь лежит в папке <c>Logs</c> — её не копируют в бэкап и не чистят при откате.</summary>
        private static bool IsLogs(string relativePath)
        {
            // Example: "Logs\a.txt" and "/Logs/x" give "Logs"; "LogsOld\x" and an empty path do
            // not match.
            var head = (relativePath ?? string.Empty).Replace('/', '\\').TrimStart('\\').Split('\\')[0];
            return string.Equals(head, "Logs", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Есть ли папка данных агента вне папки плагина.</summary>
        private static bool HasExternalData(SelfUpdateJob job)
        {
            if (string.IsNullOrWhiteSpace(job.DataDir)) return false;
            if (!System.IO.Directory.Exists(job.DataDir)) return false;
            // The trailing backslash stops "C:\Plugin" from prefix-matching "C:\PluginData".
            var plugin = System.IO.Path.GetFullPath(job.PluginDir).TrimEnd('\\') + "\\";
            var data = System.IO.Path.GetFullPath(job.DataDir).TrimEnd('\\') + "\\";
            return !data.StartsWith(plugin, System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ExternalDataBackup(SelfUpdateJob job)
        {
            // Example: BackupDir "C:\w\backup\" gives "C:\w\backup-data".
            return job.BackupDir.TrimEnd('\\') + "-data";
        }

        private static string WorkDir(SelfUpdateJob job)
        {
            if (!string.IsNullOrWhiteSpace(job.WorkDir)) return job.WorkDir;
            // Trimming first makes "C:\w\backup\" give "C:\w" rather than the backup folder
            // itself.
            return System.IO.Path.GetDirectoryName(job.BackupDir.TrimEnd('\\'));
        }
        private static string SnapshotPath(SelfUpdateJob job) { return System.IO.Path.Combine(WorkDir(job), "snapshot.json"); }
        private static string PhasePath(SelfUpdateJob job)    { return System.IO.Path.Combine(WorkDir(job), "phase.txt"); }

        /// <summary>Сбой записи фазы обновление не прерывает.</summary>
        private static void WritePhase(SelfUpdateJob job, string phase)
        {
            try
            {
                System.IO.Directory.CreateDirectory(WorkDir(job));
                System.IO.File.WriteAllText(PhasePath(job), phase);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Время записи фазы — опорная точка ожидания нового агента при восстановлении.
        /// </summary>
        private static System.DateTime PhaseTimeUtc(SelfUpdateJob job)
        {
            try { return System.IO.File.GetLastWriteTimeUtc(PhasePath(job)); }
            catch { return System.DateTime.UtcNow; }
        }

        private static string ReadPhase(SelfUpdateJob job)
        {
            // Trim drops a trailing newline or spaces around the phase name.
            try { return System.IO.File.Exists(PhasePath(job)) ? System.IO.File.ReadAllText(PhasePath(job)).Trim() : null; }
            catch { return null; }
        }

        /// <summary>
        /// Эксклюзивная блокировка <c>updater.lock</c> в рабочем каталоге: пока её держат, второй
        /// обновлятор или восстановление не вмешиваются.
        /// </summary>
        private static bool TryLock(SelfUpdateJob job, out System.IO.FileStream stream)
        {
            stream = null;
            try
            {
                System.IO.Directory.CreateDirectory(WorkDir(job));
                // FileShare.None makes any second open fail with IOException while this stream
                // stays open. The file itself is never deleted; only the open handle acts as the
                // lock.
                stream = new System.IO.FileStream(System.IO.Path.Combine(WorkDir(job), "updater.lock"),
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                return true;
            }
            catch (System.IO.IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }

        /// <param name="skip">пути относительно <paramref name="from"/>, которые не копировать</param>
        /// <param name="mergeConfig">для <c>Brarovo.Front.Api.MonitoringAgent.dll.config</c> взять новую версию, сохранив локальные настройки</param>
        /// <param name="onError">вызывается вместо исключения на каждом упавшем файле</param>
        internal static void CopyTree(string from, string to, System.Func<string, bool> skip,
                                      bool mergeConfig, System.Action<string> onError)
        {
            if (!System.IO.Directory.Exists(from)) throw new System.IO.DirectoryNotFoundException(from);
            // Length of the root without a trailing separator, plus one. Example: "C:\s\" gives
            // cut 5, so "C:\s\a\b.dll" becomes "a\b.dll".
            int cut = from.TrimEnd('\\', '/').Length + 1;
            foreach (var source in System.IO.Directory.GetFiles(from, "*", System.IO.SearchOption.AllDirectories))
            {
                var relative = source.Substring(cut);
                if (skip != null && skip(relative)) continue;
                var target = System.IO.Path.Combine(to, relative);
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target) ?? to);
                    // Merging happens only when the installed config exists; otherwise the new
                    // config is copied as is.
                    if (mergeConfig &&
                        string.Equals(relative, "Brarovo.Front.Api.MonitoringAgent.dll.config", System.StringComparison.OrdinalIgnoreCase) &&
                        System.IO.File.Exists(target))
                    {
                        var merged = SelfUpdateFiles.MergeConfig(System.IO.File.ReadAllText(target), System.IO.File.ReadAllText(source));
                        // Written as UTF-8 with a byte order mark.
                        Retry(() => System.IO.File.WriteAllText(target, merged, new System.Text.UTF8Encoding(true)));
                    }
                    else
                    {
                        Retry(() => System.IO.File.Copy(source, target, overwrite: true));
                    }
                }
                catch (System.Exception ex) when (onError != null)
                {
                    onError("не скопирован " + relative + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Убирает из <paramref name="dir"/> всё, чего нет в <paramref name="reference"/> (бэкап),
        /// кроме <paramref name="skip"/> — после возврата в папке не остаётся новых файлов.
        /// </summary>
        internal static void RemoveExtra(string dir, string reference, System.Func<string, bool> skip,
                                          System.Action<string> onError)
        {
            if (!System.IO.Directory.Exists(dir) || !System.IO.Directory.Exists(reference)) return;
            int cut = dir.TrimEnd('\\', '/').Length + 1;
            foreach (var file in System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories))
            {
                var relative = file.Substring(cut);
                if (skip != null && skip(relative)) continue;
                // A file stays only if the same relative path exists in the reference folder.
                if (System.IO.File.Exists(System.IO.Path.Combine(reference, relative))) continue;
                // Deletion failures never throw from here; without onError they are dropped.
                try { Retry(() => System.IO.File.Delete(file)); }
                catch (System.Exception ex) { if (onError != null) onError("не удалён " + relative + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Повторяет файловую операцию при блокировке или отказе в доступе, пока не истечёт
        /// <see cref="RetryBudget"/>; пауза между попытками 500 мс.
        /// </summary>
        private static void Retry(System.Action action)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (clock.Elapsed < RetryBudget)
                {
                    System.Threading.Thread.Sleep(500);
                }
                catch (System.UnauthorizedAccessException) when (clock.Elapsed < RetryBudget)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>Текущий бюджет повторов; не задан — обычный бюджет копирования.</summary>
        private static System.TimeSpan RetryBudget
        {
            // A thread-static field starts at zero on every thread, so a thread that never set it
            // falls back to CopyRetryFor.
            get { return _retryFor > System.TimeSpan.Zero ? _retryFor : CopyRetryFor; }
        }

        private static System.Action<string> Logger(SelfUpdateJob job, SelfUpdateResult result)
        {
            return text =>
            {
                // Local time. Each step rewrites the whole result file, so an interruption leaves
                // the progress so far on disk.
                result.Steps.Add(System.DateTime.Now.ToString("HH:mm:ss") + " " + text);
                try { SelfUpdateFiles.Write(job.ResultPath, result); }
                catch { /* ignore */ }
            };
        }

        /// <summary>
        /// Страховка через планировщик Windows: пока обновление идёт, задача каждые 3 минуты
        /// запускает <c>--agent-recover</c>, чтобы прерванное обновление завершилось восстановлением.
        /// </summary>
        private sealed class ScheduledRecovery : ISelfUpdateRecovery
        {
            private const string TaskName = "MonitoringAgentUpdateRecovery";
            private readonly string _jobPath;

            public ScheduledRecovery(string jobPath)
            {
                _jobPath = jobPath;
            }

            public void Arm(System.Action<string> log)
            {
                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // The quotes are escaped inside the /tr value so paths with spaces reach the task
                // intact.
                var action = "\\\"" + exe + "\\\" --agent-recover \\\"" + _jobPath + "\\\"";
                // /f replaces any task with this name, so only one recovery task exists at a time.
                // It runs every 3 minutes, with highest privileges only when this process is
                // elevated.
                int code = Schtasks("/create /f /sc minute /mo 3 /tn " + TaskName +
                                    (IsElevated() ? " /rl highest" : string.Empty) + " /tr \"" + action + "\"");
                log(code == 0
                    ? "страховка включена: если обновлятор прервут, касса вернёт прежнюю версию сама"
                    : "страховку включить не удалось (планировщик, код " + code + ") — продолжаем без неё");
            }

            public void Disarm()
            {
                Schtasks("/delete /f /tn " + TaskName);
            }

            private static bool IsElevated()
            {
                try
                {
                    using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        return new System.Security.Principal.WindowsPrincipal(identity)
                            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                    }
                }
                catch { return false; }
            }

            private static int Schtasks(string args)
            {
                try
                {
                    var info = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = System.IO.Path.Combine(System.Environment.SystemDirectory, "schtasks.exe"),
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    using (var process = System.Diagnostics.Process.Start(info))
                    {
                        // A 20 s limit. A timeout, a failed start or any exception all give -1.
                        if (process == null || !process.WaitForExit(20000)) return -1;
                        return process.ExitCode;
                    }
                }
                catch { return -1; }
            }
        }

        /// <summary>Остановка и запуск Front (и киоска, если он развёрнут) на время обновления.</summary>
        private sealed class FrontAndKioskHost : ISelfUpdateHost
        {
            private static readonly string[] MainFrontProcesses = { "braratroFront.Net", "Brarovo.Front.Main", "Brarovo.Front", "braratroFront" };
            private readonly UpdateHostLifecycle.Snapshot _snapshot;

            public FrontAndKioskHost(UpdateHostLifecycle.Snapshot snapshot)
            {
                _snapshot = snapshot;
            }

            private bool HasKiosk
            {
                // Any non-empty DeployRoots counts as a kiosk deployment.
                get { return _snapshot.DeployRoots != null && _snapshot.DeployRoots.Count > 0; }
            }

            public bool CanStart(out string reason)
            {
                reason = null;
                // Either of these lets Front be started without a usable executable path.
                if (UpdateFrontHost.UsesCashServer(_snapshot) || UpdateHostLifecycle.CanBootViaKioskOps(_snapshot))
                    return true;
                var exe = UpdateHostLifecycle.PickFrontExe(_snapshot.FrontExePaths);
                // The executable must exist and must not be Brarovo.Front.Api.Host.exe.
                if (!string.IsNullOrWhiteSpace(exe) && System.IO.File.Exists(exe) &&
                    !string.Equals(System.IO.Path.GetFileName(exe), "Brarovo.Front.Api.Host.exe", System.StringComparison.OrdinalIgnoreCase))
                    return true;
                reason = "не удалось определить, откуда запускать Front (путь к его программе не читается)";
                return false;
            }

            public bool IsFrontRunning()
            {
                if (UpdateFrontHost.UsesCashServer(_snapshot))
                    return UpdateFrontHost.IsCashServerRunning();
                foreach (var name in MainFrontProcesses)
                {
                    try
                    {
                        var processes = System.Diagnostics.Process.GetProcessesByName(name);
                        // Disposing the processes does not change the array length checked next.
                        foreach (var process in processes) process.Dispose();
                        if (processes.Length != 0) return true;
                    }
                    catch { /* ignore */ }
                }
                return false;
            }

            public void Stop(System.Action<string> log)
            {
                try
                {
                    if (HasKiosk)
                        UpdateHostLifecycle.Stop(_snapshot, log, false);
                    UpdateFrontHost.Stop(_snapshot, log, System.TimeSpan.FromSeconds(90));
                    if (HasKiosk)
                        UpdateHostLifecycle.EnsureStoppedForApply(_snapshot, System.TimeSpan.FromSeconds(90), log);
                }
                finally
                {
                    // After Stop the snapshot holds no Front PIDs, whether or not stopping
                    // succeeded.
                    _snapshot.FrontPids.Clear();
                }
            }

            public void Start(System.Action<string> log)
            {
                // With a cash server, Start goes on even when Front is already running.
                if (IsFrontRunning() && !UpdateFrontHost.UsesCashServer(_snapshot))
                {
                    log("Front уже запущен");
                    return;
                }
                if (!UpdateFrontHost.UsesCashServer(_snapshot) && UpdateFrontHost.IsAnyFrontProcessAlive())
                    UpdateFrontHost.KillAllFrontProcesses(_snapshot, log);

                // Decided once, before the kiosk services are started.
                bool viaKioskOps = HasKiosk && UpdateHostLifecycle.CanBootViaKioskOps(_snapshot);
                if (HasKiosk)
                {
                    UpdateHostLifecycle.Start(_snapshot, log, false, !viaKioskOps);
                    UpdateHostLifecycle.WaitServicesReady(_snapshot, System.TimeSpan.FromSeconds(90), log);
                }
                if (!viaKioskOps)
                {
                    UpdateFrontHost.Start(_snapshot, log);
                    return;
                }
                if (UpdateFrontHost.UsesCashServer(_snapshot))
                    UpdateFrontHost.Start(_snapshot, log);

                var kioskOps = UpdateHostLifecycle.PickKioskOpsExe(_snapshot);
                if (string.IsNullOrWhiteSpace(kioskOps) || !System.IO.File.Exists(kioskOps))
                    throw new System.InvalidOperationException("KioskOps.exe не найден для --scheduled-start");

                var info = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = kioskOps,
                    Arguments = "--scheduled-start",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(kioskOps) ?? string.Empty,
                    UseShellExecute = false,
                };
                using (var process = System.Diagnostics.Process.Start(info))
                {
                    if (process == null)
                        throw new System.InvalidOperationException("не удалось запустить KioskOps --scheduled-start");
                    // 300000 ms is 5 minutes. A process that is still running is killed, then the
                    // start counts as failed.
                    if (!process.WaitForExit(300000))
                    {
                        try { process.Kill(); } catch { /* ignore */ }
                        throw new System.InvalidOperationException("KioskOps --scheduled-start не завершился за 5 мин");
                    }
                    if (process.ExitCode != 0)
                        throw new System.InvalidOperationException("KioskOps --scheduled-start завершился с кодом " + process.ExitCode);
                }
                log("KioskOps --scheduled-start: OK");
            }
        }
    }

    /// <summary>Job-файл обновлятора агента.</summary>
    internal sealed class SelfUpdateJob
    {
        public long CommandId { get; set; }
        public string Version { get; set; }
        public string FromVersion { get; set; }
        public string PluginDir { get; set; }
        public string StagingDir { get; set; }
        public string BackupDir { get; set; }
        /// <summary>
        /// Рабочий каталог обновления (фаза, снимок состояния, блокировка); не задан — родитель
        /// <see cref="BackupDir"/>.
        /// </summary>
        public string WorkDir { get; set; }
        public System.Collections.Generic.List<string> DeployRoots { get; set; } = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Папка данных агента; если она лежит вне папки плагина, для неё делается отдельная
        /// резервная копия.
        /// </summary>
        public string DataDir { get; set; }
        public string FrontExeHint { get; set; }
        public string AliveMarkerPath { get; set; }
        public string ResultPath { get; set; }
        /// <summary>
        /// Default wait is 420 s, which is 7 minutes.
        /// </summary>
        public int WaitAliveSeconds { get; set; } = SelfUpdateFiles.DefaultWaitAliveSeconds;
    }

    /// <summary>Итог обновления агента, записывается в <see cref="SelfUpdateJob.ResultPath"/>.</summary>
    internal sealed class SelfUpdateResult
    {
        public const string Applied = "applied";
        public const string RolledBack = "rolled_back";
        public const string Failed = "failed";

        public long CommandId { get; set; }
        public string Version { get; set; }
        public string FromVersion { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public System.Collections.Generic.List<string> Steps { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>Маркер запущенного агента: его версия и время старта.</summary>
    internal sealed class SelfUpdateAlive
    {
        public string Version { get; set; }
        public System.DateTime StartedUtc { get; set; }
    }

    /// <summary>Сведения о начатом обновлении агента.</summary>
    internal sealed class SelfUpdatePending
    {
        public long CommandId { get; set; }
        public string Version { get; set; }
        public string FromVersion { get; set; }
        public System.DateTime StartedUtc { get; set; }
        public int ReportAttempts { get; set; }
    }
}
