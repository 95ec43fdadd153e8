/*
 * Finds a writable directory for the agent's SQLite database and opens connections to it. The
 * directory is chosen once per process and then cached. The candidates, in order, are a configured
 * DataDirectory, a data folder beside the plugin assembly and a folder under the user's local
 * application data. Every entry point first makes sure the SQLitePCL provider is initialised.
 * EnsureCreated also copies a database from an older common-application-data location, once per
 * process, before AgentSchema.Migrate runs. All one-time state sits behind the single lock
 * InitGate.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Хранилище агента: SQLite (monitoring-agent.db).
    /// </summary>
    internal static class AgentDatabase
    {
        public const string FileName = "monitoring-agent.db";
        public const string DataDirectorySettingKey = "DataDirectory";
        public const string DataSubFolder = "data";

        public static string DefaultDataDirectory
        {
            get
            {
                // Double-checked: the unlocked read serves every call after the first, and the
                // recheck inside the lock keeps two threads from both probing directories; once
                // set, the value never changes for the process.
                if (_resolvedDataDirectory != null)
                    return _resolvedDataDirectory;
                lock (InitGate)
                {
                    if (_resolvedDataDirectory != null)
                        return _resolvedDataDirectory;
                    _resolvedDataDirectory = ResolveWritableDataDirectory();
                    return _resolvedDataDirectory;
                }
            }
        }

        public static string DefaultDbPath
        {
            // The first access to this or to DefaultConnectionString triggers directory probing
            // and its log line.
            get { return Path.Combine(DefaultDataDirectory, FileName); }
        }

        public static string DefaultConnectionString
        {
            get { return BuildConnectionString(DefaultDbPath); }
        }

        public static void EnsureSqliteProvider()
        {
            // The flag is set only after Init returns, so if Init throws, the next call tries
            // again.
            if (_sqliteReady)
                return;
            lock (InitGate)
            {
                if (_sqliteReady)
                    return;
                SQLitePCL.Batteries_V2.Init();
                _sqliteReady = true;
            }
        }

        public static string BuildConnectionString(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("Путь к БД не задан.", "dbPath");

            // ":memory:" in any case and with surrounding spaces skips all file handling. Any
            // other path is made absolute, its directory is created, and read-only flags are
            // cleared from the database and its -wal and -shm files. ReadWriteCreate lets the
            // first Open create the file.
            if (!string.Equals(dbPath.Trim(), ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                string full = Path.GetFullPath(dbPath);
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                ClearReadOnlyDbSidecars(dir);
                dbPath = full;
            }

            EnsureSqliteProvider();
            var sb = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            return sb.ConnectionString;
        }

        public static void EnsureCreated(string connectionString)
        {
            EnsureSqliteProvider();
            // When the connection string points at DefaultDbPath, the legacy copy has to come
            // before Open: ReadWriteCreate would create an empty file there, and
            // TryMigrateLegacyOnce skips any existing target.
            TryMigrateLegacyOnce();
            using (SqliteConnection connection = Open(connectionString))
                AgentSchema.Migrate(connection);
        }

        public static SqliteConnection Open(string connectionString)
        {
            // The caller owns the returned open connection and must dispose it; a failing Open
            // throws to the caller.
            EnsureSqliteProvider();
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>Каталог сборки (dll + config), если доступен — для каталога data\ рядом с плагином.</summary>
        public static string PluginDirectory
        {
            get
            {
                // Null when the assembly location is empty or cannot be read.
                try
                {
                    string location = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(location))
                        return System.IO.Path.GetDirectoryName(location);
                }
                catch
                {
                }
                return null;
            }
        }

        private static string ResolveWritableDataDirectory()
        {
            var candidates = new System.Collections.Generic.List<string>();

            // A configured path is made absolute against the current directory.
            string configured = ReadConfiguredDataDirectory();
            if (!string.IsNullOrWhiteSpace(configured))
                candidates.Add(Path.GetFullPath(configured.Trim()));

            string pluginDir = PluginDirectory;
            if (!string.IsNullOrEmpty(pluginDir))
                candidates.Add(Path.Combine(pluginDir, DataSubFolder));

            candidates.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "iiko", "MonitoringAgent"));

            // The first candidate that passes TryEnsureDirectoryWritable wins; blank entries are
            // skipped.
            foreach (string dir in candidates)
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;
                if (TryEnsureDirectoryWritable(dir))
                {
                    TryLog("MonitoringAgent: data directory = " + dir);
                    return dir;
                }
            }

            // When no candidate passes, the local-application-data path, already tried as the last
            // candidate, is returned without a further check.
            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "iiko", "MonitoringAgent");
            TryLog("MonitoringAgent: data directory fallback = " + fallback);
            return fallback;
        }

        private static bool TryEnsureDirectoryWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                ClearReadOnlyDbSidecars(dir);

                string probe = Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);

                string dbPath = Path.Combine(dir, FileName);
                if (File.Exists(dbPath))
                {
                    EnsureSqliteProvider();
                    var sb = new SqliteConnectionStringBuilder
                    {
                        DataSource = dbPath,
                        Mode = SqliteOpenMode.ReadWrite
                    };
                    using (SqliteConnection probeConn = new SqliteConnection(sb.ConnectionString))
                    {
                        probeConn.Open();
                        using (SqliteCommand cmd = probeConn.CreateCommand())
                        {
                            cmd.CommandText = "PRAGMA user_version;";
                            cmd.ExecuteScalar();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                TryLog("MonitoringAgent: каталог БД не writable «" + dir + "»: " + ex.Message);
                return false;
            }
        }

        private static void ClearReadOnlyDbSidecars(string dir)
        {
            // Only the ReadOnly bit is removed and other attributes stay; each file's errors are
            // ignored, so one locked or inaccessible file does not stop the others.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;

            string[] names =
            {
                FileName,
                FileName + "-wal",
                FileName + "-shm"
            };

            foreach (string name in names)
            {
                try
                {
                    string path = Path.Combine(dir, name);
                    if (!File.Exists(path))
                        continue;
                    FileAttributes attrs = File.GetAttributes(path);
                    if ((attrs & FileAttributes.ReadOnly) == 0)
                        continue;
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
                catch
                {
                }
            }
        }

        private static void TryMigrateLegacyOnce()
        {
            // _migrated is set before the attempt, so the copy is tried at most once per process
            // even when it fails.
            if (_migrated)
                return;
            lock (InitGate)
            {
                if (_migrated)
                    return;
                _migrated = true;

                try
                {
                    string targetPath = DefaultDbPath;
                    // An existing target is never overwritten, so the copy happens only into a
                    // location with no database yet.
                    if (File.Exists(targetPath))
                        return;

                    string legacyPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "iiko", "MonitoringAgent", FileName);
                    if (!File.Exists(legacyPath))
                        return;

                    string targetDir = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(targetDir))
                        Directory.CreateDirectory(targetDir);

                    // The main file is copied first; each sidecar is copied only when it exists at
                    // the source and not yet at the target.
                    File.Copy(legacyPath, targetPath, overwrite: false);
                    TryCopySidecar(legacyPath, targetPath, "-wal");
                    TryCopySidecar(legacyPath, targetPath, "-shm");
                    TryLog("MonitoringAgent: БД перенесена из ProgramData → " + targetPath);
                }
                catch
                {
                    // A partial copy is removed, so the next start copies again.
                    foreach (string suffix in new[] { "", "-wal", "-shm" })
                        try { File.Delete(DefaultDbPath + suffix); } catch { }
                }
            }
        }

        private static void TryCopySidecar(string legacyDb, string targetDb, string suffix)
        {
            string legacy = legacyDb + suffix;
            string target = targetDb + suffix;
            if (File.Exists(legacy) && !File.Exists(target))
                File.Copy(legacy, target, overwrite: false);
        }

        private static string ReadConfiguredDataDirectory()
        {
            // Reads only the plugin's own config file, not the host process's appSettings; null
            // when the file or key is missing or anything fails.
            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string configPath = assemblyPath + ".config";
                if (!File.Exists(configPath))
                    return null;

                var map = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                return cfg.AppSettings.Settings[DataDirectorySettingKey]?.Value;
            }
            catch
            {
                return null;
            }
        }

        private static void TryLog(string message)
        {
            // Logging failures are swallowed so they can never abort directory selection or
            // migration.
            try
            {
                PluginContext.Log.Info(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guards data-directory resolution, provider initialisation and migration. These calls
        /// nest on one thread, since migration reads DefaultDbPath while holding the lock, and
        /// Monitor's reentrancy allows that.
        /// </summary>
        private static readonly object InitGate = new object();
        private static bool _sqliteReady;
        private static bool _migrated;
        private static string _resolvedDataDirectory;
    }
}
