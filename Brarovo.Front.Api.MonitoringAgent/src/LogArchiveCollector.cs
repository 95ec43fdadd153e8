/*
 * Packs today's log files from several directories into one in-memory zip. CollectToday first
 * gathers pairs of zip path and file path. It takes the Logs folder under each plugin directory,
 * then the two service log directories given by the resolver delegates. It keeps only files
 * written today or named with today's date, and never the same file twice. BuildZip then copies
 * the files in zip-path order within per-file and total size limits, records skipped or unreadable
 * files as warnings, and adds a manifest.json. It throws when nothing was found or nothing could
 * be read; otherwise it returns the zip bytes with the file count, day, sources and warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class LogArchiveCollector
    {
        /// <summary>
        /// Both limits compare uncompressed file lengths. A file above 50 MiB is skipped, and the
        /// archive stops taking files once their total would pass 80 MiB.
        /// </summary>
        public const long MaxArchiveBytes = 80L * 1024 * 1024;
        private const long MaxFileBytes = 50L * 1024 * 1024;

        public sealed class CollectResult
        {
            public byte[] ZipBytes { get; set; }
            public int FileCount { get; set; }
            public string Day { get; set; }
            public string[] Sources { get; set; }
            public string[] Warnings { get; set; }
        }

        public static CollectResult CollectToday(IEnumerable<string> pluginDirectories)
        {
            // The day is read once from the TodayLocal delegate, so every source and the manifest
            // use the same date even if the clock passes midnight during collection.
            var day = TodayLocal().Date;
            var dayIso = day.ToString("yyyy-MM-dd");
            var sources = new List<string>();
            var warnings = new List<string>();
            var pairs = new List<(string ZipPath, string FullPath)>();
            // Shared across all sources, so a file found through more than one source is added
            // only once.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddPluginLogSources(pluginDirectories, day, pairs, seenPaths, sources, warnings);
            AddSource("cashserver-logs", ResolveCashServerLogsDir(), day, pairs, seenPaths, sources, warnings);
            AddSource("iikocard5-logs", ResolveIikoCard5LogsDir(), day, pairs, seenPaths, sources, warnings);

            // Having no candidate file in any source is an error, not an empty archive.
            if (pairs.Count == 0)
            {
                throw new InvalidOperationException(
                    "collect_logs: за " + dayIso + " файлов не найдено (iikoKioskPlugin\\Logs / CashServer / iikoCard5).");
            }

            return BuildZip(pairs, dayIso, sources, warnings);
        }

        private static CollectResult BuildZip(
            List<(string ZipPath, string FullPath)> entries,
            string dayIso,
            List<string> sources,
            List<string> warnings)
        {
            int added = 0;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed;
                // disposing the archive is what writes the zip's central directory.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    long total = 0;
                    // Sorting by zip path makes the file order, and so which files fall under the
                    // total limit, independent of the order in which sources were scanned.
                    foreach (var pair in entries.OrderBy(e => e.ZipPath, StringComparer.OrdinalIgnoreCase))
                    {
                        FileInfo fi;
                        try
                        {
                            fi = new FileInfo(pair.FullPath);
                        }
                        catch
                        {
                            continue;
                        }

                        if (!fi.Exists)
                        {
                            continue;
                        }

                        // Example: files of 40, 60 and 45 MiB in sorted order add the first, skip
                        // the second as too large, and stop at the third because 40 plus 45 passes
                        // 80.
                        if (fi.Length > MaxFileBytes)
                        {
                            warnings.Add("пропущен (слишком большой): " + pair.ZipPath);
                            continue;
                        }

                        // The first file that would cross the total ends the loop, so smaller
                        // files after it are not tried.
                        if (total + fi.Length > MaxArchiveBytes)
                        {
                            warnings.Add("архив обрезан по лимиту размера, дальше файлы пропущены");
                            break;
                        }

                        try
                        {
                            // The log is opened before its entry is made, so a locked file leaves no
                            // empty entry under its name.
                            using (var src = new FileStream(
                                       pair.FullPath,
                                       FileMode.Open,
                                       FileAccess.Read,
                                       FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = zip.CreateEntry(pair.ZipPath, CompressionLevel.Optimal).Open())
                            {
                                src.CopyTo(dst);
                            }

                            // The total grows by the length read before copying, not by the bytes
                            // actually copied.
                            total += fi.Length;
                            added++;
                        }
                        catch (Exception ex)
                        {
                            warnings.Add("не удалось прочитать " + pair.ZipPath + ": " + ex.Message);
                        }
                    }

                    // The manifest is written before the zero-file check; if that check throws,
                    // the whole archive is discarded.
                    WriteManifest(zip, dayIso, sources, warnings, added);
                    if (added == 0)
                    {
                        throw new InvalidOperationException("collect_logs: файлы найдены, но ни один не удалось прочитать за " + dayIso + ".");
                    }
                }

                // ToArray runs after the archive has been disposed, so the returned bytes form a
                // complete zip.
                return new CollectResult
                {
                    ZipBytes = ms.ToArray(),
                    FileCount = added,
                    Day = dayIso,
                    Sources = sources.ToArray(),
                    Warnings = warnings.ToArray(),
                };
            }
        }

        private static void WriteManifest(
            ZipArchive zip,
            string dayIso,
            List<string> sources,
            List<string> warnings,
            int fileCount)
        {
            var manifest = AgentJson.Serialize(new
            {
                day = dayIso,
                collectedAt = DateTimeOffset.Now.ToString("o"),
                sources,
                fileCount,
                warnings,
            });

            // The manifest is encoded as UTF-8 without a byte-order mark.
            var entry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
            using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write(manifest);
            }
        }

        private static void AddPluginLogSources(
            IEnumerable<string> pluginDirectories,
            DateTime day,
            List<(string ZipPath, string FullPath)> entries,
            HashSet<string> seenPaths,
            List<string> sources,
            List<string> warnings)
        {
            // Plugin directories are trimmed, stripped of trailing separators and de-duplicated
            // ignoring case, so Kiosk and Kiosk/ count as one root.
            var roots = (pluginDirectories ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (roots.Count == 0)
            {
                // With no plugin directories this source only adds a warning, and collection goes
                // on with the other directories.
                warnings.Add("iikokioskplugin-logs: нет plugin_path у зарегистрированных киосков");
                return;
            }

            var usedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pluginRoot in roots)
            {
                var logsDir = Path.Combine(pluginRoot, "Logs");
                var folder = SanitizeFileName(Path.GetFileName(pluginRoot));
                // A root whose last segment cleans to nothing, or to log.bin (the value
                // SanitizeFileName returns for empty text), is labelled plugin.
                if (string.IsNullOrEmpty(folder) || folder == "log.bin")
                {
                    folder = "plugin";
                }

                // One root gives flat entries, while several roots get a subfolder each. A
                // repeated folder name gets the first free number as a suffix: a second root named
                // "Kiosk" becomes "iikokioskplugin-logs/Kiosk_1", a third "iikokioskplugin-logs/Kiosk_2".
                var prefix = roots.Count == 1
                    ? "iikokioskplugin-logs"
                    : "iikokioskplugin-logs/" + folder;
                if (!usedPrefixes.Add(prefix))
                {
                    var n = 1;
                    while (!usedPrefixes.Add(prefix + "_" + n))
                        n++;
                    prefix = prefix + "_" + n;
                }

                AddSource(prefix, logsDir, day, entries, seenPaths, sources, warnings);
            }
        }

        private static void AddSource(
            string prefix,
            string dir,
            DateTime day,
            List<(string ZipPath, string FullPath)> entries,
            HashSet<string> seenPaths,
            List<string> sources,
            List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                warnings.Add(prefix + ": путь не определён");
                return;
            }

            if (!Directory.Exists(dir))
            {
                warnings.Add(prefix + ": нет каталога " + dir);
                return;
            }

            // The source is listed as soon as its directory exists, even if none of its files turn
            // out to be from today.
            sources.Add(prefix + "=" + dir);

            string[] files;
            try
            {
                // Only files directly in the directory are taken; subfolders are not searched.
                files = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                warnings.Add(prefix + ": " + ex.Message);
                return;
            }

            var namesUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                FileInfo fi;
                try
                {
                    fi = new FileInfo(path);
                }
                catch
                {
                    continue;
                }

                if (!IsTodayLog(fi, day))
                {
                    continue;
                }

                // seenPaths holds full paths and spans all sources, while namesUsed below is per
                // source.
                if (!seenPaths.Add(fi.FullName))
                {
                    continue;
                }

                var entryName = SanitizeFileName(fi.Name);
                if (!namesUsed.Add(entryName))
                {
                    // A repeated entry name gets the current count of used names as a suffix: with
                    // three names already used, a second app.log becomes app_3.log.
                    entryName = Path.GetFileNameWithoutExtension(entryName) + "_" + namesUsed.Count + Path.GetExtension(entryName);
                }

                var zipPath = prefix + "/" + entryName;
                entries.Add((zipPath, fi.FullName));
            }
        }

        internal static bool IsTodayLog(FileInfo fi, DateTime day)
        {
            if (fi == null)
            {
                return false;
            }

            try
            {
                // The last write date is compared first. When it differs or cannot be read, the
                // file name is searched for the day as yyyy-MM-dd, yyyyMMdd or dd.MM.yyyy, so a
                // file last written on another day still counts if its name carries today's date.
                if (fi.LastWriteTime.Date == day.Date)
                {
                    return true;
                }
            }
            catch
            {
                // fall through to filename hints
            }

            var name = fi.Name ?? string.Empty;
            var isoDash = day.ToString("yyyy-MM-dd");
            var isoCompact = day.ToString("yyyyMMdd");
            var ruDot = day.ToString("dd.MM.yyyy");
            return name.IndexOf(isoDash, StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf(isoCompact, StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf(ruDot, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each character not allowed in a file name becomes an underscore. Null input is
            // treated as log, and text that trims to nothing becomes log.bin.
            var cleaned = new string((name ?? "log").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrEmpty(cleaned) ? "log.bin" : cleaned;
        }

        private static string DefaultResolveCashServerLogsDir()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                return null;
            }

            // The roaming application-data folder plus a fixed subpath; null when that folder is
            // unknown.
            return Path.Combine(appData, "iiko", "CashServer", "Logs");
        }

        private static string DefaultResolveIikoCard5LogsDir()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windows))
            {
                // Without a known Windows folder, the SystemRoot variable is used, and failing
                // that a fixed Windows path.
                windows = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            }

            return Path.Combine(
                windows,
                "ServiceProfiles",
                "iikoCard5POS",
                "AppData",
                "Roaming",
                "iiko",
                "iikoCard5",
                "Logs");
        }

        /// <summary>
        /// These resolvers and the day source are assignable static fields read on each collection,
        /// so replacing one changes what every later CollectToday call scans.
        /// </summary>
        internal static Func<string> ResolveCashServerLogsDir = DefaultResolveCashServerLogsDir;
        internal static Func<string> ResolveIikoCard5LogsDir = DefaultResolveIikoCard5LogsDir;
        internal static Func<DateTime> TodayLocal = () => DateTime.Today;
    }
}
