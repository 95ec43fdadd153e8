/*
 * Reads the agent's settings from the appSettings of the config file next to the executing
 * assembly, taking keys missing there from the host process's own appSettings, and turns them into
 * an options object with defaults and clamped ranges. Load is the only way to build one, since
 * every setter is private. EnsureUniqueId chooses the agent identifier. It uses a terminal-bound
 * id when the host reports a usable terminal GUID, otherwise the value already kept in
 * AgentSettingsStore, and otherwise a machine-bound id that it then stores.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Настройки облака из MonitoringAgent.dll.config (пустой CloudBaseUrl = выключено).
    /// uniqueId берётся по id кассы, иначе по MachineGuid, и не зависит от БД агента.
    /// </summary>
    internal sealed class AgentCloudOptions
    {
        /// <summary>
        /// Used only when the CloudBaseUrl key is absent; a key that is present but blank yields an
        /// empty BaseUrl and so disables the cloud.
        /// </summary>
        public const string DefaultCloudBaseUrl = "https://monitoring.example";

        public bool Enabled { get; private set; }
        public string BaseUrl { get; private set; }
        public string AgentName { get; private set; }
        public int PollIntervalSeconds { get; private set; }
        public int SyncIntervalSeconds { get; private set; }

        /// <summary>Значения из MonitoringAgent.dll.config (ключи RemoteAccess*).</summary>
        public bool RemoteAccessEnabled { get; private set; }
        public string RemoteAccessAllowedHosts { get; private set; }
        public double RemoteAccessStandbyHours { get; private set; }

        public static AgentCloudOptions Load()
        {
            Dictionary<string, string> appSettings = ReadAppSettings();

            string baseUrl;
            // A missing key and a blank key are handled differently here. A missing key means the
            // default; a present key is trimmed and loses every trailing slash, so a value ending
            // in '//' loses both and a blank value stays empty.
            if (!appSettings.TryGetValue("CloudBaseUrl", out baseUrl))
                baseUrl = DefaultCloudBaseUrl;
            else
                baseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');

            int poll;
            string pollStr;
            // When the key is missing, pollStr stays null and int.TryParse fails, so the default
            // applies; a value below the floor, such as 3, is replaced by 15 rather than raised to
            // 5.
            appSettings.TryGetValue("PollIntervalSeconds", out pollStr);
            if (!int.TryParse(pollStr, out poll) || poll < 5)
                poll = 15;

            int sync;
            string syncStr;
            appSettings.TryGetValue("SyncIntervalSeconds", out syncStr);
            if (!int.TryParse(syncStr, out sync) || sync < 15)
                sync = 60;

            string remoteAccessStr;
            bool remoteAccessPresent = appSettings.TryGetValue("RemoteAccessEnabled", out remoteAccessStr);
            remoteAccessStr = (remoteAccessStr ?? string.Empty).Trim();
            // Remote access is on when the key is absent; once the key is present, only "true" in
            // any case or "1" turns it on, so a blank value, "yes" or "0" all turn it off.
            bool remoteAccessEnabled = !remoteAccessPresent ||
                string.Equals(remoteAccessStr, "true", StringComparison.OrdinalIgnoreCase) || remoteAccessStr == "1";

            string hosts;
            appSettings.TryGetValue("RemoteAccessAllowedHosts", out hosts);

            string hoursStr;
            double hours;
            // Commas become dots before invariant parsing, so "1,5" reads as 1.5 hours; negative
            // or unparsable values fall back to 8, and Math.Min below caps the result, so "36"
            // ends up as 24.
            if (!appSettings.TryGetValue("RemoteAccessStandbyHours", out hoursStr) ||
                !double.TryParse((hoursStr ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out hours) ||
                hours < 0)
            {
                hours = 8;
            }

            return new AgentCloudOptions
            {
                Enabled = !string.IsNullOrEmpty(baseUrl),
                BaseUrl = baseUrl,
                AgentName = ResolveAgentName(),
                PollIntervalSeconds = poll,
                SyncIntervalSeconds = sync,
                RemoteAccessEnabled = remoteAccessEnabled,
                RemoteAccessAllowedHosts = (hosts ?? string.Empty).Trim(),
                RemoteAccessStandbyHours = Math.Min(hours, 24)
            };
        }

        /// <summary>
        /// Uses the trimmed machine name; if it is blank or cannot be read, returns "agent-" plus
        /// the first 8 hex digits of a new GUID, which differs on every Load.
        /// </summary>
        private static string ResolveAgentName()
        {
            try
            {
                string machine = (Environment.MachineName ?? string.Empty).Trim();
                if (machine.Length > 0)
                    return machine;
            }
            catch
            {
            }
            return "agent-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Keys compare case-insensitively. The plugin's own file (assembly location plus
        /// ".config") is read first, then the host's appSettings add only keys not yet present, so
        /// the plugin file wins. Each pass swallows its own errors, so the result may be empty but
        /// is never null.
        /// </summary>
        private static Dictionary<string, string> ReadAppSettings()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string configPath = assemblyPath + ".config";
                if (File.Exists(configPath))
                {
                    var map = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
                    Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                    foreach (string key in cfg.AppSettings.Settings.AllKeys)
                    {
                        KeyValueConfigurationElement el = cfg.AppSettings.Settings[key];
                        if (el != null)
                            result[key] = el.Value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                {
                    if (!result.ContainsKey(key))
                        result[key] = ConfigurationManager.AppSettings[key];
                }
            }
            catch
            {
            }

            return result;
        }

        // ---------- стабильный uniqueId ----------

        public static string EnsureUniqueId(AgentSettingsStore settings)
        {
            // The terminal-bound id is recomputed on every call and overwrites a differing stored
            // id, so a machine-bound id saved earlier is replaced once a terminal GUID appears.
            // Without one, a stored id is kept, and a machine-bound id is created and saved only
            // when nothing is stored.
            if (settings == null) throw new ArgumentNullException("settings");
            string tid = TryCreateTerminalBoundUniqueId();
            string stored = (settings.Get("uniqueId", string.Empty) ?? string.Empty).Trim();

            if (!string.IsNullOrEmpty(tid))
            {
                if (!string.Equals(stored, tid, StringComparison.OrdinalIgnoreCase))
                    settings.Set("uniqueId", tid);
                return tid;
            }

            if (!string.IsNullOrWhiteSpace(stored))
                return stored;

            string machine = CreateMachineBoundUniqueId();
            settings.Set("uniqueId", machine);
            return machine;
        }

        internal static string TryCreateTerminalBoundUniqueId()
        {
            try
            {
                return FormatTerminalBoundUniqueId(HostIdentity.Capture()?.TerminalId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>agent-t-{terminalGuid:N} — детерминированный ID по id кассы.</summary>
        internal static string FormatTerminalBoundUniqueId(string terminalId)
        {
            // Blank text, non-GUID text and the all-zero GUID give null; otherwise "N" format
            // yields 32 lowercase hex digits, so the id is always 40 characters long.
            if (string.IsNullOrWhiteSpace(terminalId))
                return null;
            if (!Guid.TryParse(terminalId.Trim(), out Guid g) || g == Guid.Empty)
                return null;
            return "agent-t-" + g.ToString("N");
        }

        /// <summary>agent-t-… → Guid касса; agent-m-… или иной формат — false.</summary>
        internal static bool TryParseTerminalIdFromUniqueId(string uniqueId, out Guid terminalId)
        {
            terminalId = Guid.Empty;
            uniqueId = (uniqueId ?? string.Empty).Trim();
            int prefixLen = "agent-t-".Length;
            // The 8-character prefix plus 32 hex digits must give exactly 40 characters; a
            // machine-bound id of that length still fails the prefix check, and TryParseExact with
            // "N" rejects any non-hex digit.
            if (uniqueId.Length != prefixLen + 32 ||
                !uniqueId.StartsWith("agent-t-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string hex = uniqueId.Substring(prefixLen);
            return Guid.TryParseExact(hex, "N", out terminalId) && terminalId != Guid.Empty;
        }

        /// <summary>
        /// MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography) без дефисов; без него —
        /// SHA-256 от имени машины.
        /// </summary>
        internal static string CreateMachineBoundUniqueId()
        {
            // Hyphens are removed and the text lowercased; a standard 36-character GUID leaves 32
            // hex digits, giving "agent-m-" plus 32. Values shorter than 16 characters after
            // stripping fall through to the hash.
            string machineGuid = TryReadWindowsMachineGuid();
            if (!string.IsNullOrEmpty(machineGuid))
            {
                string hex = machineGuid.Replace("-", string.Empty).Trim().ToLowerInvariant();
                if (hex.Length >= 16)
                    return "agent-m-" + hex;
            }

            // запасной вариант на системах без MachineGuid: agent-m- + 32 hex
            string machineName = string.Empty;
            try { machineName = Environment.MachineName ?? string.Empty; }
            catch { }
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter writes hyphen-separated uppercase pairs, which are stripped and
                // lowercased into 64 hex digits; only the first 32 are kept, so the same machine
                // name always yields the same id.
                string hash = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes("MonitoringAgent|" + machineName)))
                    .Replace("-", string.Empty).ToLowerInvariant();
                return "agent-m-" + hash.Substring(0, 32);
            }
        }

        private static string TryReadWindowsMachineGuid()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography", writable: false))
                {
                    object raw = key?.GetValue("MachineGuid");
                    string guid = raw as string;
                    return string.IsNullOrWhiteSpace(guid) ? null : guid.Trim();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
