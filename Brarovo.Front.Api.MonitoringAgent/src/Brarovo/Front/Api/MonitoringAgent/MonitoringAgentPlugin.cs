using System;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Brarovo.Front.Api.MonitoringAgent.Ui;

namespace Brarovo.Front.Api.MonitoringAgent
{
    /// <summary>
    /// Точка входа плагина: хост Front создаёт этот класс. Запускает агент и добавляет в меню
    /// плагинов кнопку панели киосков; Dispose останавливает всё.
    /// </summary>
    public sealed class MonitoringAgentPlugin : IFrontPlugin
    {
        private readonly MonitoringAgentHost _host;
        private readonly IDisposable _panelButton;

        public MonitoringAgentPlugin()
        {
            _host = MonitoringAgentHost.Start();
            _panelButton = PluginContext.Operations.AddPluginMenuButton(
                "Киоски самообслуживания",
                () => UiDispatcher.Invoke(() => new KiosksPanelWindow(_host).Show()));
        }

        public void Dispose()
        {
            _panelButton?.Dispose();
            _host.Dispose();
            try
            {
                UiDispatcher.ShutdownIfOwned();
            }
            catch (Exception ex)
            {
                // Хост без WPF (Mono): диспетчера панели нет и останавливать нечего.
                PluginContext.Log.Warn("MonitoringAgent: UI shutdown: " + ex.Message);
            }
        }
    }
}
