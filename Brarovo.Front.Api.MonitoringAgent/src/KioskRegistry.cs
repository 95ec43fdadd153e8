/*
 * Keeps a SQLite table of registered kiosks keyed by monitoring ID, with registration, lookup,
 * listing and removal over it. Every database access takes one per-instance lock and opens its own
 * connection. Upsert cleans the request, then in one transaction does one of three things: updates
 * the row with that ID, renames a row that has the same plugin directory, or inserts a new row. It
 * then deletes other rows sharing that directory. Reads map rows to snapshots and fall back to
 * defaults for missing text, bad endpoint JSON or bad timestamps. A revision counter rises after
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal sealed class KioskRegistry
    {
        private readonly string _connectionString;
        /// <summary>
        /// Held around every database access by this instance, so its operations run one after
        /// another, each on a connection opened inside the lock; other instances are not ordered by
        /// it.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Backs Revision. It is written only through Interlocked.Increment and read with a
        /// volatile read, so it needs no lock; it is bumped after the lock is released.
        /// </summary>
        private int _revision;

        public KioskRegistry()
            : this(AgentDatabase.DefaultConnectionString)
        {
        }

        /// <summary>
        /// Rejects a null, empty or whitespace connection string, then calls
        /// AgentDatabase.EnsureCreated before any method here queries registered_kiosks.
        /// </summary>
        public KioskRegistry(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("Connection string не задан.", "connectionString");
            }

            _connectionString = connectionString;
            AgentDatabase.EnsureCreated(_connectionString);
        }

        /// <summary>
        /// Starts at zero per instance and is not stored, so values compare only within one
        /// instance's lifetime. It rises after each committed upsert and each removal that deleted
        /// a row.
        /// </summary>
        public int Revision
        {
            get { return Thread.VolatileRead(ref _revision); }
        }

        /// <summary>
        /// Runs a fresh COUNT(*) on each get; the 64-bit SQLite result is narrowed by
        /// Convert.ToInt32.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_gate)
                {
                    using (var connection = AgentDatabase.Open(_connectionString))
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM registered_kiosks;";
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call, ordered by name and then monitoring_id so equal names
        /// keep a stable order; an empty table gives an empty list.
        /// </summary>
        public IReadOnlyList<RegisteredKioskSnapshot> ListAll()
        {
            lock (_gate)
            {
                using (var connection = AgentDatabase.Open(_connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT monitoring_id, kiosk_id, name, organization_id, organization_name,
                                 organization_crm_id, plugin_version, plugin_path, ui_platform, endpoints_json,
                                 caller_plugin_module_id, updated_at
                          FROM registered_kiosks
                          ORDER BY name, monitoring_id;";

                    var items = new List<RegisteredKioskSnapshot>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Convert.ToString turns a NULL column (DBNull) into an empty string
                            // and ?? covers a null result, so the text properties are never null.
                            items.Add(new RegisteredKioskSnapshot
                            {
                                MonitoringId = Convert.ToString(reader["monitoring_id"]) ?? string.Empty,
                                KioskId = Convert.ToString(reader["kiosk_id"]) ?? string.Empty,
                                Name = Convert.ToString(reader["name"]) ?? string.Empty,
                                OrganizationId = Convert.ToString(reader["organization_id"]) ?? string.Empty,
                                OrganizationName = Convert.ToString(reader["organization_name"]) ?? string.Empty,
                                OrganizationCrmId = Convert.ToString(reader["organization_crm_id"]) ?? string.Empty,
                                PluginVersion = Convert.ToString(reader["plugin_version"]) ?? string.Empty,
                                PluginPath = Convert.ToString(reader["plugin_path"]) ?? string.Empty,
                                UiPlatform = Convert.ToString(reader["ui_platform"]) ?? string.Empty,
                                Endpoints = ParseEndpoints(Convert.ToString(reader["endpoints_json"])),
                                CallerPluginModuleId = Convert.ToInt32(reader["caller_plugin_module_id"]),
                                UpdatedAt = ParseUpdatedAt(Convert.ToString(reader["updated_at"]))
                            });
                        }
                    }

                    return items;
                }
            }
        }

        /// <summary>
        /// Normalizes the ID as Upsert stores it and deletes case-insensitively. Returns false
        /// without querying for an empty ID, and false when no row matched; only a real deletion
        /// bumps Revision.
        /// </summary>
        public bool TryRemove(string monitoringId)
        {
            monitoringId = NormalizeMonitoringId(monitoringId);
            if (string.IsNullOrEmpty(monitoringId))
            {
                return false;
            }

            int deleted;
            lock (_gate)
            {
                using (var connection = AgentDatabase.Open(_connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM registered_kiosks WHERE monitoring_id = $id COLLATE NOCASE;";
                    command.Parameters.AddWithValue("$id", monitoringId);
                    deleted = command.ExecuteNonQuery();
                }
            }

            if (deleted > 0)
            {
                Interlocked.Increment(ref _revision);
            }

            return deleted > 0;
        }

        /// <summary>
        /// Scans the full ListAll result, taking the lock once. Returns null for an empty ID or no
        /// match; with name ordering, the first case-insensitive match wins.
        /// </summary>
        public RegisteredKioskSnapshot TryGet(string monitoringId)
        {
            monitoringId = NormalizeMonitoringId(monitoringId);
            if (string.IsNullOrEmpty(monitoringId))
            {
                return null;
            }

            var items = ListAll();
            foreach (var item in items)
            {
                if (string.Equals(item.MonitoringId, monitoringId, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Only trims the ID, without NormalizeMonitoringId; the NOCASE comparison already ignores
        /// letter case. Returns an empty string for an empty ID, no row, or a NULL plugin_path.
        /// </summary>
        public string GetPluginPath(string monitoringId)
        {
            monitoringId = (monitoringId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(monitoringId))
            {
                return string.Empty;
            }

            lock (_gate)
            {
                using (var connection = AgentDatabase.Open(_connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT plugin_path FROM registered_kiosks WHERE monitoring_id = $id COLLATE NOCASE LIMIT 1;";
                    command.Parameters.AddWithValue("$id", monitoringId);
                    var value = command.ExecuteScalar();
                    return value == null || value == DBNull.Value
                        ? string.Empty
                        : (Convert.ToString(value) ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Fails without touching the database when the request is null or the normalized
        /// monitoringId or trimmed kioskId is empty. Otherwise returns Ok with the stored ID,
        /// whether a row was inserted, and the row count seen inside the transaction.
        /// </summary>
        public RegisterKioskResponse Upsert(
            RegisterKioskRequest request,
            string callerPluginName,
            int callerPluginModuleId)
        {
            if (request == null)
            {
                return RegisterKioskResponse.Fail("Пустой запрос регистрации.");
            }

            // This normalized form is what is stored and returned, so a lowercase 32-hex-digit ID
            // is saved in uppercase.
            var monitoringId = NormalizeMonitoringId(request.MonitoringId);
            var kioskId = (request.KioskId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(monitoringId))
            {
                return RegisterKioskResponse.Fail("Не задан monitoringId.");
            }

            if (string.IsNullOrEmpty(kioskId))
            {
                return RegisterKioskResponse.Fail("Не задан kioskId.");
            }

            var now = DateTimeOffset.UtcNow;
            var name = (request.Name ?? string.Empty).Trim();
            var organizationId = (request.OrganizationId ?? string.Empty).Trim();
            var organizationName = (request.OrganizationName ?? string.Empty).Trim();
            var organizationCrmId = (request.OrganizationCrmId ?? string.Empty).Trim();
            var pluginVersion = (request.PluginVersion ?? string.Empty).Trim();
            // These values are computed before the lock, so the file-system checks in
            // NormalizePluginPath do not hold _gate.
            var pluginPath = NormalizePluginPath(request.PluginPath);
            var uiPlatform = NormalizeUiPlatform(request.UiPlatform);
            // An empty endpointsJson, like an empty pluginPath or uiPlatform, means keep the
            // stored value in the UPDATE below.
            var endpointsJson = SerializeEndpoints(request);
            var callerName = callerPluginName ?? string.Empty;

            bool isNew;
            int total;

            lock (_gate)
            {
                using (var connection = AgentDatabase.Open(_connectionString))
                using (var tx = connection.BeginTransaction())
                {
                    // Existence and migration are checked inside the transaction, so the
                    // INSERT/UPDATE choice and the write see the same rows.
                    isNew = !Exists(connection, tx, monitoringId);

                    if (isNew)
                    {
                        // For an unknown ID, the most recently updated row with the same plugin
                        // directory is renamed to this ID and then updated instead of inserting.
                        // Example: row "A" has path X and a request arrives as "B" with path X;
                        // row A becomes B and isNew ends false. With an empty pluginPath nothing
                        // is looked up and the row is inserted.
                        var migrateFromId = FindCanonicalMonitoringId(
                            connection,
                            tx,
                            pluginPath,
                            kioskId,
                            null);
                        if (!string.IsNullOrEmpty(migrateFromId))
                        {
                            if (!string.Equals(migrateFromId, monitoringId, StringComparison.OrdinalIgnoreCase))
                            {
                                MigrateMonitoringId(connection, tx, migrateFromId, monitoringId);
                            }

                            isNew = false;
                        }
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The INSERT binds now as both registered_at and updated_at. The UPDATE
                        // passes null for registeredAt, so registered_at keeps its first value.
                        if (isNew)
                        {
                            command.CommandText = @"INSERT INTO registered_kiosks (
                                    monitoring_id, kiosk_id, name,
                                    organization_id, organization_name, organization_crm_id,
                                    plugin_version, plugin_path, ui_platform, endpoints_json,
                                    registered_at, updated_at,
                                    caller_plugin_name, caller_plugin_module_id)
                                  VALUES (
                                    $monitoringId, $kioskId, $name,
                                    $organizationId, $organizationName, $organizationCrmId,
                                    $pluginVersion, $pluginPath, $uiPlatform, $endpointsJson,
                                    $registeredAt, $updatedAt,
                                    $callerPluginName, $callerPluginModuleId);";
                            BindUpsert(
                                command,
                                monitoringId,
                                kioskId,
                                name,
                                organizationId,
                                organizationName,
                                organizationCrmId,
                                pluginVersion,
                                pluginPath,
                                uiPlatform,
                                endpointsJson,
                                now,
                                now,
                                callerName,
                                callerPluginModuleId);
                        }
                        else
                        {
                            // Other text columns take the request's value even when empty.
                            // plugin_path, ui_platform and endpoints_json keep the stored value
                            // when the new one is an empty string.
                            command.CommandText = @"UPDATE registered_kiosks SET
                                    kiosk_id = $kioskId,
                                    name = $name,
                                    organization_id = $organizationId,
                                    organization_name = $organizationName,
                                    organization_crm_id = $organizationCrmId,
                                    plugin_version = $pluginVersion,
                                    plugin_path = CASE
                                        WHEN length($pluginPath) > 0 THEN $pluginPath
                                        ELSE plugin_path
                                      END,
                                    ui_platform = CASE
                                        WHEN length($uiPlatform) > 0 THEN $uiPlatform
                                        ELSE ui_platform
                                      END,
                                    endpoints_json = CASE
                                        WHEN length($endpointsJson) > 0 THEN $endpointsJson
                                        ELSE endpoints_json
                                      END,
                                    updated_at = $updatedAt,
                                    caller_plugin_name = $callerPluginName,
                                    caller_plugin_module_id = $callerPluginModuleId
                                  WHERE monitoring_id = $monitoringId COLLATE NOCASE;";
                            BindUpsert(
                                command,
                                monitoringId,
                                kioskId,
                                name,
                                organizationId,
                                organizationName,
                                organizationCrmId,
                                pluginVersion,
                                pluginPath,
                                uiPlatform,
                                endpointsJson,
                                null,
                                now,
                                callerName,
                                callerPluginModuleId);
                        }

                        command.ExecuteNonQuery();
                    }

                    // Runs after the write. It keeps the row for monitoringId and removes every
                    // other row with the same non-empty plugin directory, leaving one row for that
                    // directory.
                    DeleteSiblingDuplicatesByPath(connection, tx, monitoringId, pluginPath);

                    // Counted inside the transaction, so total includes a row just inserted and
                    // excludes duplicates just deleted.
                    using (var countCommand = connection.CreateCommand())
                    {
                        countCommand.Transaction = tx;
                        countCommand.CommandText = "SELECT COUNT(*) FROM registered_kiosks;";
                        total = Convert.ToInt32(countCommand.ExecuteScalar());
                    }

                    // If any earlier step throws, the using block disposes the uncommitted
                    // transaction, which rolls it back, and Revision is not bumped.
                    tx.Commit();
                }
            }

            Interlocked.Increment(ref _revision);
            return RegisterKioskResponse.Ok(monitoringId, kioskId, isNew, total);
        }

        /// <summary>
        /// Uses the caller's connection and transaction, so it sees uncommitted changes from the
        /// same Upsert; ExecuteScalar yields null when no row matches.
        /// </summary>
        private static bool Exists(SqliteConnection connection, SqliteTransaction tx, string monitoringId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "SELECT 1 FROM registered_kiosks WHERE monitoring_id = $id COLLATE NOCASE LIMIT 1;";
                command.Parameters.AddWithValue("$id", monitoringId);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Gives the fromId row the ID toId. Does nothing for empty IDs or IDs equal ignoring case.
        /// If toId already has a row, the fromId row is deleted instead of renamed, so no second
        /// row appears under toId.
        /// </summary>
        private static void MigrateMonitoringId(
            SqliteConnection connection,
            SqliteTransaction tx,
            string fromId,
            string toId)
        {
            fromId = (fromId ?? string.Empty).Trim();
            toId = (toId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(fromId) || string.IsNullOrEmpty(toId)
                || string.Equals(fromId, toId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Exists(connection, tx, toId))
            {
                using (var delete = connection.CreateCommand())
                {
                    delete.Transaction = tx;
                    delete.CommandText =
                        "DELETE FROM registered_kiosks WHERE monitoring_id = $from COLLATE NOCASE;";
                    delete.Parameters.AddWithValue("$from", fromId);
                    delete.ExecuteNonQuery();
                }

                return;
            }

            using (var update = connection.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText =
                    @"UPDATE registered_kiosks
                      SET monitoring_id = $to
                      WHERE monitoring_id = $from COLLATE NOCASE;";
                update.Parameters.AddWithValue("$to", toId);
                update.Parameters.AddWithValue("$from", fromId);
                update.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the monitoring_id of the most recently updated row whose non-empty plugin_path
        /// equals pluginPath ignoring case. Returns null for an empty pluginPath, no match, or a
        /// blank stored ID.
        /// </summary>
        private static string FindCanonicalMonitoringId(
            SqliteConnection connection,
            SqliteTransaction tx,
            string pluginPath,
            string kioskId,
            string excludeMonitoringId)
        {
            if (string.IsNullOrEmpty(pluginPath))
            {
                return null;
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Every updated_at written by BindUpsert is round-trip text taken from UtcNow with
                // the same offset, so descending text order puts the latest write first.
                command.CommandText =
                    @"SELECT monitoring_id FROM registered_kiosks
                      WHERE length(plugin_path) > 0
                        AND plugin_path = $path COLLATE NOCASE
                        AND ($exclude = '' OR monitoring_id <> $exclude COLLATE NOCASE)
                      ORDER BY updated_at DESC
                      LIMIT 1;";
                command.Parameters.AddWithValue("$path", pluginPath);
                // A null exclude becomes '', which the first OR branch reads as exclude nothing.
                command.Parameters.AddWithValue("$exclude", excludeMonitoringId ?? string.Empty);

                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    return null;
                }

                var id = Convert.ToString(value);
                return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
            }
        }

        /// <summary>
        /// Deletes every row other than keepMonitoringId (ignoring case) whose non-empty
        /// plugin_path equals pluginPath. Does nothing if either argument is empty, so rows without
        /// a path are never removed here.
        /// </summary>
        private static void DeleteSiblingDuplicatesByPath(
            SqliteConnection connection,
            SqliteTransaction tx,
            string keepMonitoringId,
            string pluginPath)
        {
            keepMonitoringId = (keepMonitoringId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(keepMonitoringId) || string.IsNullOrEmpty(pluginPath))
            {
                return;
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"DELETE FROM registered_kiosks
                      WHERE monitoring_id <> $keep COLLATE NOCASE
                        AND length(plugin_path) > 0
                        AND plugin_path = $path COLLATE NOCASE;";
                command.Parameters.AddWithValue("$keep", keepMonitoringId);
                command.Parameters.AddWithValue("$path", pluginPath);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Trims and uppercases only an ID of exactly 32 hexadecimal digits; anything else comes
        /// back trimmed and unchanged, and null gives an empty string. Example: "
        /// 0a1b2c3d4e5f60718293a4b5c6d7e8f9 " becomes "0A1B2C3D4E5F60718293A4B5C6D7E8F9"; "kiosk-7"
        /// stays "kiosk-7".
        /// </summary>
        internal static string NormalizeMonitoringId(string monitoringId)
        {
            var raw = (monitoringId ?? string.Empty).Trim();
            if (raw.Length != 32)
            {
                return raw;
            }

            for (var i = 0; i < raw.Length; i++)
            {
                var ch = raw[i];
                var isHex = (ch >= '0' && ch <= '9')
                            || (ch >= 'a' && ch <= 'f')
                            || (ch >= 'A' && ch <= 'F');
                if (!isHex)
                {
                    return raw;
                }
            }

            return raw.ToUpperInvariant();
        }

        /// <summary>
        /// Strips whitespace and double quotes. A path ending in .dll, or naming an existing file
        /// that is not a directory, becomes its parent directory. The result is made absolute
        /// without trailing separators. Example on Windows: "C:\Kiosk\Plugin\Main.dll" in quotes
        /// becomes C:\Kiosk\Plugin.
        /// </summary>
        private static string NormalizePluginPath(string path)
        {
            path = (path ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    || (File.Exists(path) && !Directory.Exists(path)))
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        path = dir;
                    }
                }

                // Path.GetFullPath resolves a relative path against the process's current
                // directory.
                return Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }
            catch
            {
                // Any exception from the path or file calls, such as invalid path characters,
                // leaves the quote-stripped text unresolved, minus trailing separators.
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Accepts only "android" or "windows", ignoring case and spaces, and returns it
        /// lowercased. Anything else, such as "iOS", becomes empty, which the UPDATE reads as keep
        /// the stored platform.
        /// </summary>
        private static string NormalizeUiPlatform(string uiPlatform)
        {
            var value = (uiPlatform ?? string.Empty).Trim().ToLowerInvariant();
            return value == "android" || value == "windows" ? value : string.Empty;
        }

        /// <summary>
        /// Binds the parameters of both the INSERT and the UPDATE text. Null path, platform and
        /// endpoint values are bound as empty strings, which the UPDATE's length() checks treat as
        /// keep. Timestamps are round-trip "o" text, as ParseUpdatedAt expects.
        /// </summary>
        private static void BindUpsert(
            SqliteCommand cmd,
            string monitoringId,
            string kioskId,
            string name,
            string organizationId,
            string organizationName,
            string organizationCrmId,
            string pluginVersion,
            string pluginPath,
            string uiPlatform,
            string endpointsJson,
            DateTimeOffset? registeredAt,
            DateTimeOffset updatedAt,
            string callerPluginName,
            int callerPluginModuleId)
        {
            cmd.Parameters.AddWithValue("$monitoringId", monitoringId);
            cmd.Parameters.AddWithValue("$kioskId", kioskId);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$organizationId", organizationId);
            cmd.Parameters.AddWithValue("$organizationName", organizationName);
            cmd.Parameters.AddWithValue("$organizationCrmId", organizationCrmId);
            cmd.Parameters.AddWithValue("$pluginVersion", pluginVersion);
            cmd.Parameters.AddWithValue("$pluginPath", pluginPath ?? string.Empty);
            cmd.Parameters.AddWithValue("$uiPlatform", uiPlatform ?? string.Empty);
            cmd.Parameters.AddWithValue("$endpointsJson", endpointsJson ?? string.Empty);
            // Added only when given, because the UPDATE text has no $registeredAt.
            if (registeredAt.HasValue)
            {
                cmd.Parameters.AddWithValue("$registeredAt", registeredAt.Value.ToString("o"));
            }

            cmd.Parameters.AddWithValue("$updatedAt", updatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("$callerPluginName", callerPluginName);
            cmd.Parameters.AddWithValue("$callerPluginModuleId", callerPluginModuleId);
        }

        /// <summary>
        /// Returns an empty string when no endpoint field is present, so an UPDATE keeps the stored
        /// endpoints. Otherwise it serializes all five fields, with blank strings turned into null;
        /// a TcpPort with any value, even 0, counts as present.
        /// </summary>
        private static string SerializeEndpoints(RegisterKioskRequest request)
        {
            if (request == null)
            {
                return string.Empty;
            }

            var hasAny = !string.IsNullOrWhiteSpace(request.SspBaseUrl)
                || !string.IsNullOrWhiteSpace(request.IikoIntegrationBaseUrl)
                || !string.IsNullOrWhiteSpace(request.ScannerBaseUrl)
                || !string.IsNullOrWhiteSpace(request.TcpHost)
                || request.TcpPort.HasValue;

            if (!hasAny)
            {
                return string.Empty;
            }

            return AgentJson.Serialize(new KioskEndpoints
            {
                SspBaseUrl = TrimOrNull(request.SspBaseUrl),
                IikoIntegrationBaseUrl = TrimOrNull(request.IikoIntegrationBaseUrl),
                ScannerBaseUrl = TrimOrNull(request.ScannerBaseUrl),
                TcpHost = TrimOrNull(request.TcpHost),
                TcpPort = request.TcpPort
            });
        }

        /// <summary>
        /// Never returns null: blank, unparsable or JSON-null input yields an empty KioskEndpoints,
        /// so one bad row does not stop ListAll.
        /// </summary>
        private static KioskEndpoints ParseEndpoints(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new KioskEndpoints();
            }

            try
            {
                return AgentJson.Deserialize<KioskEndpoints>(json) ?? new KioskEndpoints();
            }
            catch
            {
                return new KioskEndpoints();
            }
        }

        /// <summary>
        /// Blank or unparsable text gives DateTimeOffset.MinValue. A parsed value is converted to
        /// UTC, so "+03:00" comes back with zero offset at the same instant.
        /// </summary>
        private static DateTimeOffset ParseUpdatedAt(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DateTimeOffset.MinValue;
            }

            DateTimeOffset parsed;
            if (DateTimeOffset.TryParse(raw, null, DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed.ToUniversalTime();
            }

            return DateTimeOffset.MinValue;
        }

        private static string TrimOrNull(string value)
        {
            value = (value ?? string.Empty).Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
