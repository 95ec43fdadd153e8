using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Журнал событий агента (agent_log).</summary>
    internal sealed class AgentLogStore
    {
        private readonly string _connectionString;

        public AgentLogStore(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException("connectionString");
            AgentDatabase.EnsureCreated(_connectionString);
        }

        public void Write(string source, string message, string monitoringId = null, string level = "info", string detailsJson = null)
        {
            using (var connection = AgentDatabase.Open(_connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"INSERT INTO agent_log (at, source, level, message, monitoring_id, details_json)
                                        VALUES ($at, $source, $level, $message, $mid, $details);";
                command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("$source", source ?? string.Empty);
                command.Parameters.AddWithValue("$level", level ?? "info");
                command.Parameters.AddWithValue("$message", message ?? string.Empty);
                command.Parameters.AddWithValue("$mid", (object)monitoringId ?? DBNull.Value);
                command.Parameters.AddWithValue("$details", (object)detailsJson ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }
    }
}
