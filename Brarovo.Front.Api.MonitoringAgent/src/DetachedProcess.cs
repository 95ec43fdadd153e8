using System;
using System.Diagnostics;
using System.IO;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class DetachedProcess
    {
        /// <summary>
        /// Запуск exe с ключом и файлом задания через cmd start /B, как Updater в
        /// UpdateUpdaterLauncher.StartDetached: процесс переживает завершение Front.
        /// </summary>
        public static void Start(string exePath, string jobFilePath, string switchName)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                throw new FileNotFoundException("Не найден exe для запуска", exePath);

            var args = "/c start \"\" /B \"" + exePath.Replace("\"", "") + "\" " + switchName + " \"" +
                       (jobFilePath ?? string.Empty).Replace("\"", "") + "\"";
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? Path.GetTempPath()
            };

            using (var p = Process.Start(psi))
            {
                if (p == null)
                    throw new InvalidOperationException("Не удалось запустить " + Path.GetFileName(exePath));
            }
        }
    }
}
