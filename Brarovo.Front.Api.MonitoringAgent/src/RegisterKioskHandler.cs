using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>RegisterKiosk: только киоск-плагин; после успешной записи — ранний sync в облако.</summary>
    internal sealed class RegisterKioskHandler
    {
        private readonly KioskRegistry _registry;
        private readonly AgentLogStore _logs;
        private readonly Action _onRegistered;

        public RegisterKioskHandler(KioskRegistry registry, AgentLogStore logs, Action onRegistered)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _logs = logs;
            _onRegistered = onRegistered;
        }

        public string Handle(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            if (!AgentSecurity.IsTrustedKioskRegistrar(callerPluginName, callerPluginModuleId))
            {
                PluginContext.Log.Warn("MonitoringAgent: RegisterKiosk отказ caller="
                    + (callerPluginName ?? "?") + "/" + callerPluginModuleId);
                return AgentJson.Serialize(RegisterKioskResponse.Fail("Нет доступа."));
            }

            RegisterKioskRequest request;
            try
            {
                request = AgentJson.Deserialize<RegisterKioskRequest>(requestJson);
            }
            catch (Exception ex)
            {
                return AgentJson.Serialize(RegisterKioskResponse.Fail("Некорректный JSON запроса: " + ex.Message));
            }

            var response = _registry.Upsert(request, callerPluginName, callerPluginModuleId);
            if (response.Success)
            {
                try
                {
                    _logs?.Write("kiosk_registered",
                        (response.IsNew ? "Зарегистрирован: " : "Обновлён: ") + response.KioskId,
                        response.MonitoringId);
                    _onRegistered?.Invoke();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("MonitoringAgent: register log/sync: " + ex.Message);
                }
            }

            return AgentJson.Serialize(response);
        }
    }
}
