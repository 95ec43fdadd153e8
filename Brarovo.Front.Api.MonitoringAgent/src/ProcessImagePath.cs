using System.Diagnostics;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class ProcessImagePath
    {
        /// <summary>Путь exe процесса; null, если он недоступен (нет прав, процесс завершился).</summary>
        public static string TryGet(Process process)
        {
            try
            {
                return process?.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }
    }
}
