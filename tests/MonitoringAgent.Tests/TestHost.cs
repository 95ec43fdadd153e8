using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Host;

namespace MonitoringAgent.Tests
{
    /// <summary>One terminal of the host stand-in with the agent loaded from the test folder, as FrontHost does.</summary>
    internal sealed class TestHost : IDisposable
    {
        public const string KioskPlugin = "Brarovo.Front.Api.BraratroKioskPlugin";
        public const int AgentModuleId = 21142018;

        public TestHost(HostConfig config = null, int terminal = 0)
        {
            config = config ?? new HostConfig();
            Output = new StringWriter();
            Operations = new HostOperations(config, config.Terminals[terminal], Output);
            PluginContext.Log = new ConsoleLog(Output);
            PluginContext.Operations = Operations;
            Plugin = PluginLoader.LoadAll(AppDomain.CurrentDomain.BaseDirectory, Operations).Single();
        }

        public StringWriter Output { get; }

        public HostOperations Operations { get; }

        public IFrontPlugin Plugin { get; private set; }

        public string Call(string operation, string json, string caller = KioskPlugin, int moduleId = 0)
        {
            return Operations.Invoke("KioskMonitoringAgent", operation, json, caller, moduleId);
        }

        public void Dispose()
        {
            Plugin?.Dispose();
            Plugin = null;
        }
    }
}
