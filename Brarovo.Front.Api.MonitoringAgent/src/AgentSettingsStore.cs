using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Ключ-значение агента (agent_settings): uniqueId, apiKey, resume обновления, флаги.</summary>
    internal sealed class AgentSettingsStore
    {
        private readonly string _connectionString;

        public AgentSettingsStore(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException("connectionString");
            AgentDatabase.EnsureCreated(_connectionString);
        }

        /// <summary>Отсутствующий ключ даёт defaultValue.</summary>
        public string Get(string key, string defaultValue)
        {
            using (var connection = AgentDatabase.Open(_connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM agent_settings WHERE key = $key;";
                command.Parameters.AddWithValue("$key", key);
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToString(value);
            }
        }

        public void Set(string key, string value)
        {
            using (var connection = AgentDatabase.Open(_connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"INSERT INTO agent_settings (key, value) VALUES ($key, $value)
                                        ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
                command.Parameters.AddWithValue("$key", key);
                command.Parameters.AddWithValue("$value", value ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>"1"/"true" — true, "0"/"false" — false, иное — defaultValue.</summary>
        public bool GetBool(string key, bool defaultValue)
        {
            var raw = (Get(key, null) ?? string.Empty).Trim();
            if (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (raw == "0" || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        public void SetBool(string key, bool value)
        {
            Set(key, value ? "1" : "0");
        }
    }
}
