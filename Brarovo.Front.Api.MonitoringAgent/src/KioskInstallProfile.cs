/*
 * Describes the kiosk.install.json file kept at the root of each deploy folder: which install
 * profile, role and UI kind a deployment has and which components it carries. Installers build a
 * profile from the ForWindowsUi, ForAndroidHost or ForPluginAdd presets and write it with Save.
 * TryLoad and Require read it back, filling in preset components when the file lists none.
 * EnsureAllPresent and AnyRootHasComponent use these reads to gate work on a set of deploy roots,
 * and CollectReports turns the same roots into InstallProfileReport rows, including rows for roots
 * without a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Файл kiosk.install.json в корне каждого deploy-дерева.
    /// Источник набора компонентов для обновления и отчёта «откуда что стоит».
    /// </summary>
    internal sealed class KioskInstallProfile
    {
        /// <summary>
        /// New objects start at CurrentSchema. A loaded file keeps whatever value it holds until
        /// Save overwrites it with CurrentSchema.
        /// </summary>
        public int Schema { get; set; } = CurrentSchema;

        public const int CurrentSchema = 1;

        public const string FileName = "kiosk.install.json";

        public const string ProfileWindowsUi = "windows-ui";
        public const string ProfileAndroidHost = "android-host";
        public const string ProfilePluginAdd = "plugin-add";

        public string Profile { get; set; }

        public string Role { get; set; } = "primary";

        public string UiKind { get; set; }

        public List<string> Components { get; set; } = new List<string>();

        public string InstalledAt { get; set; }

        public string Source { get; set; }

        public const string ComponentPlugin = "plugin";
        public const string ComponentUi = "ui";
        public const string ComponentSsp = "ssp";
        public const string ComponentIntegration = "integration";
        public const string ComponentScanner = "scanner";
        public const string ComponentKioskOps = "kioskops";

        public static string PathFor(string deployRoot)
        {
            return Path.Combine(deployRoot ?? string.Empty, FileName);
        }

        /// <summary>
        /// Matches against Components ignoring case, and returns false for a blank name or a null
        /// list.
        /// </summary>
        public bool HasComponent(string component)
        {
            if (string.IsNullOrWhiteSpace(component) || Components == null)
                return false;
            return Components.Any(c => string.Equals(c, component, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasDesktopUi { get { return HasComponent(ComponentUi); } }

        /// <summary>
        /// A folder that maps to no component is always allowed, and a mapped folder needs that
        /// component. Example: a plugin-add profile has plugin and kioskops, so "KioskUI" maps to
        /// "ui", which is absent, and is refused, while "Logs" maps to nothing and is allowed.
        /// </summary>
        public bool AllowsOptionalFolder(string topFolder)
        {
            var need = ComponentForFolder(topFolder);
            if (need == null)
                return true;
            return HasComponent(need);
        }

        /// <summary>
        /// Maps a top-level deploy folder name, ignoring case, to the component that owns it. "UI"
        /// and "KioskUI" both map to ui, and blank or unknown names return null.
        /// </summary>
        public static string ComponentForFolder(string topFolder)
        {
            if (string.IsNullOrWhiteSpace(topFolder))
                return null;
            if (string.Equals(topFolder, "UI", StringComparison.OrdinalIgnoreCase)
                || string.Equals(topFolder, "KioskUI", StringComparison.OrdinalIgnoreCase))
                return ComponentUi;
            if (string.Equals(topFolder, "SelfServicePlatform", StringComparison.OrdinalIgnoreCase))
                return ComponentSsp;
            if (string.Equals(topFolder, "BraratroIntegrationService", StringComparison.OrdinalIgnoreCase))
                return ComponentIntegration;
            if (string.Equals(topFolder, "KioskScanner", StringComparison.OrdinalIgnoreCase))
                return ComponentScanner;
            if (string.Equals(topFolder, "KioskOps", StringComparison.OrdinalIgnoreCase))
                return ComponentKioskOps;
            return null;
        }

        /// <summary>
        /// The windows-ui preset lists every component. The Android host preset drops ui, and the
        /// plugin-add preset keeps only plugin and kioskops with a secondary role.
        /// </summary>
        public static KioskInstallProfile ForWindowsUi()
        {
            return Create(ProfileWindowsUi, "primary", "desktop",
                ComponentPlugin, ComponentUi, ComponentSsp, ComponentIntegration, ComponentScanner, ComponentKioskOps);
        }

        public static KioskInstallProfile ForAndroidHost()
        {
            return Create(ProfileAndroidHost, "primary", "android",
                ComponentPlugin, ComponentSsp, ComponentIntegration, ComponentScanner, ComponentKioskOps);
        }

        public static KioskInstallProfile ForPluginAdd()
        {
            return Create(ProfilePluginAdd, "secondary", "none",
                ComponentPlugin, ComponentKioskOps);
        }

        /// <summary>
        /// Stamps the current UTC time in round-trip "o" format and marks the source as
        /// "installer".
        /// </summary>
        private static KioskInstallProfile Create(string profile, string role, string uiKind, params string[] components)
        {
            return new KioskInstallProfile
            {
                Profile = profile,
                Role = role,
                UiKind = uiKind,
                Components = components.ToList(),
                InstalledAt = DateTime.UtcNow.ToString("o"),
                Source = "installer"
            };
        }

        /// <summary>
        /// Returns null, never throwing, when the file is absent, cannot be read or parsed, or has
        /// a blank Profile, so callers cannot tell these cases apart.
        /// </summary>
        public static KioskInstallProfile TryLoad(string deployRoot)
        {
            var path = PathFor(deployRoot);
            if (!File.Exists(path))
                return null;
            try
            {
                var json = File.ReadAllText(path);
                var p = AgentJson.Deserialize<KioskInstallProfile>(json);
                if (p == null || string.IsNullOrWhiteSpace(p.Profile))
                    return null;
                // A file without components gets the preset list for its profile name, and an
                // unknown profile name falls back to the windows-ui set.
                if (p.Components == null || p.Components.Count == 0)
                    p.Components = DefaultComponentsForProfile(p.Profile);
                return p;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Behaves like TryLoad but turns each of its null cases into an exception that names the
        /// folder.
        /// </summary>
        public static KioskInstallProfile Require(string deployRoot)
        {
            var p = TryLoad(deployRoot);
            if (p != null)
                return p;
            throw new InvalidOperationException(
                "Нет " + FileName + " в «" + deployRoot + "». " +
                "Переустановите киоск установщиком (профиль записи).");
        }

        public static void EnsureAllPresent(IEnumerable<string> deployRoots, Action<string> log = null)
        {
            // Blank entries are dropped, existing directories are resolved to full paths and
            // duplicates are removed ignoring case, so a folder given twice is checked once.
            var roots = (deployRoots ?? Enumerable.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => Directory.Exists(r) ? Path.GetFullPath(r) : r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (roots.Count == 0)
                throw new InvalidOperationException("Нет каталогов деплоя для проверки " + FileName);

            var missing = new List<string>();
            // Every root is checked before failing, so one exception lists all the folders that
            // are absent or lack a valid profile. Valid ones are reported to log when it is given.
            foreach (var root in roots)
            {
                if (!Directory.Exists(root))
                {
                    missing.Add(root + " (каталог не найден)");
                    continue;
                }
                var p = TryLoad(root);
                if (p == null)
                    missing.Add(root);
                else if (log != null)
                    log(FileName + " OK: " + (p.Profile ?? "?") + " @ " + Path.GetFileName(root.TrimEnd('\\', '/')));
            }

            if (missing.Count > 0)
            {
                throw new InvalidOperationException(
                    "Обновление запрещено: нет " + FileName + " в:\n- " + string.Join("\n- ", missing) +
                    "\nПереустановите киоск установщиком (тип Windows / Android-хост / доп. плагин).");
            }
        }

        /// <summary>
        /// Does nothing for a blank root or a null profile. Otherwise it creates the folder if
        /// needed, forces the current schema, fills InstalledAt only when it is empty, and
        /// overwrites any existing file.
        /// </summary>
        public static void Save(string deployRoot, KioskInstallProfile profile)
        {
            if (string.IsNullOrWhiteSpace(deployRoot) || profile == null)
                return;
            Directory.CreateDirectory(deployRoot);
            profile.Schema = CurrentSchema;
            if (string.IsNullOrWhiteSpace(profile.InstalledAt))
                profile.InstalledAt = DateTime.UtcNow.ToString("o");
            File.WriteAllText(PathFor(deployRoot), AgentJson.Serialize(profile));
        }

        /// <summary>
        /// Blank or non-existent roots are skipped, but an existing root without a valid profile
        /// makes Require throw instead of counting as false. The first root that has the component
        /// returns true.
        /// </summary>
        public static bool AnyRootHasComponent(IEnumerable<string> deployRoots, string component)
        {
            foreach (var root in deployRoots ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    continue;
                if (Require(root).HasComponent(component))
                    return true;
            }
            return false;
        }

        public static List<InstallProfileReport> CollectReports(IEnumerable<string> deployRoots)
        {
            var list = new List<InstallProfileReport>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in deployRoots ?? Enumerable.Empty<string>())
            {
                var raw = (r ?? string.Empty).Trim();
                if (raw.Length == 0)
                    continue;
                string full;
                // GetFullPath can throw for a malformed path, so the trimmed input is then used as
                // both the key and the path.
                try
                {
                    full = Directory.Exists(raw) ? Path.GetFullPath(raw) : raw;
                }
                catch
                {
                    full = raw;
                }
                // Deduplicates by resolved path ignoring case, so the first occurrence wins.
                if (!seen.Add(full))
                    continue;

                var folder = Path.GetFileName(full.TrimEnd('\\', '/')) ?? string.Empty;
                var profile = Directory.Exists(full) ? TryLoad(full) : null;
                // A root that does not exist or has no usable profile still gets a row, with
                // Present false and no profile fields.
                if (profile == null)
                {
                    list.Add(new InstallProfileReport
                    {
                        Path = full,
                        Folder = folder,
                        Present = false
                    });
                    continue;
                }

                list.Add(new InstallProfileReport
                {
                    Path = full,
                    Folder = folder,
                    Present = true,
                    Profile = profile.Profile,
                    Role = profile.Role,
                    UiKind = profile.UiKind,
                    Components = profile.Components != null ? profile.Components.ToList() : new List<string>(),
                    InstalledAt = profile.InstalledAt,
                    Source = profile.Source
                });
            }
            return list;
        }

        /// <summary>
        /// Each call builds a fresh preset, so the loaded profile gets its own list instance.
        /// </summary>
        private static List<string> DefaultComponentsForProfile(string profile)
        {
            if (string.Equals(profile, ProfileAndroidHost, StringComparison.OrdinalIgnoreCase))
                return ForAndroidHost().Components;
            if (string.Equals(profile, ProfilePluginAdd, StringComparison.OrdinalIgnoreCase))
                return ForPluginAdd().Components;
            return ForWindowsUi().Components;
        }
    }

    /// <summary>Строка отчёта от плагина (root = папка деплоя плагина).</summary>
    internal sealed class InstallProfileReport
    {
        public string Path { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// False when the root is absent or has no usable profile, and the profile fields are then
        /// left null.
        /// </summary>
        public bool Present { get; set; }

        public string Profile { get; set; }

        public string Role { get; set; }

        public string UiKind { get; set; }

        public List<string> Components { get; set; }

        public string InstalledAt { get; set; }

        public string Source { get; set; }
    }
}
