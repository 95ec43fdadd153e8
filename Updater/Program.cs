/*
 * Picks a runner only from the shape of the arguments, and the runner's int result becomes the
 * process exit code.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate;

namespace Brarovo.Front.Api.MonitoringAgent.Updater
{
    /// <summary>
    /// MonitoringAgent.Updater.exe: &lt;job.json&gt; — обновление киосков (UpdateUpdaterRunner);
    /// --agent &lt;job.json&gt; — обновление агента; --agent-recover &lt;job.json&gt; — восстановление
    /// прерванного обновления агента.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument is always taken as a job path, even when it looks like a
            // switch.
            if (args.Length == 1)
                return UpdateUpdaterRunner.Run(args[0]);
            if (args.Length == 2 && args[0] == AgentSelfUpdater.UpdaterSwitch)
                return AgentSelfUpdateRunner.Run(args[1]);
            if (args.Length == 2 && args[0] == "--agent-recover")
                return AgentSelfUpdateRunner.Recover(args[1]);

            // Any other argument shape gets this usage text on stderr and exit code 2.
            Console.Error.WriteLine("usage: MonitoringAgent.Updater <job.json> | --agent <job.json> | --agent-recover <job.json>");
            return 2;
        }
    }
}
