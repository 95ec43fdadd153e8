// Stand-in for the POS front host program (see FrontHostRuntime.cs). Typed commands:
//   call <Operation> <json> [<callerPluginName> <callerModuleId>]  — run an operation as another plug-in
//   button                                                          — press the plug-in's menu button
//   quit                                                            — dispose the plug-ins and exit
// Without a console it runs until it is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;

namespace Brarovo.Front.Host
{
    internal static class Program
    {
        /// <summary>The caller a typed call uses unless it names another: the kiosk plug-in.</summary>
        private const string DefaultCaller = "Brarovo.Front.Api.BraratroKioskPlugin";

        private static int Main(string[] args)
        {
            // Started without arguments (as the Updater restarts the front) it reads front-host.json
            // from its working folder.
            var configPath = Arg(args, "--config") ?? (File.Exists("front-host.json") ? "front-host.json" : null);
            var config = HostConfig.Load(configPath);
            var pluginDir = Arg(args, "--plugins") ?? config.Plugins;
            if (pluginDir == null)
            {
                Console.Error.WriteLine("usage: Brarovo.Front.Main --plugins <folder> [--config front-host.json] [--terminal <name|id>]");
                return 2;
            }

            var which = Arg(args, "--terminal") ?? config.Terminal;
            var self = which == null
                ? config.Terminals.First()
                : config.Terminals.First(t => string.Equals(t.Name, which, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(t.Id.ToString(), which, StringComparison.OrdinalIgnoreCase));

            var output = Console.Out;
            var operations = new HostOperations(config, self, output);
            PluginContext.Log = new ConsoleLog(output);
            PluginContext.Operations = operations;
            operations.Listen();
            output.WriteLine("FrontHost: terminal «" + self.Name + "» " + self.Id + (self.Port > 0 ? " on 127.0.0.1:" + self.Port : ""));

            var plugins = PluginLoader.LoadAll(pluginDir, operations);
            output.WriteLine("FrontHost: plug-ins " + plugins.Count + ", operations " + operations.OperationCount);

            string line;
            while ((line = Console.ReadLine() ?? WaitWithoutConsole()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                try
                {
                    if (line == "quit")
                        break;
                    if (line == "button")
                        operations.PressButton();
                    else if (line.StartsWith("call ", StringComparison.Ordinal))
                        output.WriteLine(Call(operations, line.Substring(5).Trim()));
                    else
                        output.WriteLine("unknown command: " + line);
                }
                catch (Exception ex)
                {
                    output.WriteLine("error: " + ex.GetBaseException().Message);
                }
            }

            foreach (var plugin in plugins)
                plugin.Dispose();
            output.WriteLine("FrontHost: plug-ins disposed, operations " + operations.OperationCount);
            operations.Dispose();
            return 0;
        }

        /// <summary>Without a console (stdin closed) the host keeps running until it is stopped.</summary>
        private static string WaitWithoutConsole()
        {
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return null;
        }

        /// <summary>"&lt;Operation&gt; &lt;json&gt; [&lt;caller&gt; &lt;moduleId&gt;]"; the json may hold spaces.</summary>
        private static string Call(HostOperations operations, string rest)
        {
            var space = rest.IndexOf(' ');
            var operation = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "{}" : rest.Substring(space + 1).Trim();
            var jsonEnd = JsonEnd(rest);
            var json = rest.Substring(0, jsonEnd);
            var tail = rest.Substring(jsonEnd).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var caller = tail.Length > 0 ? tail[0] : DefaultCaller;
            var moduleId = tail.Length > 1 ? int.Parse(tail[1]) : 0;
            return operations.Invoke("KioskMonitoringAgent", operation, json, caller, moduleId);
        }

        /// <summary>Length of the leading JSON object or array (brackets outside strings balanced).</summary>
        private static int JsonEnd(string text)
        {
            var depth = 0;
            var inString = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    if (c == '\\')
                        i++;
                    else if (c == '"')
                        inString = false;
                    continue;
                }

                if (c == '"')
                    inString = true;
                else if (c == '{' || c == '[')
                    depth++;
                else if ((c == '}' || c == ']') && --depth == 0)
                    return i + 1;
            }

            return text.Length;
        }

        private static string Arg(IList<string> args, string name)
        {
            for (var i = 0; i + 1 < args.Count; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            }

            return null;
        }
    }
}
