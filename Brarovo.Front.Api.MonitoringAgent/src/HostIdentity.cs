using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Касса, на которой запущен агент, по данным хоста Front.</summary>
    internal sealed class HostIdentity
    {
        /// <summary>Guid кассы в формате "D"; null, если хост его не дал.</summary>
        public string TerminalId { get; private set; }
        public string TerminalName { get; private set; }
        public string OrganizationName { get; private set; }
        public string OrganizationCrmId { get; private set; }

        /// <summary>Никогда не null: без хоста (Updater, тесты) поля остаются пустыми.</summary>
        public static HostIdentity Capture()
        {
            var identity = new HostIdentity();
            try
            {
                var terminal = PluginContext.Operations?.GetHostTerminal();
                if (terminal != null)
                {
                    identity.TerminalId = terminal.Id == Guid.Empty ? null : terminal.Id.ToString("D");
                    identity.TerminalName = NullIfEmpty(terminal.Name);
                }

                var organization = PluginContext.Operations?.GetHostOrganization();
                if (organization != null)
                {
                    identity.OrganizationName = NullIfEmpty(organization.Name);
                    identity.OrganizationCrmId = NullIfEmpty(organization.CrmId);
                }
            }
            catch
            {
                // хост недоступен — остаются пустые поля
            }

            return identity;
        }

        /// <summary>
        /// Кластер — все кассы одной организации: уже сохранённый clusterId, иначе CRM id
        /// организации (хоста или любого зарегистрированного киоска), иначе только эта касса.
        /// </summary>
        public static string ResolveClusterId(AgentSettingsStore settings, KioskRegistry registry, HostIdentity host)
        {
            var stored = new ClusterLeadershipStore(settings).Get().ClusterId;
            if (!string.IsNullOrWhiteSpace(stored))
                return stored.Trim();

            var crm = NullIfEmpty(host?.OrganizationCrmId);
            if (crm == null && registry != null)
            {
                foreach (var kiosk in registry.ListAll())
                {
                    crm = NullIfEmpty(kiosk.OrganizationCrmId);
                    if (crm != null)
                        break;
                }
            }

            if (crm != null)
                return "org-" + crm;

            return AgentCloudOptions.EnsureUniqueId(settings);
        }

        private static string NullIfEmpty(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }
    }
}
