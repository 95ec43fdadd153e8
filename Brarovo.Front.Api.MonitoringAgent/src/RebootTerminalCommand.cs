using System;
using System.Diagnostics;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Перезагрузка ПК кассы через shutdown /r с задержкой.</summary>
    internal static class RebootTerminalCommand
    {
        public sealed class Result
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int DelaySeconds { get; set; }
        }

        public static Result Schedule(int delaySeconds, string reason)
        {
            delaySeconds = Math.Max(0, delaySeconds);
            var comment = (reason ?? "MonitoringAgent").Replace("\"", "'");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t " + delaySeconds + " /c \"" + comment + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                        return new Result { Success = false, Message = "shutdown не запустился", DelaySeconds = delaySeconds };
                    p.WaitForExit(15000);
                    if (!p.HasExited || p.ExitCode != 0)
                        return new Result
                        {
                            Success = false,
                            Message = "shutdown завершился с ошибкой" + (p.HasExited ? " (код " + p.ExitCode + ")" : ""),
                            DelaySeconds = delaySeconds
                        };
                }

                PluginContext.Log?.Info("MonitoringAgent: reboot scheduled in " + delaySeconds + " s: " + comment);
                return new Result
                {
                    Success = true,
                    Message = "Перезагрузка через " + delaySeconds + " с",
                    DelaySeconds = delaySeconds
                };
            }
            catch (Exception ex)
            {
                return new Result { Success = false, Message = "Перезагрузка не запущена: " + ex.Message, DelaySeconds = delaySeconds };
            }
        }
    }
}
