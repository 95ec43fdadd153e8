using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Снимок лидерства кластера в настройках агента (ключ clusterLeadership).</summary>
    internal sealed class ClusterLeadershipStore
    {
        private const string SettingsKey = "clusterLeadership";

        private readonly AgentSettingsStore _settings;
        private readonly object _gate = new object();

        public ClusterLeadershipStore(AgentSettingsStore settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>Никогда не null: без сохранённого снимка — role none, epoch 0.</summary>
        public LeadershipSnapshot Get()
        {
            LeadershipSnapshot snap = null;
            try
            {
                snap = AgentJson.Deserialize<LeadershipSnapshot>(_settings.Get(SettingsKey, string.Empty));
            }
            catch (Exception ex)
            {
                PluginContext.Log?.Warn("MonitoringAgent: leadership snapshot unreadable: " + ex.Message);
            }

            if (snap == null)
            {
                snap = new LeadershipSnapshot
                {
                    ClusterId = string.Empty,
                    Source = string.Empty,
                    Role = MonitoringAgentRoles.None,
                    UpdatedAt = DateTime.UtcNow
                };
            }

            snap.ClusterId = snap.ClusterId ?? string.Empty;
            snap.Role = string.IsNullOrWhiteSpace(snap.Role) ? MonitoringAgentRoles.None : snap.Role;
            return snap;
        }

        /// <summary>
        /// false — снимок отклонён (null или epoch меньше сохранённого) или ничего не изменил.
        /// Пустой clusterId снимка оставляет сохранённый.
        /// </summary>
        public bool Apply(LeadershipSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            lock (_gate)
            {
                var current = Get();
                if (snapshot.Epoch < current.Epoch)
                    return false;

                var next = new LeadershipSnapshot
                {
                    ClusterId = string.IsNullOrWhiteSpace(snapshot.ClusterId) ? current.ClusterId : snapshot.ClusterId.Trim(),
                    LeaderUniqueId = snapshot.LeaderUniqueId,
                    LeaderTerminalId = snapshot.LeaderTerminalId,
                    LeaderTerminalName = snapshot.LeaderTerminalName,
                    Epoch = snapshot.Epoch,
                    Source = snapshot.Source ?? string.Empty,
                    Role = string.IsNullOrWhiteSpace(snapshot.Role) ? MonitoringAgentRoles.None : snapshot.Role.Trim().ToLowerInvariant(),
                    UpdatedAt = current.UpdatedAt,
                    Peers = snapshot.Peers
                };
                if (AgentJson.Serialize(next) == AgentJson.Serialize(current))
                    return false;

                next.UpdatedAt = snapshot.UpdatedAt == default(DateTime) ? DateTime.UtcNow : snapshot.UpdatedAt;
                _settings.Set(SettingsKey, AgentJson.Serialize(next));
                return true;
            }
        }

        public void SetClusterId(string clusterId)
        {
            lock (_gate)
            {
                var current = Get();
                current.ClusterId = (clusterId ?? string.Empty).Trim();
                _settings.Set(SettingsKey, AgentJson.Serialize(current));
            }
        }
    }
}
