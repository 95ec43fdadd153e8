/*
 * Three lowercase string values for an agent's role: none, leader or follower.
 */
namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class MonitoringAgentRoles
    {
        public const string None = "none";

        public const string Leader = "leader";

        public const string Follower = "follower";
    }
}
