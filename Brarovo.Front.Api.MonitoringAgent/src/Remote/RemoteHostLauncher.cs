using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    /// <summary>Запуск процесса удалённого экрана (MonitoringAgent.RemoteHost.exe рядом с агентом).</summary>
    internal class RemoteHostLauncher
    {
        public const string ExeName = "MonitoringAgent.RemoteHost.exe";

        /// <summary>Папка агента, затем её подпапка RemoteHost; иначе путь в папке агента.</summary>
        public static string FindExePath()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var sameDir = Path.Combine(dir, ExeName);
            if (File.Exists(sameDir))
                return sameDir;

            var sub = Path.Combine(dir, "RemoteHost", ExeName);
            return File.Exists(sub) ? sub : sameDir;
        }

        public Process Start(string arguments)
        {
            var exe = FindExePath();
            if (!File.Exists(exe))
                throw new FileNotFoundException("Не найден " + ExeName + " рядом с агентом", exe);

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Path.GetTempPath()
            };
            return Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить " + ExeName);
        }
    }
}
