/*
 * Installs an update ZIP into a deploy root. Apply extracts the archive to a unique temp folder,
 * finds the package root and loads the install profile. It verifies the manifest, then copies
 * every file except configs, logs, data, agent files and optional components the profile does not
 * allow. A failed file copy is counted and logged instead of aborting the run, and the runtime
 * assembly check runs only when no copy failed. The public helpers read version and API strings
 * from package file names, which may carry a saved-download prefix, and pick one package from a
 * candidate list. The temp folder is always removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Применение ZIP-пакета обновления к deploy root (без MonitoringAgent, конфигов, логов и данных).
    /// </summary>
    internal static class UpdatePackageApplier
    {
        /// <summary>
        /// Prefixes are matched case-insensitively against the start of the path, after '/' has
        /// been turned into the platform separator. Files under these top-level folders are never
        /// written, but a folder of the same name deeper in the tree is not matched.
        /// </summary>
        private static readonly string[] SkipDirPrefixes =
        {
            "Logs" + Path.DirectorySeparatorChar,
            "Logs/",
            "data" + Path.DirectorySeparatorChar,
            "data/",
            "images" + Path.DirectorySeparatorChar,
            "images/",
            "nssm" + Path.DirectorySeparatorChar,
            "nssm/",
            "dotnet" + Path.DirectorySeparatorChar,
            "dotnet/",
            "webview2" + Path.DirectorySeparatorChar,
            "webview2/"
        };

        /// <summary>Компоненты, которые ставятся только если их разрешает install profile.</summary>
        private static readonly string[] OptionalComponentFolders =
        {
            "UI",
            "KioskUI",
            "SelfServicePlatform",
            "BraratroIntegrationService",
            "KioskScanner",
            "KioskOps"
        };

        /// <summary>
        /// For every file in the package root exactly one of Copied, Skipped or Failed is
        /// incremented. Version comes from the archive name and is null when the name lacks the
        /// package prefix.
        /// </summary>
        public sealed class ApplyResult
        {
            public int Copied { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
            public int KioskOpsCopied { get; set; }
            public string Version { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
        }

        public static ApplyResult Apply(string zipPath, string deployRoot, Action<string> log)
        {
            if (!File.Exists(zipPath))
                throw new FileNotFoundException("Архив обновления не найден", zipPath);
            if (!Directory.Exists(deployRoot))
                throw new DirectoryNotFoundException("Каталог установки не найден: " + deployRoot);

            // A fresh GUID-named folder per call keeps parallel or leftover extractions from
            // colliding. It also gives ExtractToDirectory an empty target.
            string extractRoot = Path.Combine(Path.GetTempPath(), "AgentUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractRoot);

            ApplyResult result = new ApplyResult { Version = ReadVersionFromZipName(zipPath) };
            try
            {
                if (log != null) log("Распаковка " + Path.GetFileName(zipPath));
                ZipFile.ExtractToDirectory(zipPath, extractRoot);

                string packageRoot = ResolvePackageRoot(extractRoot);
                if (log != null) log("Корень пакета: " + packageRoot);

                // The profile is loaded once and passed into every ShouldApplyToDeploy call, so
                // the per-file checks do not reload it from disk.
                KioskInstallProfile profile = KioskInstallProfile.Require(deployRoot);
                if (log != null)
                    log("install profile: " + (profile.Profile ?? "?") + " [" + string.Join(",", profile.Components ?? new System.Collections.Generic.List<string>()) + "]");

                // The manifest is checked before any file is copied, with at most 10 detail
                // messages. On any mismatch it throws, leaving the deploy root untouched.
                UpdateManifest.VerifyResult manifestCheck = UpdateManifest.VerifyDirectory(packageRoot, 10, log);
                if (log != null) log("manifest OK (" + manifestCheck.Checked + " файлов, SHA256)");

                int skippedByLayout = 0;
                foreach (string file in Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories))
                {
                    string relative = GetRelativePath(packageRoot, file);
                    if (ShouldSkip(relative))
                    {
                        result.Skipped++;
                        continue;
                    }

                    // Files of optional components the profile does not allow are counted as
                    // skipped and also tallied separately for the layout log line.
                    if (!ShouldApplyToDeploy(deployRoot, relative, profile))
                    {
                        result.Skipped++;
                        skippedByLayout++;
                        continue;
                    }

                    // An existing file at the target is overwritten. Directories are created first
                    // because the package may add folders the deploy root lacks.
                    string target = Path.Combine(deployRoot, relative);
                    try
                    {
                        string targetDir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(targetDir))
                            Directory.CreateDirectory(targetDir);
                        CopyWithRetry(file, target);
                        result.Copied++;
                        if (IsUnderKioskOps(relative))
                            result.KioskOpsCopied++;
                    }
                    catch (Exception ex)
                    {
                        // The loop carries on with the remaining files. The caller sees the count
                        // in Failed and the reasons in Errors, and the check below is skipped.
                        result.Failed++;
                        result.Errors.Add(relative + ": " + ex.Message);
                        if (log != null) log("Ошибка копирования " + relative + ": " + ex.Message);
                    }
                }

                if (skippedByLayout > 0 && log != null)
                    log("Пропуск по layout: " + skippedByLayout + " (компонент из ZIP нет в этом корне — UI/SSP/…)");

                // This check runs only after an error-free copy. It throws when a component
                // shipped in the package lacks its dependency-injection assembly in the deploy
                // root, so Apply can throw after files were already written.
                if (result.Failed == 0)
                    VerifyDeployRuntimeAssemblies(packageRoot, deployRoot, log);

                if (result.KioskOpsCopied > 0 && log != null)
                    log("KioskOps: обновлено файлов " + result.KioskOpsCopied);

                return result;
            }
            finally
            {
                // Cleanup errors are swallowed so they never replace the returned result or the
                // exception leaving the try block.
                try
                {
                    if (Directory.Exists(extractRoot))
                        Directory.Delete(extractRoot, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs checks from cheapest to most expensive: the file exists, its resolved name matches
        /// the package pattern, it is at least 64 bytes, and the archive opens with at least one
        /// entry and a manifest entry at any depth. It reports problems through the error text and
        /// false rather than throwing. Any exception while opening the archive is reported as a
        /// damaged archive.
        /// </summary>
        public static bool ValidateZipName(string zipPath, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                error = "Файл архива не найден";
                return false;
            }

            string name = ResolvePackageFileName(zipPath);
            // The pattern is tested on the resolved package name, so a saved-download name that
            // wraps a valid package name passes. The error text shows the actual file name.
            if (!name.StartsWith("BraratroKiosk_Update_", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                error = "Ожидается BraratroKiosk_Update_*.zip (файл: " + Path.GetFileName(zipPath) + ")";
                return false;
            }

            FileInfo fi = new FileInfo(zipPath);
            if (fi.Length < 64)
            {
                error = "Файл слишком маленький";
                return false;
            }

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    if (archive.Entries.Count == 0)
                    {
                        error = "Архив пустой";
                        return false;
                    }
                    // Backslashes in entry names are normalized first, so archives written with
                    // either separator are recognized.
                    bool hasManifest = archive.Entries.Any(e =>
                        e.FullName.Replace('\\', '/').EndsWith("update-manifest.txt", StringComparison.OrdinalIgnoreCase));
                    if (!hasManifest)
                    {
                        error = "Нет update-manifest.txt";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Архив повреждён: " + ex.Message;
                return false;
            }

            return true;
        }

        public static string ReadVersionFromZipName(string zipPath)
        {
            // For example, "<prefix>1.2.3-front-4.5_win-x86_fd.zip" gives rest
            // "1.2.3-front-4.5_win-x86_fd", and the version is "1.2.3". With "1.2.3_win-x64" the
            // version is "1.2.3". With neither marker the whole rest is returned.
            string name = Path.GetFileNameWithoutExtension(ResolvePackageFileName(zipPath));
            if (!name.StartsWith("BraratroKiosk_Update_", StringComparison.OrdinalIgnoreCase))
                return null;
            string rest = name.Substring("BraratroKiosk_Update_".Length);
            int front = rest.IndexOf("-front-", StringComparison.OrdinalIgnoreCase);
            // The check for a value greater than zero requires a non-empty version before
            // "-front-". Otherwise the code falls back to the "_win-" cut.
            if (front > 0)
                return rest.Substring(0, front);
            int win = rest.IndexOf("_win-", StringComparison.OrdinalIgnoreCase);
            if (win > 0)
                rest = rest.Substring(0, win);
            return string.IsNullOrWhiteSpace(rest) ? null : rest;
        }

        /// <summary>Версия braratroFront API из имени файла пакета (часть после "-front-" до "_win-").</summary>
        public static string ReadFrontApiFromZipName(string zipPathOrFileName)
        {
            // Unlike the version reader, this does not require the package prefix. For example,
            // "...-front-4.5_win-x86_fd" gives "4.5". Without "_win-" the whole tail after
            // "-front-" is returned.
            string name = Path.GetFileNameWithoutExtension(ResolvePackageFileName(zipPathOrFileName));
            int idx = name.IndexOf("-front-", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;
            string tail = name.Substring(idx + "-front-".Length);
            int win = tail.IndexOf("_win-", StringComparison.OrdinalIgnoreCase);
            if (win <= 0)
                return tail;
            return tail.Substring(0, win);
        }

        /// <summary>ZIP могут сохранить как AgentUpdateZip_&lt;id&gt;_*.zip — реальное имя пакета после второго префикса.</summary>
        internal static string ResolvePackageFileName(string zipPathOrFileName)
        {
            // For example, "AgentUpdateZip_15_<package name>.zip" gives "<package name>.zip": the
            // id and the '_' after it are dropped. A name without the prefix, or with nothing
            // after the id, is returned unchanged.
            string name = Path.GetFileName(zipPathOrFileName ?? string.Empty) ?? string.Empty;
            const string prefix = "AgentUpdateZip_";
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return name;
            string inner = name.Substring(prefix.Length);
            int sep = inner.IndexOf('_');
            if (sep >= 0 && sep + 1 < inner.Length)
                return inner.Substring(sep + 1);
            return name;
        }

        /// <summary>braratroFront API из deployed Manifest.xml (ApiVersion).</summary>
        public static string ReadFrontApiFromManifest(string deployOrPluginRoot)
        {
            // Reads the ApiVersion element directly under the root. A missing root, missing file,
            // parse error or blank value all give null, so callers treat null as an unknown API.
            if (string.IsNullOrWhiteSpace(deployOrPluginRoot))
                return null;
            string manifest = Path.Combine(deployOrPluginRoot, "Manifest.xml");
            if (!File.Exists(manifest))
                return null;
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(manifest);
                var api = doc.Root != null ? (string)doc.Root.Element("ApiVersion") : null;
                api = (api ?? string.Empty).Trim();
                return api.Length == 0 ? null : api;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Выбрать ZIP под braratroFront API, иначе win-x86_fd, иначе первый с URL.</summary>
        public static UpdatePackageCandidate SelectPackage(IList<UpdatePackageCandidate> packages, string preferredFrontApi)
        {
            // This fills in missing FrontApi values on the caller's own candidate objects before
            // choosing. Example: with preferred "4.5" and candidates A (API 4.5, no URL), B (a
            // "_win-x86_fd" name with a URL) and C (a URL), A is passed over for lacking a URL and
            // B is returned.
            if (packages == null || packages.Count == 0)
                return null;

            foreach (UpdatePackageCandidate p in packages)
            {
                // Only candidates that have a file name but no FrontApi are filled in. An existing
                // value is kept even if it differs from the name.
                if (p == null || !string.IsNullOrWhiteSpace(p.FrontApi) || string.IsNullOrWhiteSpace(p.FileName))
                    continue;
                p.FrontApi = ReadFrontApiFromZipName(p.FileName);
            }

            string preferred = (preferredFrontApi ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(preferred))
            {
                UpdatePackageCandidate match = packages.FirstOrDefault(p =>
                    p != null
                    && !string.IsNullOrWhiteSpace(p.Url)
                    && string.Equals(p.FrontApi, preferred, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            List<UpdatePackageCandidate> withUrl = packages.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Url)).ToList();
            if (withUrl.Count == 0)
                return null;

            UpdatePackageCandidate winFd = withUrl.FirstOrDefault(p =>
                (p.FileName ?? "").IndexOf("_win-x86_fd", StringComparison.OrdinalIgnoreCase) >= 0);
            // List order breaks ties. The first win-x86_fd candidate with a URL wins, otherwise
            // the first candidate with a URL.
            return winFd ?? withUrl[0];
        }

        private static string ResolvePackageRoot(string extractRoot)
        {
            // When the archive wraps everything in a single top folder, that folder is the package
            // root. Any loose top-level file, or more than one folder, keeps the extract root
            // itself.
            string[] dirs = Directory.GetDirectories(extractRoot);
            string[] files = Directory.GetFiles(extractRoot);
            if (dirs.Length == 1 && files.Length == 0)
                return dirs[0];
            return extractRoot;
        }

        /// <summary>
        /// Файлы в корне и в необязательных папках пишутся всегда; необязательные компоненты — только если их разрешает install profile.
        /// </summary>
        internal static bool ShouldApplyToDeploy(string deployRoot, string relative, KioskInstallProfile profile = null)
        {
            // Files at the root level and folders not on the optional list are always applied. An
            // optional folder depends on the profile, which is loaded from deployRoot only when
            // none is passed in. For example, "KioskUI/app.dll" has top folder "KioskUI" and is
            // decided by AllowsOptionalFolder("KioskUI").
            if (string.IsNullOrWhiteSpace(deployRoot) || string.IsNullOrWhiteSpace(relative))
                return false;

            string top = GetTopFolder(relative);
            if (top == null)
                return true;

            if (!IsOptionalComponentFolder(top))
                return true;

            return (profile ?? KioskInstallProfile.Require(deployRoot)).AllowsOptionalFolder(top);
        }

        /// <summary>После копирования в BraratroIntegrationService / SelfServicePlatform должна быть Microsoft.Extensions.DependencyInjection.dll.</summary>
        internal static void VerifyDeployRuntimeAssemblies(string packageRoot, string deployRoot, Action<string> log)
        {
            // Only components that the package ships files for and that exist in the deploy root
            // are checked. The first one whose marker is missing or empty is logged and thrown.
            foreach (string component in new[] { "BraratroIntegrationService", "SelfServicePlatform" })
            {
                string pkgDir = Path.Combine(packageRoot, component);
                if (!Directory.Exists(pkgDir))
                    continue;
                if (!Directory.EnumerateFiles(pkgDir, "*", SearchOption.AllDirectories).Any())
                    continue;

                string target = Path.Combine(deployRoot, component);
                if (!Directory.Exists(target))
                    continue;

                string marker = Path.Combine(target, "Microsoft.Extensions.DependencyInjection.dll");
                if (File.Exists(marker) && new FileInfo(marker).Length > 0)
                    continue;

                string err = "После обновления нет " + component + "/Microsoft.Extensions.DependencyInjection.dll. Служба не запустится.";
                if (log != null)
                    log(err);
                throw new InvalidDataException(err);
            }
        }

        private static string GetTopFolder(string relative)
        {
            // A leading separator is trimmed, so "/KioskUI/a.dll" gives "KioskUI". A plain "a.dll"
            // has no separator and gives null, which marks a root-level file.
            string p = relative.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            int sep = p.IndexOf(Path.DirectorySeparatorChar);
            if (sep <= 0)
                return null;
            return p.Substring(0, sep);
        }

        private static bool IsOptionalComponentFolder(string name)
        {
            foreach (string known in OptionalComponentFolders)
            {
                if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool ShouldSkip(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative))
                return true;

            // Name rules apply at any depth, so "UI/appsettings.Production.json" is skipped.
            // Manifest.xml is the only .xml file kept, because both the API reader and the plugin
            // check look for it after the update.
            string normalized = relative.Replace('/', Path.DirectorySeparatorChar);
            string fileName = Path.GetFileName(normalized);
            if (string.Equals(fileName, "update-manifest.txt", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(fileName, "kiosk.install.json", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(fileName, "application.json", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fileName.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase) &&
                fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fileName.EndsWith(".Local.json", StringComparison.OrdinalIgnoreCase))
                return true;

            if (fileName.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fileName, "Manifest.xml", StringComparison.OrdinalIgnoreCase))
                return true;

            // Agent files are never written here, whether they sit under a top-level
            // MonitoringAgent folder or are the agent assembly at any depth.
            if (normalized.StartsWith("MonitoringAgent" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "Brarovo.Front.Api.MonitoringAgent.dll", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (string prefix in SkipDirPrefixes)
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static bool IsUnderKioskOps(string relative)
        {
            string normalized = (relative ?? "").Replace('/', Path.DirectorySeparatorChar);
            // This is true for any path inside KioskOps, or for the bare folder name, after '/' is
            // normalized.
            return normalized.StartsWith("KioskOps" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "KioskOps", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Прямой copy с повторами; если файл занят — обход через переименование старого файла.
        /// </summary>
        private static void CopyWithRetry(string source, string target)
        {
            // Each failure first tries to move the old file aside and copy again, then waits 400
            // ms. Eight attempts give up to 3.2 s of sleep, including a sleep after the last
            // attempt, before the last error is rethrown.
            Exception last = null;
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    File.Copy(source, target, true);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    if (TryReplaceViaRename(source, target))
                        return;
                    System.Threading.Thread.Sleep(400);
                }
            }
            throw last ?? new IOException("copy failed: " + target);
        }

        private static bool TryReplaceViaRename(string source, string target)
        {
            // Moving a file aside only helps when the target exists. If it does not, the copy
            // failed for another reason and the caller just retries.
            if (!File.Exists(target))
                return false;

            // Moving the current file aside frees the target name for a fresh copy. The old file
            // stays next to it with the ".update-old" suffix.
            string oldPath = target + ".update-old";
            try
            {
                if (File.Exists(oldPath))
                {
                    try
                    {
                        File.Delete(oldPath);
                    }
                    catch
                    {
                        // If an earlier leftover cannot be deleted, a name with 8 random hex
                        // characters is used instead, so the move does not collide with it.
                        oldPath = target + ".update-old." + Guid.NewGuid().ToString("N").Substring(0, 8);
                    }
                }

                File.Move(target, oldPath);
                // Overwrite is off because the target name was just freed by the move.
                File.Copy(source, target, false);
                return true;
            }
            catch
            {
                try
                {
                    // If the move succeeded but the copy failed, the old file is moved back so the
                    // target is not left missing. Any error here is swallowed, and false sends the
                    // caller to its next attempt.
                    if (!File.Exists(target) && File.Exists(oldPath))
                        File.Move(oldPath, target);
                }
                catch
                {
                }
                return false;
            }
        }

        private static string GetRelativePath(string root, string full)
        {
            // The root is given exactly one trailing separator, so "C:\pkg" does not match
            // "C:\pkg2\x". A path outside the root falls back to just its file name.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            full = Path.GetFullPath(full);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(full);
            return full.Substring(root.Length);
        }
    }
}
