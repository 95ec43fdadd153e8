using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Сообщение об инциденте на экране кассы через хост Front.</summary>
    internal static class FrontIikoNotifier
    {
        /// <summary>false — хост не показал сообщение или бросил исключение.</summary>
        public static bool Show(string severity, string title, string message)
        {
            try
            {
                return PluginContext.Operations.ShowNotification(IncidentSeverity.Normalize(severity), title, message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: notification: " + ex.Message);
                return false;
            }
        }
    }
}
