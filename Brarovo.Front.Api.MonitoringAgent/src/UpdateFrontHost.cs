/*
 * Stops, starts, restarts and checks the liveness of the kiosk front application in one of two
 * modes, chosen from a lifecycle snapshot. In one mode the front runs as its own executable; in
 * the other it is hosted by the Windows service named in CashServerServiceName. Stop either stops
 * the service or kills processes, and then EnsureDead loops, killing again on each pass, until
 * nothing is seen alive. Start either clears leftover processes and starts the service, or clears
 * the machine, resolves an executable and launches it. Restart chains Stop and Start with retries,
 * and mode detection reads a setting from the plugin config under each deploy root before falling
 * back to probing the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Остановка / запуск / kill процесса iikoFront (iikoFront.Net.exe / Main.exe),
    /// поиск exe — как SspDeployApply + режим 2 (Brarovo.CashServer.Svc).
    /// </summary>
    internal static class UpdateFrontHost
    {
        /// <summary>
        /// Service name used by every ServiceController call in this class and quoted in log and
        /// error messages.
        /// </summary>
        public const string CashServerServiceName = "Brarovo.CashServer.Svc";

        /// <summary>Режим 2: службы не трогаем; агент жив, пока работает кассовый сервер.</summary>
        public static bool UsesCashServer(UpdateHostLifecycle.Snapshot snap)
        {
            // A null snapshot means executable mode, so callers without a snapshot never touch the
            // service.
            return snap != null && snap.FrontViaCashServer;
        }

        public static string DescribeMode(UpdateHostLifecycle.Snapshot snap)
        {
            return UsesCashServer(snap)
                ? "служба " + CashServerServiceName
                : "процесс iikoFront.Net/Main";
        }

        /// <summary>Остановить приложение iikoFront.Net (kiosk), без обновления.</summary>
        public static void Stop(UpdateHostLifecycle.Snapshot snap, Action<string> log, TimeSpan? waitDead = null)
        {
            var mode = DescribeMode(snap);
            log?.Invoke($"Stop iikoFront ({mode})…");
            if (UsesCashServer(snap))
                StopCashServer(log);
            else
                KillAllFrontProcesses(snap, log);
            // Runs even after a successful service stop or kill, because neither one proves every
            // named process is gone. It waits 90 seconds unless the caller passes a wait; Restart
            // passes 60.
            EnsureDead(snap, waitDead ?? TimeSpan.FromSeconds(90), log);
            log?.Invoke($"iikoFront остановлен ({mode})");
        }

        /// <summary>Запустить iikoFront.Net после update/rollback.</summary>
        public static void Start(UpdateHostLifecycle.Snapshot snap, Action<string> log)
        {
            var mode = DescribeMode(snap);
            log?.Invoke($"Start iikoFront ({mode})…");
            if (UsesCashServer(snap))
            {
                // In service mode, stray front processes are killed first and given 1.5 seconds
                // before the service is started again.
                if (IsAnyFrontProcessAlive())
                {
                    log?.Invoke("Перед start службы — kill хвостов Front.exe…");
                    KillAllFrontProcesses(snap, log);
                    Thread.Sleep(1500);
                }
                StartCashServer(log);
                // StartCashServer already waits for Running. This extra poll also accepts
                // StartPending through IsCashServerRunning and throws on its own 90-second
                // timeout.
                WaitCashServerRunning(TimeSpan.FromSeconds(90), log);
                log?.Invoke($"iikoFront запущен (служба {CashServerServiceName})");
                return;
            }

            // Executable mode: the kill loop must clear everything first, or a second host would
            // find its port taken. Then the exe is resolved, launched and polled for up to 60
            // seconds.
            EnsureNoFrontBeforeStart(log);
            var exe = ResolveStartExe(snap);
            log?.Invoke($"Запуск: {exe}");
            TryStartProcess(exe, log);
            WaitFrontProcessAlive(TimeSpan.FromSeconds(60), log, exe);
            log?.Invoke("iikoFront запущен (процесс)");
        }

        public static void Restart(
            UpdateHostLifecycle.Snapshot snap,
            Action<string> log,
            int attempts = 3)
        {
            Exception last = null;
            // Math.Max guarantees at least one pass when attempts is zero or negative. For
            // example, attempts = 3 gives up to three Stop/Start cycles, with 2 seconds between
            // stop and start and 3 seconds after each failure.
            for (var i = 1; i <= Math.Max(1, attempts); i++)
            {
                try
                {
                    log?.Invoke($"Restart iikoFront {i}/{attempts}");
                    Stop(snap, log, TimeSpan.FromSeconds(60));
                    Thread.Sleep(2000);
                    Start(snap, log);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    log?.Invoke($"Restart iikoFront #{i} fail: {ex.Message}");
                    Thread.Sleep(3000);
                }
            }
            // Only the last failure's message goes into the exception; earlier failures appear
            // only in the log.
            throw new InvalidOperationException(
                $"Не удалось перезапустить iikoFront за {attempts} попыток" + (last != null ? ": " + last.Message : ""));
        }

        /// <summary>Жив ли iikoFront (процесс UI и/или служба CashServer).</summary>
        public static bool IsAlive(UpdateHostLifecycle.Snapshot snap)
        {
            if (UsesCashServer(snap))
                return IsCashServerRunning() || IsAnyFrontProcessAlive();
            return IsAnyFrontProcessAlive();
        }

        /// <summary>Ждём реальной смерти iikoFront, kill-им, если что-то живо.</summary>
        public static void EnsureDead(
            UpdateHostLifecycle.Snapshot snap,
            TimeSpan timeout,
            Action<string> log)
        {
            // On each pass, if nothing looks alive the code waits 1.2 seconds and checks again, so
            // a brief gap does not pass as dead. Otherwise it stops the service (service mode
            // only), kills processes and sleeps 1 second.
            var until = DateTime.UtcNow + timeout;
            string lastSig = null;
            while (DateTime.UtcNow < until)
            {
                if (!IsAlive(snap))
                {
                    Thread.Sleep(1200);
                    if (!IsAlive(snap)) return;
                }

                // The state label is logged only when it changes, so a long wait writes one line
                // per state instead of one per second.
                var stateSig = UsesCashServer(snap) && IsCashServerRunning()
                    ? $"{CashServerServiceName} Running"
                    : "процесс Front ещё жив";
                if (!string.Equals(stateSig, lastSig, StringComparison.Ordinal))
                {
                    log?.Invoke($"Ждём смерти iikoFront: {stateSig}");
                    lastSig = stateSig;
                }

                if (UsesCashServer(snap))
                    StopCashServer(_ => { });
                KillAllFrontProcesses(snap, _ => { });
                Thread.Sleep(1000);
            }

            throw new InvalidOperationException(
                $"iikoFront не остановился за {(int)timeout.TotalSeconds}с"
                + (UsesCashServer(snap) ? " (режим CashServer)" : " (режим exe)"));
        }

        public static bool IsCashServerPresent()
        {
            try
            {
                using (var sc = new ServiceController(CashServerServiceName))
                {
                    // Reading Status queries the service control manager and throws if the service
                    // is not installed; the catch turns that into false.
                    _ = sc.Status;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsCashServerRunning()
        {
            try
            {
                using (var sc = new ServiceController(CashServerServiceName))
                {
                    sc.Refresh();
                    // StartPending counts as running, so a service that is still starting is
                    // treated as up.
                    return sc.Status == ServiceControllerStatus.Running
                           || sc.Status == ServiceControllerStatus.StartPending;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Нет Front.exe (Main / Net), но есть Brarovo.CashServer.Svc → режим 2.</summary>
        public static bool DetectViaCashServer(UpdateHostLifecycle.Snapshot snap)
        {
            // IikoFrontMode=Agent — приоритет над отсутствием Front.exe.
            //   Во время update ResolveFrontExePaths часто пуст, но режим — Agent, пока служба Running.
            //   Нельзя брать Mode=EXE по отсутствию процесса: между stop/start это гонка и неверный Start.
            if (snap != null && snap.FrontWasRunning)
                return false;
            // Checks run in order: a front seen running in the snapshot means executable mode; an
            // Agent setting in any deploy root means service mode; known exe paths or an exe found
            // near the deploy roots mean executable mode; only after all of these does the service
            // decide.
            if (IsAgentModeFromDeploy(snap?.DeployRoots))
                return true;
            if (snap?.FrontExePaths != null && snap.FrontExePaths.Count > 0)
                return false;
            if (FindFrontExeNearDeploy(snap?.DeployRoots) != null)
                return false;
            // An installed but stopped service is enough, so a service stopped for the update
            // still selects service mode.
            return IsCashServerRunning() || IsCashServerPresent();
        }

        public static bool IsAgentModeFromDeploy(IEnumerable<string> deployRoots)
        {
            // Null roots yield false, and blank roots or roots missing on disk are skipped. The
            // comparison ignores case, so "agent" also matches.
            foreach (var r in deployRoots ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(r) || !Directory.Exists(r)) continue;
                if (string.Equals(ReadPluginSetting(r, "IikoFrontMode"), "Agent", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Names without the .exe suffix, as Process.GetProcessesByName expects. They are used both
        /// for killing and for liveness checks, so a name absent here is neither killed nor seen as
        /// alive.
        /// </summary>
        private static readonly string[] FrontProcessNames =
        {
            "braratroFront.Net", "Brarovo.Front.Main", "Brarovo.Front", "Brarovo.Front.Api.Host", "Front.Host", "braratroFront",
        };

        /// <summary>
        /// Tried in this order in each candidate folder; the first file that exists wins.
        /// </summary>
        private static readonly string[] FrontExeFileNames =
        {
            "braratroFront.Net.exe",
            "Brarovo.Front.Main.exe",
            "Brarovo.Front.exe",
        };

        public static void KillAllFrontProcesses(UpdateHostLifecycle.Snapshot snap, Action<string> log)
        {
            // The first pass kills PIDs recorded in the snapshot, with duplicates removed; the
            // second pass kills every process matching a known name. Errors are handled per
            // process, so one that already exited does not stop the rest.
            if (snap?.FrontPids != null)
            {
                foreach (var pid in snap.FrontPids.Distinct())
                {
                    try
                    {
                        using (var p = Process.GetProcessById(pid))
                        {
                            log?.Invoke($"kill iikoFront PID {pid}");
                            p.Kill();
                            // The exit wait result is not checked; callers confirm death through
                            // IsAlive.
                            p.WaitForExit(15000);
                        }
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"kill iikoFront PID {pid}: {ex.Message}");
                    }
                }
            }

            foreach (var n in FrontProcessNames)
            {
                foreach (var p in Process.GetProcessesByName(n))
                {
                    try
                    {
                        using (p)
                        {
                            log?.Invoke($"kill iikoFront {n} PID {p.Id}");
                            p.Kill();
                            // In the name pass, errors are swallowed without logging, unlike the
                            // PID pass.
                            p.WaitForExit(10000);
                        }
                    }
                    catch { /* ignore */ }
                }
            }
        }

        public static bool IsAnyFrontProcessAlive()
        {
            foreach (var n in FrontProcessNames)
            {
                try
                {
                    var procs = Process.GetProcessesByName(n);
                    // Handles are released before answering. A match for any name returns true,
                    // and an enumeration error counts as no match.
                    foreach (var p in procs) { try { p.Dispose(); } catch { /* ignore */ } }
                    if (procs.Length > 0) return true;
                }
                catch { /* ignore */ }
            }
            return false;
        }

        private static void EnsureNoFrontBeforeStart(Action<string> log)
        {
            // Up to 10 rounds run. If neither a named process nor the local host is detected, the
            // code waits 1.5 seconds and returns; otherwise it kills by name only (null snapshot,
            // so no PIDs) and waits 2 seconds. A final check after the rounds throws if anything
            // remains.
            for (var i = 0; i < 10; i++)
            {
                if (!IsAnyFrontProcessAlive() && !LocalEndpointProbe.IsFrontHostRunning())
                {
                    Thread.Sleep(1500);
                    return;
                }
                log?.Invoke("Перед Start — ещё жив iikoFront, kill…");
                KillAllFrontProcesses(null, log);
                Thread.Sleep(2000);
            }
            if (IsAnyFrontProcessAlive() || LocalEndpointProbe.IsFrontHostRunning())
                throw new InvalidOperationException("Перед Start iikoFront всё ещё запущен — будет «порт занят»");
        }

        private static string ResolveStartExe(UpdateHostLifecycle.Snapshot snap)
        {
            // The exe chosen from snapshot paths is preferred, then a search near the deploy roots
            // and in the fixed install folders. A path that no longer exists on disk counts as
            // missing.
            var exe = UpdateHostLifecycle.PickFrontExe(snap?.FrontExePaths);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                exe = FindFrontExeNearDeploy(snap?.DeployRoots);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                throw new InvalidOperationException("iikoFront.exe не найден — Updater не может Start");
            return exe;
        }

        private static void StopCashServer(Action<string> log)
        {
            try
            {
                using (var sc = new ServiceController(CashServerServiceName))
                {
                    sc.Refresh();
                    // Stopped and StopPending both return without calling Stop, which would throw
                    // on a service that is not running. StopPending first waits up to 90 seconds
                    // for Stopped.
                    if (sc.Status == ServiceControllerStatus.Stopped
                        || sc.Status == ServiceControllerStatus.StopPending)
                    {
                        if (sc.Status == ServiceControllerStatus.StopPending)
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(90));
                        log?.Invoke($"service already stopped {CashServerServiceName}");
                        return;
                    }

                    log?.Invoke($"service stop {CashServerServiceName}");
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(90));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a WaitForStatus timeout, is rethrown with the service
                // name and the original exception as the inner exception.
                throw new InvalidOperationException(
                    $"Не удалось остановить {CashServerServiceName}: {ex.Message}", ex);
            }
        }

        private static void StartCashServer(Action<string> log)
        {
            try
            {
                using (var sc = new ServiceController(CashServerServiceName))
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        log?.Invoke($"service already running {CashServerServiceName}");
                        return;
                    }
                    // A start already in progress is awaited, not issued again.
                    if (sc.Status == ServiceControllerStatus.StartPending)
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                        return;
                    }

                    log?.Invoke($"service start {CashServerServiceName}");
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Не удалось запустить {CashServerServiceName}: {ex.Message}", ex);
            }
        }

        private static void WaitCashServerRunning(TimeSpan timeout, Action<string> log)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                if (IsCashServerRunning())
                {
                    log?.Invoke($"{CashServerServiceName} Running — OK");
                    return;
                }
                Thread.Sleep(1000);
            }
            throw new InvalidOperationException(
                $"{CashServerServiceName} не Running за {(int)timeout.TotalSeconds}с");
        }

        private static void WaitFrontProcessAlive(TimeSpan timeout, Action<string> log, string startExe)
        {
            var until = DateTime.UtcNow + timeout;
            // Один повторный Start только если iikoFront ещё не появился (иначе двойной iikoFront.Net.exe → «порт занят»)
            var retried = false;
            while (DateTime.UtcNow < until)
            {
                if (LocalEndpointProbe.IsFrontHostRunning() || IsAnyFrontProcessAlive())
                {
                    log?.Invoke("iikoFront процесс в системе — OK");
                    return;
                }
                // At most one relaunch, and only while more than 20 seconds of the timeout remain.
                // With the 60 seconds passed by Start, that means within roughly the first 40
                // seconds.
                if (!retried && DateTime.UtcNow + TimeSpan.FromSeconds(20) < until)
                {
                    retried = true;
                    log?.Invoke("iikoFront не появился — повторный старт…");
                    TryStartProcess(startExe, log);
                }
                Thread.Sleep(1000);
            }

            throw new InvalidOperationException(
                $"iikoFront процесс не появился за {(int)timeout.TotalSeconds}с");
        }

        private static void TryStartProcess(string exe, Action<string> log)
        {
            try
            {
                // The returned Process is discarded, and liveness is later judged by name or
                // endpoint. The working directory is the exe's folder, or the temp folder when
                // GetDirectoryName returns null.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? Path.GetTempPath(),
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                log?.Invoke($"start {exe}: {ex.Message}");
                // Logs and rethrows, so Start fails and Restart can retry.
                throw;
            }
        }

        private static string FindFrontExeNearDeploy(IEnumerable<string> deployRoots)
        {
            // exe ищем двумя уровнями выше каталога плагина
            foreach (var root in deployRoots ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                try
                {
                    // Two levels up from the plugin folder; for example D:\Front\Plugins\Kiosk
                    // becomes D:\Front. Path errors for a root are swallowed and the next root is
                    // tried.
                    var installDir = Path.GetFullPath(Path.Combine(root, "..", ".."));
                    foreach (var name in FrontExeFileNames)
                    {
                        var cand = Path.Combine(installDir, name);
                        if (File.Exists(cand)) return cand;
                    }
                }
                catch { }
            }

            // If no root yields an exe, both Program Files locations are tried before the method
            // returns null.
            var defaults = new[]
            {
                @"C:\Program Files\iiko\iikoRMS\Front.Net",
                @"C:\Program Files (x86)\iiko\iikoRMS\Front.Net",
            };
            foreach (var dir in defaults)
            {
                foreach (var name in FrontExeFileNames)
                {
                    var p = Path.Combine(dir, name);
                    if (File.Exists(p)) return p;
                }
            }
            return null;
        }

        private static string ReadPluginSetting(string deployRoot, string name)
        {
            // Finds the first setting element whose name attribute matches, ignoring case, and
            // takes its value child with whitespace and surrounding quotes trimmed. A missing
            // file, a parse error, or an empty value all give null.
            var cfg = Path.Combine(deployRoot, "Brarovo.Front.Api.BraratroKioskPlugin.dll.config");
            if (!File.Exists(cfg)) return null;
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(cfg);
                var el = doc.Descendants("setting")
                    .FirstOrDefault(e => string.Equals(
                        (string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                var val = el?.Element("value")?.Value?.Trim().Trim('"');
                return string.IsNullOrWhiteSpace(val) ? null : val;
            }
            catch { return null; }
        }
    }
}
