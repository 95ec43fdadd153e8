/*
 * Serializes the snapshot from SystemInfoCollector.Collect into a JSON string.
 */
namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class SystemInfoCommand
    {
        public static string BuildResult()
        {
            return AgentJson.Serialize(SystemInfoCollector.Collect());
        }
    }
}
