/*
 * Copies application directories aside before an update and overlays them back for rollback, all
 * under a per-command folder in the common application data directory. BackupDirectory and
 * RestoreAll both place each tree under its label as passed through Sanitize, so a restore must
 * use the same labels as the backup. Both share CopyTree, which retries each file copy and can
 * call an unlock callback between attempts when files are held open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Бэкап и откат каталогов при установке обновления.</summary>
    internal static class UpdateBackup
    {
        /// <summary>
        /// Directory names skipped at every depth while backing up, compared case-insensitively;
        /// restore copies without this filter.
        /// </summary>
        private static readonly HashSet<string> SkipDirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Logs",
            "data",
            "images",
            "nssm",
            "dotnet",
            "webview2",
            "MonitoringAgent"
        };

        /// <summary>
        /// The same commandId always maps to the same folder, and CreateDirectory leaves an
        /// existing folder and its contents in place.
        /// </summary>
        public static string CreateBackupRoot(long commandId)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "braratroKiosk",
                "update-backup",
                commandId.ToString());
            Directory.CreateDirectory(root);
            return root;
        }

        public static void BackupDirectory(string sourceDir, string backupRoot, string label, Action<string> log)
        {
            // A blank or missing source is skipped silently rather than treated as an error.
            if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
            {
                return;
            }

            var dest = Path.Combine(backupRoot, Sanitize(label));
            if (log != null)
            {
                log("Backup: " + sourceDir + " → " + dest);
            }

            CopyTree(sourceDir, dest, SkipDirNames, null);
        }

        /// <summary>
        /// Overlays each backup onto its source: files are overwritten, but files absent from the
        /// backup are not deleted. Pairs whose backup folder is missing or whose source is blank
        /// are skipped.
        /// </summary>
        public static void RestoreAll(string backupRoot, IList<Tuple<string, string>> labelToSource, Action<string> log,
            Action unlockFiles = null)
        {
            // Unlike BackupDirectory, a missing backup root throws DirectoryNotFoundException.
            if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot))
            {
                throw new DirectoryNotFoundException("Backup не найден: " + backupRoot);
            }

            foreach (var pair in labelToSource)
            {
                var label = pair.Item1;
                var source = pair.Item2;
                var backup = Path.Combine(backupRoot, Sanitize(label));
                if (!Directory.Exists(backup) || string.IsNullOrWhiteSpace(source))
                {
                    continue;
                }

                if (log != null)
                {
                    log("Rollback overlay: " + backup + " → " + source);
                }

                Directory.CreateDirectory(source);
                CopyTree(backup, source, null, unlockFiles);
            }
        }

        private static void CopyTree(string source, string dest, HashSet<string> skipNames, Action unlockFiles = null)
        {
            Directory.CreateDirectory(dest);
            foreach (var dir in Directory.EnumerateDirectories(source))
            {
                var name = Path.GetFileName(dir);
                if (skipNames != null && skipNames.Contains(name))
                {
                    continue;
                }

                CopyTree(dir, Path.Combine(dest, name), skipNames, unlockFiles);
            }

            foreach (var file in Directory.EnumerateFiles(source))
            {
                var target = Path.Combine(dest, Path.GetFileName(file));
                Exception last = null;
                // Makes up to 24 attempts per file and runs unlockFiles after the 1st, 9th and
                // 17th failures. Waits are 400 ms after each of the first 8 failures and 800 ms
                // after later ones, so a file that never copies waits 8*400 + 16*800 = 16000 ms.
                // Its last exception is then rethrown, which stops the rest of the tree while
                // files already copied remain.
                for (var attempt = 0; attempt < 24; attempt++)
                {
                    try
                    {
                        File.Copy(file, target, true);
                        last = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        if (attempt == 0 || attempt == 8 || attempt == 16)
                        {
                            if (unlockFiles != null)
                            {
                                unlockFiles();
                            }
                        }

                        Thread.Sleep(attempt < 8 ? 400 : 800);
                    }
                }

                if (last != null)
                {
                    throw last;
                }
            }
        }

        /// <summary>
        /// Null becomes "root", and invalid file-name characters, both directory separators and ':'
        /// become '_', so "C:\App" becomes "C__App".
        /// </summary>
        private static string Sanitize(string label)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = (label ?? "root").ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == Path.DirectorySeparatorChar ||
                    chars[i] == Path.AltDirectorySeparatorChar || chars[i] == ':')
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}
