namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Пути команд облака и типы команд, которые агент выполняет.</summary>
    internal static class AgentCloudOps
    {
        public const string Update = "update";
        public const string AgentUpdate = "agent_update";
        public const string CollectLogs = "collect_logs";
        public const string SystemInfo = "system_info";
        public const string RemoteSession = "remote_session";

        public static string CompletePath(long commandId)
        {
            return "/api/monitoring-agent/commands/" + commandId + "/complete";
        }

        public static string ProgressPath(long commandId)
        {
            return "/api/monitoring-agent/commands/" + commandId + "/progress";
        }
    }
}
