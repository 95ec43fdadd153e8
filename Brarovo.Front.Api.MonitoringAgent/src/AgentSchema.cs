using Microsoft.Data.Sqlite;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Схема monitoring-agent.db; повторный вызов ничего не меняет.</summary>
    internal static class AgentSchema
    {
        public static void Migrate(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS registered_kiosks (
    monitoring_id TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    kiosk_id TEXT NOT NULL DEFAULT '',
    name TEXT NOT NULL DEFAULT '',
    organization_id TEXT NOT NULL DEFAULT '',
    organization_name TEXT NOT NULL DEFAULT '',
    organization_crm_id TEXT NOT NULL DEFAULT '',
    plugin_version TEXT NOT NULL DEFAULT '',
    plugin_path TEXT NOT NULL DEFAULT '',
    ui_platform TEXT NOT NULL DEFAULT '',
    endpoints_json TEXT NOT NULL DEFAULT '',
    registered_at TEXT NOT NULL DEFAULT '',
    updated_at TEXT NOT NULL DEFAULT '',
    caller_plugin_name TEXT NOT NULL DEFAULT '',
    caller_plugin_module_id INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS incidents (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    at TEXT NOT NULL,
    event_type TEXT NOT NULL DEFAULT '',
    severity TEXT NOT NULL DEFAULT 'error',
    message TEXT NOT NULL DEFAULT '',
    monitoring_id TEXT NOT NULL DEFAULT '',
    kiosk_id TEXT NOT NULL DEFAULT '',
    kiosk_name TEXT NOT NULL DEFAULT '',
    active INTEGER NOT NULL DEFAULT 1,
    cleared_at TEXT NOT NULL DEFAULT '',
    details_json TEXT NOT NULL DEFAULT '',
    source_unique_id TEXT NOT NULL DEFAULT '',
    source_terminal_name TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_incidents_at ON incidents (at);
CREATE TABLE IF NOT EXISTS agent_settings (
    key TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS agent_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    at TEXT NOT NULL,
    source TEXT NOT NULL DEFAULT '',
    level TEXT NOT NULL DEFAULT 'info',
    message TEXT NOT NULL DEFAULT '',
    monitoring_id TEXT,
    details_json TEXT
);";
                command.ExecuteNonQuery();
            }
        }
    }
}
