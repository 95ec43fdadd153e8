/*
 * Persists incidents in the SQLite "incidents" table. Each call opens its own connection from the
 * stored connection string, and the constructor ensures the schema exists. Insert and List take
 * the same per-instance lock, so writes, pruning and reads through one instance never overlap.
 * Every insert ends with a prune. Rows whose "at" text sorts before the 14-day cutoff are deleted.
 * Then, if more than MaxRows remain, only the MaxRows newest by "at" are kept. List returns rows
 * newest first, filtered by active state, start time and kiosk or monitoring id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Журнал инцидентов киоск-плагинов: 14 дней, до 2000 записей, FIFO.
    /// </summary>
    internal sealed class IncidentStore
    {
        /// <summary>
        /// Insert prunes by age and row count using these limits; List uses DefaultListLimit when
        /// the caller's limit is not positive.
        /// </summary>
        public const int RetentionDays = 14;
        public const int MaxRows = 2000;
        public const int DefaultListLimit = 100;

        private readonly string _connectionString;
        /// <summary>
        /// Instance-level lock. It does not coordinate with other IncidentStore instances that use
        /// the same database.
        /// </summary>
        private readonly object _gate = new object();

        public IncidentStore(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException("connectionString");
            AgentDatabase.EnsureCreated(_connectionString);
        }

        /// <summary>Вставить инцидент. Возвращает row id.</summary>
        public long Insert(ReportAlertRequest req, string sourceUniqueId, string sourceTerminalName)
        {
            if (req == null)
            {
                throw new ArgumentNullException("req");
            }

            // A caller-supplied time is stored trimmed and otherwise as given. Without one, the
            // current UTC time is stored in round-trip ("o") format.
            string at = string.IsNullOrWhiteSpace(req.At)
                ? DateTimeOffset.UtcNow.ToString("o")
                : req.At.Trim();
            bool active = req.Active ?? true;
            // A report that arrives already inactive is stamped as cleared now; an active one
            // keeps an empty cleared_at.
            string clearedAt = active ? string.Empty : DateTimeOffset.UtcNow.ToString("o");

            lock (_gate)
            {
                using (SqliteConnection connection = AgentDatabase.Open(_connectionString))
                {
                    using (SqliteCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = @"INSERT INTO incidents
                              (at, event_type, severity, message, monitoring_id, kiosk_id, kiosk_name,
                               active, cleared_at, details_json, source_unique_id, source_terminal_name)
                              VALUES
                              ($at, $et, $sev, $msg, $mid, $kid, $kname, $active, $cleared, $details, $suid, $sterm);";
                        cmd.Parameters.AddWithValue("$at", at);
                        // Text fields are cut to fixed maximum lengths before insert. Null values
                        // are stored as empty strings via Trunc.
                        cmd.Parameters.AddWithValue("$et", Trunc(req.EventType, 80));
                        cmd.Parameters.AddWithValue("$sev", IncidentSeverity.Normalize(req.Severity));
                        cmd.Parameters.AddWithValue("$msg", Trunc(req.Message, 500));
                        cmd.Parameters.AddWithValue("$mid", Trunc(req.MonitoringId, 120));
                        cmd.Parameters.AddWithValue("$kid", Trunc(req.KioskId, 120));
                        cmd.Parameters.AddWithValue("$kname", Trunc(req.KioskName, 160));
                        cmd.Parameters.AddWithValue("$active", active ? 1 : 0);
                        cmd.Parameters.AddWithValue("$cleared", clearedAt);
                        cmd.Parameters.AddWithValue("$details", Trunc(req.DetailsJson, MaxRows));
                        cmd.Parameters.AddWithValue("$suid", Trunc(sourceUniqueId, 120));
                        cmd.Parameters.AddWithValue("$sterm", Trunc(sourceTerminalName, 160));
                        cmd.ExecuteNonQuery();
                    }

                    // last_insert_rowid is scoped to the connection, so it must run on the same
                    // connection right after the insert.
                    long id;
                    using (SqliteCommand idCmd = connection.CreateCommand())
                    {
                        idCmd.CommandText = "SELECT last_insert_rowid();";
                        id = Convert.ToInt64(idCmd.ExecuteScalar());
                    }

                    // Pruning runs inside the lock on the same connection, after the id is read.
                    PruneUnlocked(connection);
                    return id;
                }
            }
        }

        public IReadOnlyList<IncidentDto> List(
            int limit = DefaultListLimit,
            bool activeOnly = false,
            string since = null,
            string kioskId = null,
            string monitoringId = null)
        {
            // Worked example: a limit of 0 becomes 100, and a limit of 1000 becomes 500.
            if (limit <= 0)
            {
                limit = DefaultListLimit;
            }

            if (limit > 500)
            {
                limit = 500;
            }

            string kid = (kioskId ?? string.Empty).Trim();
            string mid = (monitoringId ?? string.Empty).Trim();

            lock (_gate)
            {
                using (SqliteConnection connection = AgentDatabase.Open(_connectionString))
                {
                    using (SqliteCommand cmd = connection.CreateCommand())
                    {
                        // When both ids are blank there is no id filter. Otherwise a row matches
                        // if its kiosk id or its monitoring id equals the given one, ignoring
                        // case; rows with an empty stored id never match. An empty $since disables
                        // the time filter, and "at" is compared as text.
                        cmd.CommandText = @"SELECT id, at, event_type, severity, message, monitoring_id, kiosk_id, kiosk_name,
                                 active, cleared_at, source_unique_id, source_terminal_name
                          FROM incidents
                          WHERE ($activeOnly = 0 OR active = 1)
                            AND ($since = '' OR at >= $since)
                            AND (
                                 ($kid = '' AND $mid = '')
                              OR ($kid <> '' AND kiosk_id <> '' AND lower(kiosk_id) = lower($kid))
                              OR ($mid <> '' AND monitoring_id <> '' AND lower(monitoring_id) = lower($mid))
                            )
                          ORDER BY at DESC
                          LIMIT $limit;";
                        cmd.Parameters.AddWithValue("$activeOnly", activeOnly ? 1 : 0);
                        cmd.Parameters.AddWithValue("$since", since ?? string.Empty);
                        cmd.Parameters.AddWithValue("$kid", kid);
                        cmd.Parameters.AddWithValue("$mid", mid);
                        cmd.Parameters.AddWithValue("$limit", limit);

                        List<IncidentDto> rows = new List<IncidentDto>();
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(new IncidentDto
                                {
                                    Id = Convert.ToInt64(reader["id"]),
                                    At = Convert.ToString(reader["at"]) ?? string.Empty,
                                    EventType = Convert.ToString(reader["event_type"]) ?? string.Empty,
                                    Severity = Convert.ToString(reader["severity"]) ?? IncidentSeverity.Error,
                                    Message = Convert.ToString(reader["message"]) ?? string.Empty,
                                    MonitoringId = Convert.ToString(reader["monitoring_id"]) ?? string.Empty,
                                    KioskId = Convert.ToString(reader["kiosk_id"]) ?? string.Empty,
                                    KioskName = Convert.ToString(reader["kiosk_name"]) ?? string.Empty,
                                    Active = Convert.ToInt32(reader["active"]) != 0,
                                    ClearedAt = Convert.ToString(reader["cleared_at"]) ?? string.Empty,
                                    SourceUniqueId = Convert.ToString(reader["source_unique_id"]) ?? string.Empty,
                                    SourceTerminalName = Convert.ToString(reader["source_terminal_name"]) ?? string.Empty
                                });
                            }
                        }

                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// Assumes the caller already holds _gate and owns the connection; Insert is the only
        /// caller.
        /// </summary>
        private static void PruneUnlocked(SqliteConnection connection)
        {
            // Worked example: with a current time 20 days after some incidents, the cutoff is 14
            // days back, so those incidents are deleted. The comparison is textual against the
            // round-trip string.
            string cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays).ToString("o");
            using (SqliteCommand ageCmd = connection.CreateCommand())
            {
                ageCmd.CommandText = "DELETE FROM incidents WHERE at < $c;";
                ageCmd.Parameters.AddWithValue("$c", cutoff);
                ageCmd.ExecuteNonQuery();
            }

            using (SqliteCommand countCmd = connection.CreateCommand())
            {
                countCmd.CommandText = "SELECT COUNT(*) FROM incidents;";
                int count = Convert.ToInt32(countCmd.ExecuteScalar());
                // The trim step is skipped unless the table exceeds MaxRows.
                if (count <= MaxRows)
                {
                    return;
                }
            }

            using (SqliteCommand trimCmd = connection.CreateCommand())
            {
                // Keeps the MaxRows rows with the latest "at" and deletes all others, so the
                // oldest entries leave first.
                trimCmd.CommandText = @"DELETE FROM incidents WHERE id NOT IN (
                        SELECT id FROM incidents ORDER BY at DESC LIMIT $keep
                      );";
                trimCmd.Parameters.AddWithValue("$keep", MaxRows);
                trimCmd.ExecuteNonQuery();
            }
        }

        private static string Trunc(string value, int max)
        {
            string s = value ?? string.Empty;
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
