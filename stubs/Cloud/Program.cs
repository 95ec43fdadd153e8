// Stand-in for the monitoring cloud (see CloudServer.cs). Typed commands:
//   agents                                  — registered agents and their kiosks
//   queue <agent> <type> [<requestJson>]    — queue a command (update, agent_update, collect_logs, system_info, remote_session)
//   remote <agent>                          — open a relay session and queue remote_session for it
//   viewer <session> on|off                 — connect or disconnect a viewer; end <session> ends it
//   request <session> <json>                — pass a viewer request to the remote host
//   leader <agent>|none                     — set the leader of that agent's cluster (next epoch)
//   revoke <agent>                          — drop the agent's api key (its next call gets 401)
//   cancel <id>                             — finish a command in the cloud (progress answers already_finished)
//   show <id>                               — a command's state and its result (or last progress)
//   quit
// <agent> is a unique id or the agent's number in the order of registration (agents lists them).
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var portIndex = Array.IndexOf(args, "--port");
            var filesIndex = Array.IndexOf(args, "--files");
            var port = portIndex >= 0 ? int.Parse(args[portIndex + 1]) : 8090;
            var files = Path.GetFullPath(filesIndex >= 0 ? args[filesIndex + 1] : "cloud-files");
            Directory.CreateDirectory(files);
            var cloud = new CloudServer(port, files, Console.Out);
            cloud.Start();
            cloud.Print("Cloud stand-in: " + cloud.BaseUrl + ", files " + files + " at " + cloud.BaseUrl + "/files/<name>");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    if (words[0] == "quit")
                        break;
                    lock (cloud.Sync)
                        Run(cloud, words);
                }
                catch (Exception ex)
                {
                    cloud.Print("error: " + ex.Message);
                }
            }

            cloud.Dispose();
            return 0;
        }

        private static void Run(CloudServer cloud, string[] words)
        {
            switch (words[0])
            {
                case "agents":
                    var n = 0;
                    foreach (var a in cloud.Agents.Values)
                        cloud.Print(++n + ". " + a.UniqueId + " «" + a.TerminalName + "» cluster=" + a.ClusterId + " kiosks=" + a.Kiosks.Count);
                    break;
                case "queue":
                {
                    var rest = words[2].Split(new[] { ' ' }, 2);
                    var command = cloud.Queue(Agent(cloud, words[1]).UniqueId, rest[0], rest.Length > 1 ? rest[1] : "{}");
                    cloud.Print("queued #" + command.Id + " " + command.Type);
                    break;
                }
                case "remote":
                {
                    var session = cloud.OpenSession();
                    var command = cloud.Queue(Agent(cloud, words[1]).UniqueId, "remote_session", session.ToString(Newtonsoft.Json.Formatting.None));
                    cloud.Print("queued #" + command.Id + " remote_session " + session.Value<string>("sessionId"));
                    break;
                }
                case "viewer":
                    cloud.Sessions[words[1]].ViewerConnected = words[2] == "on";
                    cloud.Print("viewer " + (words[2] == "on" ? "connected to " : "left ") + words[1]);
                    break;
                case "end":
                    cloud.Sessions[words[1]].Ended = true;
                    cloud.Print("session " + words[1] + " ended");
                    break;
                case "request":
                    cloud.Sessions[words[1]].Requests.Enqueue(JObject.Parse(words[2]));
                    break;
                case "leader":
                    var agent = words[1] == "none" ? cloud.Agents.Values.First() : Agent(cloud, words[1]);
                    cloud.SetLeader(agent.ClusterId, words[1] == "none" ? null : agent.UniqueId);
                    cloud.Print("cluster " + agent.ClusterId + " leader=" + (words[1] == "none" ? "none" : agent.UniqueId));
                    break;
                case "revoke":
                    cloud.Revoke(Agent(cloud, words[1]).UniqueId);
                    cloud.Print("api key of " + words[1] + " revoked");
                    break;
                case "cancel":
                    cloud.Commands[long.Parse(words[1])].Finished = true;
                    cloud.Print("#" + words[1] + " cancelled");
                    break;
                case "show":
                    var c = cloud.Commands[long.Parse(words[1])];
                    cloud.Print("#" + c.Id + " " + c.Type + " delivered=" + c.Delivered + " finished=" + c.Finished + " success=" + c.Success
                                + " progress=" + c.Progress.Count + "\n" + (c.ResultJson ?? c.Progress.LastOrDefault()));
                    break;
                default:
                    cloud.Print("unknown command: " + words[0]);
                    break;
            }
        }

        private static Agent Agent(CloudServer cloud, string key)
        {
            return cloud.FindAgent(key) ?? throw new InvalidOperationException("no agent " + key);
        }
    }
}
