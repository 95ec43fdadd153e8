/*
 * Runs the second terminal as a separate FrontHost stub process with its own copy of the agent
 * build output. This test process is the first terminal, and both listen on loopback ports from
 * one shared HostConfig. The constructor writes the config, starts the stub with stdin and stdout
 * redirected and waits for its plug-in load line. Only then does it create TestHost and open its
 * listener. Command types a line into the stub and WaitFor blocks on the collected output. The
 * output handler appends to that output under a lock and pulses it, so a waiter wakes as soon as a
 * matching line arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Brarovo.Front.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MonitoringAgent.Tests
{
    /// <summary>
    /// Two terminals on loopback: «Касса 1» is this test process (TestHost, listening), «Касса 2» is a
    /// FrontHost process with its own copy of the plug-in folder; «Касса 3» is listed but never runs.
    /// </summary>
    public sealed class PeerTerminal : IDisposable
    {
        private readonly Process _front;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-peer-" + Guid.NewGuid().ToString("N"));

        public PeerTerminal()
        {
            Config = new HostConfig();
            // Terminals[0] is the terminal that HostConfig already contains. Every terminal gets
            // its own free port so the loopback listeners never collide.
            Config.Terminals[0].Port = TestHost.FreePort();
            Config.Terminals.Add(new TerminalInfo { Id = Guid.NewGuid(), Name = "Касса 2", Port = TestHost.FreePort() });
            // The third terminal gets a port but no process, so calls to it fail. PeerTests uses
            // this for the unreachable-terminal case.
            Config.Terminals.Add(new TerminalInfo { Id = Guid.NewGuid(), Name = "Касса 3", Port = TestHost.FreePort() });

            var plugins = Path.Combine(_dir, "plugin");
            Directory.CreateDirectory(plugins);
            // Copies the whole agent build output so the stub loads its own plug-in and keeps its
            // data under this folder. PeerLeadership later opens the database from plugin/data.
            foreach (var file in Directory.GetFiles(TestHost.BuildOutput("Brarovo.Front.Api.MonitoringAgent")))
                File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
            var configPath = Path.Combine(_dir, "front-host.json");
            File.WriteAllText(configPath, JsonConvert.SerializeObject(Config));

            var exe = Path.Combine(TestHost.BuildOutput(Path.Combine("stubs", "FrontHost")), "Brarovo.Front.Main.exe");
            var args = "--plugins \"" + plugins + "\" --config \"" + configPath + "\" --terminal \"Касса 2\"";
            // Under Mono, the exe is started through the mono command with the quoted exe path as
            // the first argument.
            var mono = Type.GetType("Mono.Runtime") != null;
            _front = Process.Start(new ProcessStartInfo
            {
                FileName = mono ? "mono" : exe,
                Arguments = mono ? "\"" + exe + "\" " + args : args,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            // Output arrives on a background thread. Appending under the lock and calling PulseAll
            // wakes any WaitFor that is blocked in Monitor.Wait.
            _front.OutputDataReceived += (s, e) =>
            {
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                    Monitor.PulseAll(_output);
                }
            };
            _front.BeginOutputReadLine();
            // The first terminal is started only after the stub has printed its plug-in count
            // line, so the peer is ready to answer calls.
            WaitFor("FrontHost: plug-ins 1");

            Host = new TestHost(Config);
            Host.Operations.Listen();
        }

        public HostConfig Config { get; }

        /// <summary>«Касса 2»'s own leadership store, as its panel would change it.</summary>
        internal ClusterLeadershipStore PeerLeadership()
        {
            var db = Path.Combine(_dir, "plugin", "data", AgentDatabase.FileName);
            // Opens the peer's database from this process, which lets tests change its leadership
            // without going through its operations.
            return new ClusterLeadershipStore(new AgentSettingsStore(AgentDatabase.BuildConnectionString(db)));
        }

        /// <summary>«Касса 1».</summary>
        public TestHost Host { get; }

        public Guid SecondId => Config.Terminals[1].Id;

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>Runs a typed FrontHost command on «Касса 2» and returns the line it printed.</summary>
        public string Command(string line)
        {
            int before;
            // The output length before the command is recorded so WaitFor only scans text printed
            // afterward and never mistakes an earlier reply for this one.
            lock (_output)
                before = _output.Length;
            _front.StandardInput.WriteLine(line);
            _front.StandardInput.Flush();
            // The reply is the first line that starts with {. Trim drops the \r that AppendLine
            // can leave when the text is split on \n.
            return WaitFor("{", before).Split('\n').First(l => l.StartsWith("{")).Trim();
        }

        public JObject Call(string operation, object request, string caller = null)
        {
            // The command line is built from "call", the operation name, the request as JSON and,
            // when given, the caller, separated by spaces.
            return JObject.Parse(Command("call " + operation + " " + Brarovo.Front.Api.MonitoringAgent.Core.AgentJson.Serialize(request)
                                         + (caller == null ? "" : " " + caller)));
        }

        /// <summary>Output printed after position from once it holds text.</summary>
        public string WaitFor(string text, int from = 0)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            lock (_output)
            {
                while (_output.ToString().IndexOf(text, from, StringComparison.Ordinal) < 0)
                {
                    // Fails after 60 seconds, or at once if the stub has exited, and puts all
                    // output collected so far into the message.
                    if (DateTime.UtcNow > until || _front.HasExited)
                        throw new TimeoutException("FrontHost «Касса 2» did not print " + text + ":\n" + _output);
                    // Waits at most 500 ms per pass so the deadline and the exit are rechecked
                    // even when no output arrives.
                    Monitor.Wait(_output, 500);
                }

                return _output.ToString().Substring(from);
            }
        }

        public void Dispose()
        {
            Host.Dispose();
            Host.Operations.Dispose();
            try
            {
                // Asks the stub to quit through stdin and kills it if it has not exited within 20
                // seconds. Errors are ignored so cleanup still reaches the folder delete.
                _front.StandardInput.WriteLine("quit");
                if (!_front.WaitForExit(20000))
                    _front.Kill();
            }
            catch
            {
            }

            try { Directory.Delete(_dir, true); } catch { }
        }
    }
}
