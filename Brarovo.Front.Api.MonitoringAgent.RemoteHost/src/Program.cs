/*
 * Starts the remote host by passing the arguments to RemoteHostProgram.Run and returning its exit
 * code.
 */
using Brarovo.Front.Api.MonitoringAgent.Core.Remote;

namespace Brarovo.Front.Api.MonitoringAgent.RemoteHost
{
    internal static class Program
    {
        [System.STAThread]
        private static int Main(string[] args)
        {
            // Any exception escaping Run is swallowed and becomes exit code 1.
            try { return RemoteHostProgram.Run(args); }
            catch { return 1; }
        }
    }
}
