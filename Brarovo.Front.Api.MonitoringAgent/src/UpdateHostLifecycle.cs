/*
 * Stops and restarts the kiosk processes and Windows services that run out of one or more deploy
 * folders, so that files there can be replaced and the host brought back afterwards. Capture reads
 * the install profile of each deploy root and records which components are installed and which
 * were running in a Snapshot, and every later call works from that Snapshot. Stop kills the UI,
 * scanner and ops processes and then stops both service groups. EnsureStoppedForApply polls until
 * nothing still runs from the deploy, and Start brings back the services, optionally Front, then
 * the scanner and the UI. Processes are matched by name and then by image path under a deploy
 * root, so copies running from other folders are left alone, and every wait polls with
 * Thread.Sleep on the calling thread.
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
    /// <summary>Жизненный цикл хоста на время apply: службы, Front и процессы под deploy.</summary>
    internal static class UpdateHostLifecycle
    {
        /// <summary>
        /// Alternative names for one component; each check or start walks the list and treats the
        /// component as present or running as soon as any one name qualifies.
        /// </summary>
        private static readonly string[] IntegrationServiceNames =
            { "IikoKioskIntegration", "IikoKioskDemoIntegration", "IikoIntegrationService" };
        private static readonly string[] PlatformServiceNames =
            { "IikoKioskPlatform", "IikoKioskDemoPlatform", "SelfServicePlatform" };
        /// <summary>
        /// Process names without the .exe extension, passed to Process.GetProcessesByName when
        /// Front is captured.
        /// </summary>
        private static readonly string[] FrontProcessNames =
            { "braratroFront.Net", "Brarovo.Front.Main", "Brarovo.Front", "Brarovo.Front.Api.Host", "Front.Host" };

        /// <summary>
        /// State taken once by Capture and then read by Stop, EnsureStoppedForApply and Start. The
        /// Was flags describe the moment of capture, the Need flags come from the install profiles,
        /// and the path lists hold only files that existed at capture.
        /// </summary>
        public sealed class Snapshot
        {
            public bool IntegrationWasRunning { get; set; }
            public bool PlatformWasRunning { get; set; }
            public bool ScannerWasRunning { get; set; }
            public bool KioskOpsWasRunning { get; set; }
            public bool FrontWasRunning { get; set; }
            /// <summary>
            /// Filled from UpdateFrontHost.DetectViaCashServer only after the Front fields below
            /// have been captured.
            /// </summary>
            public bool FrontViaCashServer { get; set; }
            public bool NeedSsp { get; set; }
            public bool NeedIntegration { get; set; }
            public bool NeedScanner { get; set; }
            public List<string> UiExePaths { get; set; } = new List<string>();
            /// <summary>
            /// Subset of UiExePaths that had a live process at capture; Start restarts only these
            /// and falls back to every UI exe when the list is empty.
            /// </summary>
            public List<string> UiRunningExePaths { get; set; } = new List<string>();
            public List<string> KioskOpsExePaths { get; set; } = new List<string>();
            /// <summary>
            /// Running Front images plus any preferred Front exes found beside them, compared
            /// without regard to case.
            /// </summary>
            public List<string> FrontExePaths { get; set; } = new List<string>();
            /// <summary>Живые PID Front на момент Capture.</summary>
            public List<int> FrontPids { get; set; } = new List<int>();
            /// <summary>
            /// Full paths of existing roots, with no duplicates when compared without regard to
            /// case; every check that a process lies under the deploy compares against these.
            /// </summary>
            public List<string> DeployRoots { get; set; } = new List<string>();
        }

        /// <summary>
        /// Installed means the service control manager returned a status for at least one name in
        /// the list.
        /// </summary>
        public static bool IsIntegrationPresent() => IsAnyServiceInstalled(IntegrationServiceNames);
        public static bool IsPlatformPresent() => IsAnyServiceInstalled(PlatformServiceNames);

        /// <summary>
        /// Counts as running when any integration service reports Running, or when a process with
        /// the service's name runs from one of the deploy roots; unlike Capture, a StartPending
        /// status does not count here. With null or empty roots only the service check can succeed.
        /// </summary>
        public static bool IsIntegrationRunning(IEnumerable<string> deployRoots = null)
        {
            if (IsAnyServiceRunning(IntegrationServiceNames)) return true;
            var roots = (deployRoots ?? Enumerable.Empty<string>())
                .Where(Directory.Exists).Select(Path.GetFullPath).ToList();
            return IsProcessRunningUnder("IikoIntegrationService", roots);
        }
        public static bool IsPlatformRunning(IEnumerable<string> deployRoots = null)
        {
            if (IsAnyServiceRunning(PlatformServiceNames)) return true;
            var roots = (deployRoots ?? Enumerable.Empty<string>())
                .Where(Directory.Exists).Select(Path.GetFullPath).ToList();
            return IsProcessRunningUnder("SelfServicePlatform", roots);
        }

        /// <summary>
        /// Returns only after two polls in a row, one second apart, find every needed component up;
        /// any poll that misses resets the count. Example: polls giving up, down, up, up return on
        /// the fourth poll. A null snapshot, or a profile needing neither service, returns at once
        /// without waiting.
        /// </summary>
        public static void WaitServicesReady(Snapshot snap, TimeSpan timeout, Action<string> log)
        {
            if (snap == null) return;
            var needSsp   = snap.NeedSsp;
            var needIikoInt = snap.NeedIntegration;
            if (!needSsp && !needIikoInt)
            {
                log?.Invoke("Профиль без ssp/integration — wait skip");
                return;
            }

            // A zero or negative timeout skips the loop and goes straight to the exception.
            var deadline = DateTime.UtcNow + timeout;
            int stableHits = 0;
            const int requiredStableHits = 2;
            while (DateTime.UtcNow < deadline)
            {
                var platformUp = !needSsp || IsPlatformRunning(snap.DeployRoots);
                var integrationUp = !needIikoInt || IsIntegrationRunning(snap.DeployRoots);
                if (platformUp && integrationUp)
                {
                    stableHits++;
                    if (stableHits >= requiredStableHits)
                    {
                        log?.Invoke("Службы готовы ×" + stableHits
                            + (needSsp ? " Platform" : "") + (needIikoInt ? " Integration" : ""));
                        return;
                    }
                    log?.Invoke("Службы Running " + stableHits + "/" + requiredStableHits + " — ждём подтверждение");
                }
                else
                {
                    stableHits = 0;
                }
                Thread.Sleep(1000);
            }

            // Components are checked once more here, so the message names only those still down at
            // the moment of failure.
            throw new InvalidOperationException(
                "Службы не подтвердили Running за " + (int)timeout.TotalSeconds + "с"
                + (needSsp && !IsPlatformRunning(snap.DeployRoots) ? "; Platform" : "")
                + (needIikoInt && !IsIntegrationRunning(snap.DeployRoots) ? "; Integration" : ""));
        }

        /// <summary>
        /// Builds the Snapshot that every other public method consumes; call it while the system is
        /// still in its normal running state, because the Was flags and UiRunningExePaths decide
        /// what Start brings back later.
        /// </summary>
        public static Snapshot Capture(IEnumerable<string> deployRoots)
        {
            // Blank and missing roots are dropped, and the rest become full paths with duplicates
            // removed, so "C:\K" and "c:\k\" count once.
            var roots = (deployRoots ?? Enumerable.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var snap = new Snapshot
            {
                DeployRoots = roots,
                NeedSsp = KioskInstallProfile.AnyRootHasComponent(roots, "ssp"),
                NeedIntegration = KioskInstallProfile.AnyRootHasComponent(roots, "integration"),
                NeedScanner = KioskInstallProfile.AnyRootHasComponent(roots, "scanner"),
                IntegrationWasRunning = IsAnyServiceRunning(IntegrationServiceNames, allowStartPending: true)
                    || IsProcessRunningUnder("IikoIntegrationService", roots),
                PlatformWasRunning = IsAnyServiceRunning(PlatformServiceNames, allowStartPending: true)
                    || IsProcessRunningUnder("SelfServicePlatform", roots),
                ScannerWasRunning = IsProcessRunningUnder("KioskScanner", roots),
                KioskOpsWasRunning = IsProcessRunningUnder("KioskOps", roots),
            };

            // For each root, UI exes are looked for in both the UI and the KioskUI folder. The
            // KioskOps host is recorded only when the profile lists the kioskops component and the
            // exe exists.
            foreach (var root in roots)
            {
                var profile = KioskInstallProfile.Require(root);
                // A root without a desktop UI contributes no UI paths but can still contribute a
                // KioskOps host.
                if (!profile.HasDesktopUi)
                {
                    if (!profile.HasComponent("kioskops")) continue;
                    var opsHostWithoutUi = Path.Combine(root, "KioskOps", "KioskOps.exe");
                    if (File.Exists(opsHostWithoutUi)) snap.KioskOpsExePaths.Add(opsHostWithoutUi);
                    continue;
                }
                foreach (var uiFolder in new[] { "UI", "KioskUI" })
                {
                    var exe = Path.Combine(root, uiFolder, "app.exe");
                    if (!File.Exists(exe)) continue;
                    snap.UiExePaths.Add(exe);
                    // A root can add two UI exes; each is also recorded as running if a matching
                    // process is found now.
                    if (IsExePathRunning(exe)) snap.UiRunningExePaths.Add(exe);
                }
                if (!profile.HasComponent("kioskops")) continue;
                var opsHost = Path.Combine(root, "KioskOps", "KioskOps.exe");
                if (File.Exists(opsHost)) snap.KioskOpsExePaths.Add(opsHost);
            }

            // Front is captured before DetectViaCashServer is called, so the Front PIDs and paths
            // are already filled when the snapshot is passed on.
            CaptureFront(snap);
            snap.FrontViaCashServer = UpdateFrontHost.DetectViaCashServer(snap);

            return snap;
        }

        /// <summary>Kiosk UI останавливается первым.
        /// <paramref name="includeFront"/>=true останавливает также фронт.</summary>
        public static void Stop(Snapshot snap, Action<string> log, bool includeFront = false)
        {
            // Components go down in a fixed order: UI, scanner, ops, platform, integration, then
            // Front when asked. For the two service groups, the service control manager is asked
            // first and any process left under the component's folder is killed afterwards.
            if (snap == null) return;

            log?.Invoke("Остановка Kiosk UI…");
            foreach (var exe in snap.UiExePaths ?? new List<string>())
                KillProcessesByExe(exe, log);
            // The full UI sweep runs four passes with a 1.2 s pause after each, so this step alone
            // takes at least 4.8 s even when no UI is running.
            EnsureUiReleased(snap, log);

            log?.Invoke("Остановка KioskScanner…");
            // Scanner and ops processes are killed under every root whether or not the profile
            // installs them; a root without the folder simply matches nothing.
            foreach (var root in snap.DeployRoots)
                KillProcessesUnder(Path.Combine(root, "KioskScanner"), "KioskScanner", log);

            log?.Invoke("Остановка KioskOps…");
            foreach (var root in snap.DeployRoots)
                KillProcessesUnder(Path.Combine(root, "KioskOps"), "KioskOps", log);

            log?.Invoke("Остановка SelfService Platform…");
            // Failures to stop a service are only logged, so the loop below still kills whatever
            // process remains under the component's folder.
            StopServices(PlatformServiceNames, log);
            foreach (var root in snap.DeployRoots)
                KillProcessesUnder(Path.Combine(root, "SelfServicePlatform"), "SelfServicePlatform", log);

            log?.Invoke("Остановка Iiko Integration…");
            StopServices(IntegrationServiceNames, log);
            foreach (var root in snap.DeployRoots)
                KillProcessesUnder(Path.Combine(root, "IikoIntegrationService"), "IikoIntegrationService", log);

            if (includeFront)
            {
                log?.Invoke("includeFront=true → UpdateFrontHost.Stop");
                UpdateFrontHost.Stop(snap, log);
            }

            // The UI sweep runs a second time after everything else is down, so a UI process that
            // appears during the later steps is also killed.
            ReleaseUiFileLocks(snap, log);
        }

        public static void ReleaseUiFileLocks(Snapshot snap, Action<string> log)
        {
            EnsureUiReleased(snap, log);
        }

        /// <summary>Жёсткий gate перед apply.</summary>
        public static void EnsureStoppedForApply(Snapshot snap, TimeSpan timeout, Action<string> log)
        {
            // Each pass stops Front if it is alive, sweeps the UI and then looks for any process
            // still holding the deploy. It returns on the first pass with no blocker and otherwise
            // throws after the timeout.
            if (snap == null) return;

            var deadline = DateTime.UtcNow + timeout;
            string lastBlocker = null;
            while (DateTime.UtcNow < deadline)
            {
                // Front is stopped silently with a 5 s limit; if that throws, every Front process
                // is killed instead, and the next pass checks again.
                if (UpdateFrontHost.IsAlive(snap))
                {
                    try
                    {
                        UpdateFrontHost.Stop(snap, _ => { }, TimeSpan.FromSeconds(5));
                    }
                    catch
                    {
                        UpdateFrontHost.KillAllFrontProcesses(snap, _ => { });
                    }
                }

                // The UI sweep sleeps at least 4.8 s, so one pass takes about 6 s. With a 30 s
                // timeout only about five passes fit, and the last one can run past the deadline.
                ReleaseUiFileLocks(snap, log);

                if (!TryGetDeployBlocker(snap, out var blocker))
                {
                    log?.Invoke("Deploy разблокирован — можно apply");
                    return;
                }
                // The wait is logged only when the blocker text changes, so a process that holds
                // the deploy for many passes yields a single line.
                if (!string.Equals(blocker, lastBlocker, StringComparison.Ordinal))
                {
                    log?.Invoke("Ждём освобождения: " + blocker);
                    lastBlocker = blocker;
                }
                Thread.Sleep(1000);
            }

            // The blocker is looked up once more, so the message shows what holds the deploy at
            // the moment of failure.
            TryGetDeployBlocker(snap, out var finalBlocker);
            throw new InvalidOperationException(
                "После Stop процессы ещё держат файлы deploy — apply отменён"
                + (string.IsNullOrEmpty(finalBlocker) ? "" : " (" + finalBlocker + ")"));
        }

        /// <summary>
        /// Integration starts before the platform. Both are started with required set, so a group
        /// that cannot be started throws here and the Front, scanner and UI steps never run.
        /// </summary>
        public static void Start(Snapshot snap, Action<string> log, bool includeFront = false, bool includeUi = true)
        {
            if (snap == null) return;

            if (snap.NeedIntegration)
            {
                log?.Invoke("Запуск Iiko Integration…");
                StartServices(IntegrationServiceNames, log, required: true);
            }
            if (snap.NeedSsp)
            {
                log?.Invoke("Запуск SelfService Platform…");
                StartServices(PlatformServiceNames, log, required: true);
            }
            if (includeFront)
            {
                log?.Invoke("includeFront=true → UpdateFrontHost.Start");
                UpdateFrontHost.Start(snap, log);
            }

            // The scanner is restarted only if the profile needs it and it was running at capture,
            // and only from roots whose own profile lists the scanner.
            if (snap.NeedScanner && snap.ScannerWasRunning)
            {
                foreach (var root in snap.DeployRoots ?? new List<string>())
                {
                    if (!KioskInstallProfile.Require(root).HasComponent("scanner"))
                        continue;
                    var scannerExe = Path.Combine(root, "KioskScanner", "KioskScanner.exe");
                    if (File.Exists(scannerExe))
                        TryStartProcess(scannerExe, log);
                }
            }

            // With includeUi false the method returns before any UI starts; nothing here starts
            // KioskOps in its place.
            if (!includeUi)
            {
                log?.Invoke("UI: пропуск (через KioskOps --scheduled-start)");
                return;
            }

            // Example: two UI exes were captured and only one was running, so only that one is
            // started; if neither was running, both are.
            var uis = snap.UiRunningExePaths != null && snap.UiRunningExePaths.Count > 0
                ? snap.UiRunningExePaths
                : snap.UiExePaths;
            foreach (var exe in uis ?? new List<string>())
            {
                if (File.Exists(exe))
                    TryStartProcess(exe, log);
            }
        }

        /// <summary>
        /// Prefers the hosts recorded at capture and otherwise looks for the conventional
        /// KioskOps\KioskOps.exe under each root. A null snapshot or no existing file yields null.
        /// </summary>
        public static string PickKioskOpsExe(Snapshot snap)
        {
            foreach (var exe in snap?.KioskOpsExePaths ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                    return exe;
            }
            foreach (var root in snap?.DeployRoots ?? new List<string>())
            {
                var exe = Path.Combine(root, "KioskOps", "KioskOps.exe");
                if (File.Exists(exe)) return exe;
            }
            return null;
        }

        /// <summary>
        /// True only when the snapshot has at least one UI exe and a KioskOps host exists on disk.
        /// </summary>
        public static bool CanBootViaKioskOps(Snapshot snap)
        {
            if (snap == null) return false;
            if (snap.UiExePaths == null || snap.UiExePaths.Count == 0) return false;
            return !string.IsNullOrEmpty(PickKioskOpsExe(snap));
        }

        // ---- front: exe discovery ---------------------------------------------

        /// <summary>Есть ли у deploy desktop UI по профилю установки.</summary>
        internal static bool IsDesktopUiRoot(string deployRoot, KioskInstallProfile profile = null)
        {
            // Without a profile from the caller, the profile is read again from the root.
            profile = profile ?? KioskInstallProfile.Require(deployRoot);
            return profile.HasDesktopUi;
        }

        /// <summary>
        /// There are four tiers. First, an exact preferred file name in the list, in preference
        /// order. Second, a preferred exe lying beside any listed path. Third, the first path that
        /// is not Brarovo.Front.Api.Host.exe. Last, paths[0]. Example: with only
        /// C:\F\Brarovo.Front.Api.Host.exe listed and C:\F\braratroFront.Net.exe on disk, the sibling is
        /// returned.
        /// </summary>
        internal static string PickFrontExe(IList<string> paths)
        {
            // A null or empty list yields null, so callers have to handle the case where no Front
            // exe is known.
            if (paths == null || paths.Count == 0) return null;
            string[] prefer = { "braratroFront.Net.exe", "Brarovo.Front.Main.exe", "Brarovo.Front.exe" };
            foreach (var pref in prefer)
            {
                var hit = paths.FirstOrDefault(p => string.Equals(
                    Path.GetFileName(p), pref, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            foreach (var p in paths)
            {
                var dir = Path.GetDirectoryName(p);
                if (string.IsNullOrEmpty(dir)) continue;
                foreach (var name in new[] { "braratroFront.Net.exe", "Brarovo.Front.Main.exe", "Brarovo.Front.exe" })
                {
                    var cand = Path.Combine(dir, name);
                    if (File.Exists(cand)) return cand;
                }
            }
            foreach (var p in paths)
            {
                if (!string.Equals(Path.GetFileName(p), "Brarovo.Front.Api.Host.exe", StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return paths[0];
        }

        // ---- helpers ------------------------------------------------------------

        internal static void KillFrontProcesses(Snapshot snap, Action<string> log)
        {
            // Goes straight to UpdateFrontHost and passes the snapshot and log unchanged.
            UpdateFrontHost.KillAllFrontProcesses(snap, log);
        }

        /// <summary>
        /// Each of the four passes kills the captured UI exes, then any "app" process under the UI
        /// or KioskUI folder, then any process at all under those folders. Repeating the passes
        /// also catches a UI process that starts again between them.
        /// </summary>
        private static void EnsureUiReleased(Snapshot snap, Action<string> log)
        {
            for (int i = 0; i < 4; i++)
            {
                foreach (var exe in snap.UiExePaths ?? new List<string>())
                    KillProcessesByExe(exe, log);
                foreach (var root in snap.DeployRoots ?? new List<string>())
                {
                    KillProcessesUnder(Path.Combine(root, "UI"), "app", log);
                    KillProcessesUnder(Path.Combine(root, "KioskUI"), "app", log);
                    KillAnyProcessUnderDirs(new[]
                    {
                        Path.Combine(root, "UI"),
                        Path.Combine(root, "KioskUI"),
                    }, log);
                }
                Thread.Sleep(1200);
            }
        }

        private static void KillAnyProcessUnderDirs(IEnumerable<string> dirs, Action<string> log)
        {
            // Only the directories are used, not process names, so this kills every process whose
            // image lies under UI or KioskUI, whatever it is called.
            var roots = (dirs ?? Enumerable.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (roots.Count == 0) return;

            Process[] all;
            // If the process list cannot be read, nothing is killed and no error is logged.
            try { all = Process.GetProcesses(); }
            catch { return; }

            foreach (var p in all)
            {
                try
                {
                    using (p)
                    {
                        var path = ProcessImagePath.TryGet(p);
                        if (string.IsNullOrEmpty(path)) continue;
                        var full = Path.GetFullPath(path);
                        bool under = false;
                        foreach (var root in roots)
                        {
                            // Under means the full image path starts with the directory plus a
                            // backslash, or equals it. Example: C:\K\UI\app.exe is under C:\K\UI,
                            // while C:\K\UI2\x.exe is not.
                            if (full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                            { under = true; break; }
                        }
                        if (!under) continue;
                        log?.Invoke("kill under UI PID " + p.Id + " (" + full + ")");
                        // Each kill waits up to 12 s for exit; an exception for one process is
                        // logged and the loop goes on to the next.
                        p.Kill();
                        p.WaitForExit(12000);
                    }
                }
                catch (Exception ex) { log?.Invoke("kill under UI: " + ex.Message); }
            }
        }

        /// <summary>
        /// Looks up each Front process name and collects PIDs and image paths. A process counts as
        /// running even when its image path cannot be read, but then only its PID is stored.
        /// </summary>
        private static void CaptureFront(Snapshot snap)
        {
            var pidSeen = new HashSet<int>();
            foreach (var name in FrontProcessNames)
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        using (p)
                        {
                            // The PID set keeps a process from being recorded twice if more than
                            // one name lookup returns it.
                            if (!pidSeen.Add(p.Id)) continue;
                            snap.FrontWasRunning = true;
                            snap.FrontPids.Add(p.Id);
                            try
                            {
                                var imagePath = ProcessImagePath.TryGet(p);
                                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath)
                                    && !snap.FrontExePaths.Contains(imagePath))
                                    snap.FrontExePaths.Add(imagePath);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            // The Contains check above is case-sensitive, so this pass removes paths that differ
            // only in case.
            snap.FrontExePaths = snap.FrontExePaths
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Preferred Front exes lying beside a captured one are added even if they are not
            // running. Example: a running C:\F\Brarovo.Front.Api.Host.exe with
            // C:\F\braratroFront.Net.exe on disk yields both paths.
            var siblingFrontExes = new List<string>();
            foreach (var p in snap.FrontExePaths)
            {
                var d = Path.GetDirectoryName(p);
                if (string.IsNullOrEmpty(d)) continue;
                foreach (var name in new[] { "braratroFront.Net.exe", "Brarovo.Front.Main.exe", "Brarovo.Front.exe" })
                {
                    var candidate = Path.Combine(d, name);
                    if (File.Exists(candidate)) siblingFrontExes.Add(candidate);
                }
            }
            if (siblingFrontExes.Count > 0)
                snap.FrontExePaths = snap.FrontExePaths.Concat(siblingFrontExes).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// WaitForStatus throws a timeout exception after 90 s. When it returns, the status is
        /// re-read and anything other than Running throws, so the caller never goes on with a
        /// service that is not running.
        /// </summary>
        private static void WaitUntilServiceRunning(ServiceController sc, string name, Action<string> log)
        {
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException(
                    "service " + name + " после WaitForStatus: " + sc.Status + " (ожидали Running)");
            log?.Invoke("service running " + name);
        }

        /// <summary>
        /// A name that is not installed, or cannot be queried, throws inside and is skipped, so it
        /// reads as not running.
        /// </summary>
        private static bool IsAnyServiceRunning(IEnumerable<string> names, bool allowStartPending = false)
        {
            foreach (var name in names)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running) return true;
                        if (allowStartPending && sc.Status == ServiceControllerStatus.StartPending) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Reading Status fails for a service that does not exist, so the first name that gives a
        /// status proves the group is installed.
        /// </summary>
        private static bool IsAnyServiceInstalled(IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        sc.Refresh();
                        _ = sc.Status;
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>Останавливает запущенные службы и ждёт Stopped до 45 с.</summary>
        private static void StopServices(IEnumerable<string> names, Action<string> log)
        {
            // A service that is already stopping is skipped without waiting for it. A stop that
            // fails or times out after 45 s is logged and the next name is tried, so this method
            // never throws.
            foreach (var name in names)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Stopped ||
                            sc.Status == ServiceControllerStatus.StopPending) continue;
                        log?.Invoke("service stop " + name);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                    }
                }
                catch (Exception ex) { log?.Invoke("service stop " + name + ": " + ex.Message); }
            }
        }

        private static void StartServices(IEnumerable<string> names, Action<string> log, bool required = false)
        {
            // The first name that is already running, is start-pending and reaches Running, or
            // starts successfully ends the method. A name that throws, because it is missing or
            // fails to start within the wait, moves on to the next name and becomes the error kept
            // for the message.
            Exception last = null;
            foreach (var name in names)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            log?.Invoke("service already running " + name);
                            return;
                        }
                        if (sc.Status == ServiceControllerStatus.StartPending)
                        {
                            // SCM ещё принимает старт — ждём Running, не шлём второй Start
                            log?.Invoke("service start-pending " + name + " — ждём Running…");
                            WaitUntilServiceRunning(sc, name, log);
                            return;
                        }
                        log?.Invoke("service start " + name);
                        sc.Start();
                        WaitUntilServiceRunning(sc, name, log);
                        return;
                    }
                }
                catch (Exception ex) { last = ex; log?.Invoke("service start " + name + ": " + ex.Message); }
            }
            // Reached only when no name succeeded. With required set, the exception joins every
            // candidate name and the last error; otherwise the failure is only logged.
            if (required)
                throw new InvalidOperationException(
                    "Не удалось запустить службу " + string.Join("/", names ?? Array.Empty<string>())
                    + (last != null ? ": " + last.Message : ""));
        }

        private static bool AnyDeployRuntimeAlive(Snapshot snap)
        {
            return TryGetDeployBlocker(snap, out _);
        }

        /// <summary>Первый найденный процесс, который ещё держит deploy.</summary>
        private static bool TryGetDeployBlocker(Snapshot snap, out string blocker)
        {
            // Checks in a fixed order and reports the first hit: Front, then platform, integration
            // and scanner processes under a root, then the captured UI exes, then any process
            // under a UI or KioskUI folder.
            blocker = null;
            if (snap == null) return false;

            if (UpdateFrontHost.IsAlive(snap))
            {
                blocker = "iikoFront ещё запущен (" + UpdateFrontHost.DescribeMode(snap) + ")";
                return true;
            }

            var roots = snap.DeployRoots ?? new List<string>();
            if (IsProcessRunningUnder("SelfServicePlatform", roots))
            {
                blocker = "SelfServicePlatform под deploy";
                return true;
            }
            if (IsProcessRunningUnder("IikoIntegrationService", roots))
            {
                blocker = "IikoIntegrationService под deploy";
                return true;
            }
            if (IsProcessRunningUnder("KioskScanner", roots))
            {
                blocker = "KioskScanner под deploy";
                return true;
            }
            foreach (var exe in snap.UiExePaths ?? new List<string>())
            {
                if (IsExePathRunning(exe))
                {
                    blocker = "UI: " + Path.GetFileName(exe);
                    return true;
                }
            }

            foreach (var root in roots)
            {
                foreach (var uiFolder in new[] { "UI", "KioskUI" })
                {
                    var uiDir = Path.Combine(root, uiFolder);
                    if (Directory.Exists(uiDir) && IsAnyProcessUnderDir(uiDir))
                    {
                        blocker = "процесс под " + uiFolder;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same prefix rule as the UI kill sweep: true for the first process whose image lies
        /// inside the folder or equals it. Processes whose path cannot be read or resolved are
        /// ignored.
        /// </summary>
        private static bool IsAnyProcessUnderDir(string dir)
        {
            string root;
            try { root = Path.GetFullPath(dir); } catch { return false; }

            Process[] all;
            try { all = Process.GetProcesses(); }
            catch { return false; }

            foreach (var p in all)
            {
                try
                {
                    using (p)
                    {
                        var imagePath = ProcessImagePath.TryGet(p);
                        if (string.IsNullOrEmpty(imagePath)) continue;
                        string full;
                        try { full = Path.GetFullPath(imagePath); } catch { continue; }
                        if (full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static bool IsProcessRunningUnder(string processName, List<string> roots)
        {
            // Needs both a name match and an image path under one of the roots; empty roots always
            // give false.
            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    using (p)
                    {
                        var imagePath = ProcessImagePath.TryGet(p);
                        if (string.IsNullOrEmpty(imagePath)) continue;
                        foreach (var root in roots)
                        {
                            if (IsUnderRoot(imagePath, root))
                                return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>The separator keeps a sibling deploy such as "Kiosk-demo" from counting as under "Kiosk".</summary>
        private static bool IsUnderRoot(string path, string root)
        {
            // Both kinds of slash are trimmed before the separator is added, so "C:\K" and "C:\K\"
            // test the same. A path equal to the root itself does not count as under it.
            return path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static void KillProcessesUnder(string dir, string processName, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(processName)) return;
            string root;
            try { root = Path.GetFullPath(dir); } catch { return; }

            // Only processes with the given name are looked at, and each kill waits up to 8 s for
            // the process to exit.
            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    using (p)
                    {
                        var path = ProcessImagePath.TryGet(p);
                        // A process whose image path cannot be read, or that lies in a sibling folder
                        // such as "KioskOps-old", is never killed here.
                        if (path == null || !IsUnderRoot(path, root))
                            continue;
                        log?.Invoke("kill " + processName + " PID " + p.Id + " (" + path + ")");
                        p.Kill();
                        p.WaitForExit(8000);
                    }
                }
                catch (Exception ex) { log?.Invoke("kill " + processName + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Kills processes named like the exe whose image path begins with the exe's folder text or
        /// equals the exe's full path.
        /// </summary>
        private static void KillProcessesByExe(string exePath, Action<string> log)
        {
            var dir = Path.GetDirectoryName(exePath);
            var name = Path.GetFileNameWithoutExtension(exePath);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(dir)) return;

            string full;
            // If the path cannot be resolved, the raw string is used for the exact-path
            // comparison.
            try { full = Path.GetFullPath(exePath); } catch { full = exePath; }

            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    using (p)
                    {
                        var imagePath = ProcessImagePath.TryGet(p);
                        if (!string.IsNullOrEmpty(imagePath))
                        {
                            if (!imagePath.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(Path.GetFullPath(imagePath), full, StringComparison.OrdinalIgnoreCase))
                                continue;
                            log?.Invoke("kill UI PID " + p.Id + " (" + imagePath + ")");
                        }
                        else
                        {
                            // path недоступен: kill только по имени app.
                            if (!string.Equals(name, "app", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                                continue;
                            log?.Invoke("kill UI PID " + p.Id + " (path недоступен, по имени app → " + full + ")");
                        }
                        p.Kill();
                        p.WaitForExit(12000);
                    }
                }
                catch (Exception ex) { log?.Invoke("kill UI: " + ex.Message); }
            }
        }

        /// <summary>
        /// A missing exe file gives false at once. Otherwise a process with the same name and the
        /// same full image path counts as running.
        /// </summary>
        private static bool IsExePathRunning(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
            string full;
            try { full = Path.GetFullPath(exePath); } catch { return false; }
            var name = Path.GetFileNameWithoutExtension(full);
            if (string.IsNullOrEmpty(name)) return false;

            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    using (p)
                    {
                        var imagePath = ProcessImagePath.TryGet(p);
                        // Example: for C:\K\UI\app.exe, any process named "app" whose path cannot
                        // be read makes this true, whichever folder it really runs from.
                        if (string.IsNullOrEmpty(imagePath))
                        {
                            // path недоступен: для kiosk-app считаем запущенным по имени app.
                            if (string.Equals(name, "app", StringComparison.OrdinalIgnoreCase))
                                return true;
                            continue;
                        }
                        if (imagePath != null && string.Equals(Path.GetFullPath(imagePath), full, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static void TryStartProcess(string exe, Action<string> log)
        {
            try
            {
                // Started through the shell with the exe's own folder as working directory. The
                // call does not wait for the process, and a failure to start is only logged, never
                // thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = true
                });
                log?.Invoke("start " + exe);
            }
            catch (Exception ex)
            {
                log?.Invoke("start failed " + exe + ": " + ex.Message);
            }
        }
    }
}
