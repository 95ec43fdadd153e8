/*
 * Locates the separate Updater executable and starts it on a job file without waiting for it.
 * FindExePath tries the agent's own directory first, then an Updater subfolder. StartDetached
 * checks that both the executable and the job file exist, then launches the Updater through
 * cmd.exe start, so cmd exits as soon as the Updater is launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class UpdateUpdaterLauncher
    {
        public const string ExeName = "MonitoringAgent.Updater.exe";

        public static string FindExePath()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var sameDir = Path.Combine(dir, ExeName);
            if (File.Exists(sameDir))
            {
                return sameDir;
            }

            var sub = Path.Combine(dir, "Updater", ExeName);
            // If neither file exists, the same-directory path is returned, so StartDetached's
            // existence check reports that path as missing.
            return File.Exists(sub) ? sub : sameDir;
        }

        public static void StartDetached(string jobFilePath, Action<string> log)
        {
            var exe = FindExePath();
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("Не найден " + ExeName + " рядом с агентом", exe);
            }

            if (string.IsNullOrWhiteSpace(jobFilePath) || !File.Exists(jobFilePath))
            {
                throw new FileNotFoundException("update-job не найден", jobFilePath);
            }

            // Quotes are stripped from both paths so they cannot break the command's quoting. The
            // empty quoted argument is start's window title, and /B starts the Updater without a
            // new window.
            var args = "/c start \"\" /B \"" + exe.Replace("\"", "") + "\" \"" +
                       jobFilePath.Replace("\"", "") + "\"";

            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Path.GetTempPath()
            };

            // Only the cmd.exe handle is checked and then disposed, so a null check here confirms
            // that cmd started, not that the Updater did.
            using (var p = Process.Start(psi))
            {
                if (p == null)
                {
                    throw new InvalidOperationException("Не удалось стартовать Updater");
                }
            }

            if (log != null)
            {
                log("Updater запущен: " + exe + " job=" + Path.GetFileName(jobFilePath));
            }
        }
    }
}
