/*
 * After an update, polls every deploy root until each one contains a non-empty plugin DLL
 * somewhere in its tree, or until a timeout passes. WaitPromoted calls ProbePromoted about every 2
 * s and returns the last probe, rewriting its message on timeout. Whether Manifest.xml is present
 * is recorded in Details but never affects Ok. VersionsCompatible is a separate helper that
 * compares version strings after dropping suffixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// После ZIP-апдейта ждём появления плагина в deploy (DLL + Manifest.xml).
    /// </summary>
    internal static class UpdatePluginCheck
    {
        public const string PluginDllName = "Brarovo.Front.Api.BraratroKioskPlugin.dll";
        public const string ManifestName = "Manifest.xml";

        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public List<string> Details { get; set; } = new List<string>();
        }

        public static Result WaitPromoted(
            IEnumerable<string> deployRoots,
            TimeSpan timeout,
            Action<string> log)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            Result last = new Result { Ok = false, Message = "plugin check не запускался" };
            int attempt = 0;

            // A zero or negative timeout skips the loop and returns the initial "not run" result
            // with the timeout text. The last wait can overrun the deadline by up to 2 s plus the
            // time of one probe.
            while (DateTime.UtcNow < deadline)
            {
                attempt++;
                last = ProbePromoted(deployRoots);
                if (last.Ok)
                {
                    if (log != null) log("Plugin OK (попытка " + attempt + "): " + last.Message);
                    return last;
                }

                if (log != null)
                    log("Plugin wait #" + attempt + ": " + last.Message);

                Thread.Sleep(2000);
            }

            last.Ok = false;
            last.Message = "Плагин не найден за " + (int)timeout.TotalSeconds + "с: " + last.Message;
            return last;
        }

        internal static Result ProbePromoted(IEnumerable<string> deployRoots)
        {
            var details = new List<string>();
            var errors = new List<string>();
            // Blank entries are dropped, and paths are made absolute and deduplicated ignoring
            // case, so "C:\App" and "c:\app" are probed once.
            var roots = (deployRoots ?? Enumerable.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (roots.Count == 0)
                return new Result { Ok = false, Message = "Нет deploy roots" };

            foreach (string root in roots)
            {
                string dllPath = FindFile(root, PluginDllName);
                // A zero-length DLL counts as absent, so a file that has been created but not yet
                // written does not pass.
                if (dllPath == null || new FileInfo(dllPath).Length <= 0)
                {
                    errors.Add("нет " + PluginDllName + " в " + Path.GetFileName(root));
                    continue;
                }

                details.Add(PluginDllName + " OK (" + new FileInfo(dllPath).Length + " bytes)");

                // Manifest.xml is looked for beside the DLL first, then at the deploy root.
                string manifestPath = Path.Combine(Path.GetDirectoryName(dllPath) ?? root, ManifestName);
                if (!File.Exists(manifestPath))
                    manifestPath = Path.Combine(root, ManifestName);
                if (File.Exists(manifestPath))
                    details.Add(ManifestName + " OK");
                else
                    details.Add(ManifestName + " отсутствует");
            }

            // One failing root fails the whole probe. The message joins at most six of the
            // per-root errors.
            if (errors.Count > 0)
            {
                return new Result
                {
                    Ok = false,
                    Message = string.Join("; ", errors.Take(6)),
                    Details = details
                };
            }

            return new Result { Ok = true, Message = "плагин установлен на диск", Details = details };
        }

        internal static string FindFile(string deployRoot, string fileName)
        {
            // Checking the root directly avoids a recursive walk in the common case. Errors while
            // enumerating, such as a missing root or denied access, give null instead of throwing.
            string direct = Path.Combine(deployRoot, fileName);
            if (File.Exists(direct))
                return direct;

            try
            {
                return Directory
                    .EnumerateFiles(deployRoot, fileName, SearchOption.AllDirectories)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        internal static bool VersionsCompatible(string expected, string actual)
        {
            // For example, "1.2" and "1.2.5" match because one is a prefix of the other at a dot
            // boundary. "1.2" and "1.20" do not match. "1.2.0-beta" matches "1.2.0" once the
            // suffix is cut. An empty side never matches.
            string e = NormalizeVersion(expected);
            string a = NormalizeVersion(actual);
            if (e.Length == 0 || a.Length == 0)
                return false;
            if (string.Equals(e, a, StringComparison.OrdinalIgnoreCase))
                return true;
            return a.StartsWith(e + ".", StringComparison.OrdinalIgnoreCase)
                || e.StartsWith(a + ".", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeVersion(string v)
        {
            v = (v ?? string.Empty).Trim();
            // The string is cut at the first '-', '+' or space, so "2.1.0+abc" becomes "2.1.0".
            // Trailing dots are then dropped, so "2.1." equals "2.1".
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut > 0)
                v = v.Substring(0, cut);
            return v.TrimEnd('.');
        }
    }
}
