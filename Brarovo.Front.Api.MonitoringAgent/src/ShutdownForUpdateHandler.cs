using System;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Агент уступает Front: процесс Front завершается, Updater поднимет его снова.</summary>
    internal static class ShutdownForUpdateHandler
    {
        /// <summary>Пауза, чтобы прогресс ушёл в облако до выхода процесса.</summary>
        public static readonly TimeSpan ExitDelay = TimeSpan.FromSeconds(3);

        public static void ScheduleSelfExit(string reason)
        {
            try { PluginContext.Log.Info("MonitoringAgent: Front завершится через " + (int)ExitDelay.TotalSeconds + " с (" + reason + ")"); } catch { }
            new Thread(() =>
            {
                Thread.Sleep(ExitDelay);
                Environment.Exit(0);
            })
            { IsBackground = true, Name = "MonitoringAgent.ExitForUpdate" }.Start();
        }
    }
}
