using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Кто может вызывать операции агента и подпись announce лидерства между кассами.</summary>
    internal static class AgentSecurity
    {
        /// <summary>Имя киоск-плагина, который регистрирует киоски и шлёт алерты.</summary>
        public static readonly string KioskPluginName = Path.GetFileNameWithoutExtension(UpdatePluginCheck.PluginDllName);

        /// <summary>Источник вызовов из панели агента на этой кассе.</summary>
        public const string FrontUiCaller = "front-ui";

        /// <summary>Общий ключ подписи announce: один во всех сборках агента.</summary>
        private static readonly byte[] AnnounceKey = Encoding.UTF8.GetBytes("KioskMonitoringAgent/announce/21142018");

        /// <summary>Агент мониторинга на другой кассе: по module id агента.</summary>
        public static bool IsMonitoringAgentCaller(string callerPluginName, int callerPluginModuleId)
        {
            return callerPluginModuleId == MonitoringAgentOps.PluginModuleId;
        }

        public static bool IsTrustedKioskRegistrar(string callerPluginName, int callerPluginModuleId)
        {
            return string.Equals((callerPluginName ?? string.Empty).Trim(), KioskPluginName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLocalLeadershipCaller(string callerPluginName, int callerPluginModuleId)
        {
            return callerPluginModuleId == 0
                   && string.Equals(callerPluginName, FrontUiCaller, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Announce со старым epoch не принимается; тот же epoch — повтор.</summary>
        public static bool IsAnnounceEpochAcceptable(long currentEpoch, long announcedEpoch)
        {
            return announcedEpoch >= 0 && announcedEpoch >= currentEpoch;
        }

        public static string SignAnnounce(string clusterId, string leaderUniqueId, long epoch)
        {
            using (var hmac = new HMACSHA256(AnnounceKey))
            {
                var data = Encoding.UTF8.GetBytes((clusterId ?? string.Empty) + "|" + (leaderUniqueId ?? string.Empty) + "|" + epoch);
                return BitConverter.ToString(hmac.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public static bool VerifyAnnounceSignature(string clusterId, string leaderUniqueId, long epoch, string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
                return false;
            return string.Equals(SignAnnounce(clusterId, leaderUniqueId, epoch), signature.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
