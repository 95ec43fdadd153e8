/*
 * Hosts the agent plug-in inside the test process for integration tests. The static constructor
 * walks up to the folder containing stubs/bin/shutdown, stores it as RepoRoot and puts stubs/bin
 * first on PATH. Each instance builds HostOperations for one terminal, sends plug-in logs to
 * Output, optionally edits the agent's .dll.config for a cloud, loads the plug-ins and reads the
 * agent's private _host field. Call and CallAsAgent go through Operations.Invoke, either as the
 * kiosk plug-in or as the agent itself. Static helpers start kiosk servers, reserve free ports and
 * poll conditions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.MonitoringAgent;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Brarovo.Front.Host;
using KioskStandIn;
using Newtonsoft.Json.Linq;

namespace MonitoringAgent.Tests
{
    /// <summary>One terminal of the host stand-in with the agent loaded from the test folder, as FrontHost does.</summary>
    public sealed class TestHost : IDisposable
    {
        public const string KioskPlugin = "Brarovo.Front.Api.BraratroKioskPlugin";
        public const string AgentPlugin = "Brarovo.Front.Api.MonitoringAgent";
        /// <summary>
        /// The module id used when CallAsAgent calls as the agent itself.
        /// </summary>
        public const int AgentModuleId = 21142018;

        static TestHost()
        {
            // The agent reboots through `shutdown`: the stand-in in stubs/bin must come first on PATH.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Each step moves to the parent directory; reaching the file-system root without a
            // match throws.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "shutdown")))
                dir = dir.Parent;
            if (dir == null)
                throw new InvalidOperationException("stubs/bin/shutdown not found");
            RepoRoot = dir.FullName;
            Environment.SetEnvironmentVariable("PATH",
                Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string RepoRoot { get; }

        /// <summary>A project's build output for the configuration these tests were built in.</summary>
        public static string BuildOutput(string project)
        {
            // The name of the base directory's parent is taken as the configuration. For example,
            // a base of …/bin/Debug/net48 gives "Debug" and so RepoRoot/project/bin/Debug/net48.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
            return Path.Combine(RepoRoot, project, "bin", configuration, "net48");
        }

        /// <param name="cloudBaseUrl">When set, the agent starts with the cloud on, polling every 5 s.</param>
        public TestHost(HostConfig config = null, int terminal = 0, string cloudBaseUrl = null)
        {
            config = config ?? new HostConfig();
            Output = new StringWriter();
            // The terminal index selects from config.Terminals; an index out of range throws here.
            Operations = new HostOperations(config, config.Terminals[terminal], Output);
            PluginContext.Log = new ConsoleLog(Output);
            PluginContext.Operations = Operations;

            // The agent reads its options once, at start, from the .dll.config beside it.
            var configPath = typeof(MonitoringAgentPlugin).Assembly.Location + ".config";
            var original = File.ReadAllText(configPath);
            // The replacements match only the exact default text (empty CloudBaseUrl, 15-second
            // poll). Any other text in the file is left as it is, unchanged.
            if (cloudBaseUrl != null)
                File.WriteAllText(configPath, original
                    .Replace("key=\"CloudBaseUrl\" value=\"\"", "key=\"CloudBaseUrl\" value=\"" + cloudBaseUrl + "\"")
                    .Replace("key=\"PollIntervalSeconds\" value=\"15\"", "key=\"PollIntervalSeconds\" value=\"5\""));
            try
            {
                // Single requires exactly one plug-in in the base directory and throws on none or
                // several.
                Plugin = PluginLoader.LoadAll(AppDomain.CurrentDomain.BaseDirectory, Operations).Single();
            }
            finally
            {
                // The original text is restored in finally, so a failed load cannot leave the
                // edited settings for later tests.
                File.WriteAllText(configPath, original);
            }

            // Reads a private field by reflection. If the field were renamed, GetField would
            // return null and this line would throw a NullReferenceException.
            Agent = (MonitoringAgentHost)typeof(MonitoringAgentPlugin)
                .GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Plugin);
        }

        public StringWriter Output { get; }

        public HostOperations Operations { get; }

        public IFrontPlugin Plugin { get; private set; }

        internal MonitoringAgentHost Agent { get; }

        public string Call(string operation, string json, string caller = KioskPlugin, int moduleId = 0)
        {
            // Every call goes to the "KioskMonitoringAgent" group. By default the caller is the
            // kiosk plug-in with module id 0.
            return Operations.Invoke("KioskMonitoringAgent", operation, json, caller, moduleId);
        }

        public JObject CallAsAgent(string operation, object request)
        {
            // Dates stay as the agent wrote them.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(
                Call(operation, AgentJson.Serialize(request), AgentPlugin, AgentModuleId),
                new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
        }

        /// <summary>Registers a kiosk as the kiosk plug-in would; returns its (upper-cased) monitoring id.</summary>
        internal string RegisterKiosk(string kioskId, KioskServer kiosk = null, string pluginPath = null, int? tcpPort = null)
        {
            // A random 32-character lower-case hex id. The caller must use the id returned in the
            // reply, not this one.
            var mid = Guid.NewGuid().ToString("N");
            var reply = JObject.Parse(Call("RegisterKiosk", AgentJson.Serialize(new
            {
                monitoringId = mid,
                kioskId,
                name = "Kiosk " + kioskId,
                pluginPath,
                sspBaseUrl = "http://127.0.0.1:" + (kiosk?.SspPort ?? FreePort()),
                tcpPort = tcpPort ?? kiosk?.TcpPort ?? FreePort()
            })));
            // A refusal is thrown with the whole reply JSON as its message.
            if (!reply.Value<bool>("success"))
                throw new InvalidOperationException(reply.ToString());
            return reply.Value<string>("monitoringId");
        }

        internal static KioskServer StartKiosk()
        {
            var kiosk = new KioskServer(FreePort(), FreePort(), new StringWriter());
            kiosk.Start();
            return kiosk;
        }

        /// <summary>Waits up to a minute for a condition that a background thread makes true.</summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            // The condition is checked before the deadline, so one already true returns at once;
            // after that it is checked every 200 ms.
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Timed out waiting for " + what);
                System.Threading.Thread.Sleep(200);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a port. The listener is stopped at once, so the port
            // is free but not held for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Plugin?.Dispose();
            // Clearing Plugin makes a second Dispose call do nothing.
            Plugin = null;
        }
    }
}
