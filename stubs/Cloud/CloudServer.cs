// Stand-in for the monitoring cloud on 127.0.0.1: the monitoring-agent endpoints the agent calls
// (register, sync-kiosks, poll, claim-leadership, command progress and complete), the files of a
// folder for package downloads, and the relay of remote-screen sessions. State is kept in memory
// and every request and result is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public sealed class Agent
    {
        public string UniqueId;
        public string ApiKey;
        public string ClusterId;
        public string TerminalId;
        public string TerminalName;
        public DateTime LastPollUtc;
        public JArray Kiosks = new JArray();
        public JArray InstallProfiles = new JArray();
    }

    public sealed class Command
    {
        public long Id;
        public string AgentId;
        public string Type;
        public string RequestJson;
        public bool Delivered;
        public bool Finished;
        public bool? Success;
        public string ResultJson;
        public List<string> Progress = new List<string>();
    }

    public sealed class Leadership
    {
        public string LeaderUniqueId;
        public long Epoch;
        public DateTime UpdatedAt = DateTime.UtcNow;
    }

    public sealed class RemoteSession
    {
        public string Id;
        public string Token;
        public bool ViewerConnected;
        public bool Ended;
        public int Frames;
        public Queue<JObject> Requests = new Queue<JObject>();
    }

    public sealed class CloudServer : IDisposable
    {
        private static readonly Regex CommandPath = new Regex(@"^/api/monitoring-agent/commands/(\d+)/(progress|complete)$");
        private static readonly Regex RelayPath = new Regex(@"^/api/remote/sessions/([^/]+)/(frame|message)$");

        private readonly object _gate = new object();
        private readonly TextWriter _out;
        private readonly HttpListener _http = new HttpListener();
        private long _nextCommandId = 1;

        public CloudServer(int port, string filesDir, TextWriter output)
        {
            Port = port;
            FilesDir = filesDir;
            _out = output;
        }

        public int Port { get; }

        public string FilesDir { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Held while the state is read or changed.</summary>
        public object Sync => _gate;

        public Dictionary<string, Agent> Agents { get; } = new Dictionary<string, Agent>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<long, Command> Commands { get; } = new Dictionary<long, Command>();

        public Dictionary<string, Leadership> Clusters { get; } = new Dictionary<string, Leadership>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, RemoteSession> Sessions { get; } = new Dictionary<string, RemoteSession>();

        public void Start()
        {
            _http.Prefixes.Add(BaseUrl + "/");
            _http.Start();
            _http.BeginGetContext(OnRequest, null);
        }

        /// <summary>The agent by unique id, or by its number in the order of registration (1, 2…).</summary>
        public Agent FindAgent(string key)
        {
            lock (_gate)
                return int.TryParse(key, out var number)
                    ? Agents.Values.Skip(number - 1).FirstOrDefault()
                    : Agents.Values.FirstOrDefault(a => string.Equals(a.UniqueId, key, StringComparison.OrdinalIgnoreCase));
        }

        public Command Queue(string agentId, string type, string requestJson)
        {
            lock (_gate)
            {
                var command = new Command { Id = _nextCommandId++, AgentId = agentId, Type = type, RequestJson = requestJson };
                Commands[command.Id] = command;
                return command;
            }
        }

        /// <summary>Next call of this agent gets 401 until it registers again.</summary>
        public void Revoke(string uniqueId)
        {
            lock (_gate)
                Agents[uniqueId].ApiKey = "revoked";
        }

        public void SetLeader(string clusterId, string leaderUniqueId)
        {
            lock (_gate)
            {
                var leadership = ClusterOf(clusterId);
                leadership.LeaderUniqueId = leaderUniqueId;
                leadership.Epoch++;
                leadership.UpdatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>A remote-screen session on this relay, for the agent's remote_session command.</summary>
        public JObject OpenSession()
        {
            lock (_gate)
            {
                var session = new RemoteSession { Id = "s" + (Sessions.Count + 1), Token = Guid.NewGuid().ToString("N") };
                Sessions[session.Id] = session;
                return new JObject
                {
                    ["sessionId"] = session.Id,
                    ["relayUrl"] = BaseUrl + "/api/remote/sessions/" + session.Id,
                    ["token"] = session.Token,
                    ["quality"] = 60,
                    ["maxWidth"] = 1280,
                    ["fps"] = 5
                };
            }
        }

        public string FramePath(string sessionId) => Path.Combine(FilesDir, "remote-" + sessionId + ".jpg");

        private Leadership ClusterOf(string clusterId)
        {
            if (!Clusters.TryGetValue(clusterId, out var leadership))
                Clusters[clusterId] = leadership = new Leadership();
            return leadership;
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _http.EndGetContext(ar);
                _http.BeginGetContext(OnRequest, null);
            }
            catch
            {
                return;
            }

            var path = context.Request.Url.AbsolutePath;
            var status = 200;
            byte[] reply;
            string contentType = "application/json";
            try
            {
                if (context.Request.HttpMethod == "GET" && path.StartsWith("/files/"))
                {
                    var file = Path.Combine(FilesDir, Path.GetFileName(Uri.UnescapeDataString(path.Substring(7))));
                    Print("GET " + path);
                    reply = File.ReadAllBytes(file);
                    contentType = "application/octet-stream";
                }
                else
                {
                    byte[] body;
                    using (var buffer = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }

                    var relay = RelayPath.Match(path);
                    var json = relay.Success
                        ? Relay(relay.Groups[1].Value, relay.Groups[2].Value, context.Request.Headers["X-Remote-Token"], body)
                        : Api(path, JObject.Parse(Encoding.UTF8.GetString(body)));
                    reply = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                }
            }
            catch (CloudError ex)
            {
                status = ex.Status;
                reply = Encoding.UTF8.GetBytes(ex.Body.ToString(Formatting.None));
                Print("  → " + status + " " + ex.Body.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                status = ex is FileNotFoundException ? 404 : 400;
                reply = Encoding.UTF8.GetBytes(new JObject { ["message"] = ex.Message }.ToString(Formatting.None));
                Print("  → " + status + " " + ex.Message);
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private JObject Api(string path, JObject body)
        {
            lock (_gate)
            {
                var uniqueId = body.Value<string>("uniqueId");
                if (path == "/api/monitoring-agent/register")
                    return Register(body);

                if (!Agents.TryGetValue(uniqueId ?? string.Empty, out var agent) || agent.ApiKey != body.Value<string>("apiKey"))
                    throw new CloudError(401, new JObject { ["message"] = "unauthorized" });

                if (path == "/api/monitoring-agent/sync-kiosks")
                {
                    agent.Kiosks = body["kiosks"] as JArray ?? new JArray();
                    agent.InstallProfiles = body["installProfiles"] as JArray ?? new JArray();
                    Print("sync-kiosks " + agent.TerminalName + ": " + agent.Kiosks.Count + " kiosk(s) "
                          + string.Join(", ", agent.Kiosks.Select(k => k.Value<string>("kioskId"))) + ", profiles " + agent.InstallProfiles.Count);
                    return new JObject { ["kioskCount"] = agent.Kiosks.Count, ["linkedKioskCount"] = agent.Kiosks.Count, ["unlinked"] = 0 };
                }

                if (path == "/api/monitoring-agent/poll")
                {
                    agent.LastPollUtc = DateTime.UtcNow;
                    var command = Commands.Values.OrderBy(c => c.Id).FirstOrDefault(c => c.AgentId == agent.UniqueId && !c.Delivered && !c.Finished);
                    if (command != null)
                    {
                        command.Delivered = true;
                        Print("poll " + agent.TerminalName + " ← #" + command.Id + " " + command.Type);
                    }

                    return new JObject
                    {
                        ["standby"] = false,
                        ["command"] = command == null
                            ? null
                            : new JObject { ["id"] = command.Id, ["type"] = command.Type, ["requestJson"] = command.RequestJson },
                        ["leadership"] = LeadershipFor(agent)
                    };
                }

                if (path == "/api/monitoring-agent/claim-leadership")
                {
                    var leadership = ClusterOf(agent.ClusterId);
                    var epoch = body.Value<long>("epoch");
                    Print("claim-leadership " + agent.TerminalName + " leader=" + body.Value<string>("leaderUniqueId") + " epoch=" + epoch);
                    if (epoch <= leadership.Epoch)
                        throw new CloudError(409, new JObject { ["message"] = "stale_epoch", ["leadership"] = LeadershipFor(agent) });
                    leadership.LeaderUniqueId = body.Value<string>("leaderUniqueId");
                    leadership.Epoch = epoch;
                    leadership.UpdatedAt = DateTime.UtcNow;
                    return new JObject { ["message"] = "ok", ["leadership"] = LeadershipFor(agent) };
                }

                var match = CommandPath.Match(path);
                if (match.Success && Commands.TryGetValue(long.Parse(match.Groups[1].Value), out var cmd) && cmd.AgentId == agent.UniqueId)
                {
                    var resultJson = body.Value<string>("resultJson");
                    if (cmd.Finished)
                    {
                        Print("#" + cmd.Id + " " + match.Groups[2].Value + " after finish: " + resultJson);
                        return new JObject { ["message"] = "already_finished" };
                    }

                    if (match.Groups[2].Value == "progress")
                    {
                        cmd.Progress.Add(resultJson);
                        Print("#" + cmd.Id + " progress: " + Summary(resultJson));
                        return new JObject { ["message"] = "ok" };
                    }

                    cmd.Finished = true;
                    cmd.Success = body.Value<bool>("success");
                    cmd.ResultJson = resultJson;
                    Print("#" + cmd.Id + " " + cmd.Type + " completed " + (cmd.Success == true ? "OK" : "FAILED") + ": "
                          + (resultJson != null && resultJson.Length > 600 ? resultJson.Substring(0, 600) + "…" : resultJson));
                    return new JObject { ["message"] = "ok" };
                }

                throw new CloudError(404, new JObject { ["message"] = "not found: " + path });
            }
        }

        private JObject Register(JObject body)
        {
            var uniqueId = body.Value<string>("uniqueId");
            var isNew = !Agents.TryGetValue(uniqueId, out var agent);
            if (isNew)
                Agents[uniqueId] = agent = new Agent { UniqueId = uniqueId };
            if (agent.ApiKey == null || agent.ApiKey != body.Value<string>("apiKey"))
                agent.ApiKey = Guid.NewGuid().ToString("N");
            var crm = body.Value<string>("organizationCrmId");
            agent.ClusterId = body.Value<string>("clusterId") ?? agent.ClusterId ?? (crm != null ? "org-" + crm : "cl-" + uniqueId);
            agent.TerminalId = body.Value<string>("terminalId");
            agent.TerminalName = body.Value<string>("terminalName") ?? body.Value<string>("name");
            Print("register " + uniqueId + " «" + agent.TerminalName + "» cluster=" + agent.ClusterId + (isNew ? " (new)" : ""));
            return new JObject
            {
                ["apiKey"] = agent.ApiKey,
                ["isNew"] = isNew,
                ["name"] = body.Value<string>("name"),
                ["clusterId"] = agent.ClusterId,
                ["leadership"] = LeadershipFor(agent)
            };
        }

        /// <summary>The cluster's leadership as this agent sees it (its role, the other agents as peers).</summary>
        private JObject LeadershipFor(Agent agent)
        {
            var leadership = ClusterOf(agent.ClusterId);
            var leader = leadership.LeaderUniqueId == null ? null : Agents.TryGetValue(leadership.LeaderUniqueId, out var l) ? l : null;
            Func<Agent, string> roleOf = a => leader == null ? "none" : a == leader ? "leader" : "follower";
            return new JObject
            {
                ["clusterId"] = agent.ClusterId,
                ["leaderUniqueId"] = leadership.LeaderUniqueId,
                ["leaderTerminalId"] = leader?.TerminalId,
                ["leaderTerminalName"] = leader?.TerminalName,
                ["epoch"] = leadership.Epoch,
                ["source"] = "cloud",
                ["role"] = roleOf(agent),
                ["updatedAt"] = leadership.UpdatedAt.ToString("o"),
                ["peers"] = new JArray(Agents.Values.Where(a => a.ClusterId == agent.ClusterId).Select(a => new JObject
                {
                    ["uniqueId"] = a.UniqueId,
                    ["terminalId"] = a.TerminalId,
                    ["terminalName"] = a.TerminalName,
                    ["role"] = roleOf(a)
                }))
            };
        }

        private JObject Relay(string sessionId, string kind, string token, byte[] body)
        {
            lock (_gate)
            {
                if (!Sessions.TryGetValue(sessionId, out var session) || session.Token != token)
                    throw new CloudError(404, new JObject { ["message"] = "no such session" });
                if (kind == "frame")
                {
                    session.Frames++;
                    File.WriteAllBytes(FramePath(sessionId), body);
                    if (session.Frames == 1 || session.Frames % 25 == 0)
                        Print("relay " + sessionId + ": frame " + session.Frames + " (" + body.Length + " bytes) → " + FramePath(sessionId));
                }
                else
                {
                    var message = JObject.Parse(Encoding.UTF8.GetString(body));
                    if (message.Value<string>("type") != "standby")
                        Print("relay " + sessionId + ": " + message.ToString(Formatting.None));
                }

                var requests = new JArray(session.Requests.ToArray());
                session.Requests.Clear();
                return new JObject { ["viewerConnected"] = session.ViewerConnected, ["ended"] = session.Ended, ["requests"] = requests };
            }
        }

        private static string Summary(string resultJson)
        {
            try
            {
                var result = JObject.Parse(resultJson ?? "{}");
                return result.Value<string>("step") + ": " + result.Value<string>("message");
            }
            catch
            {
                return resultJson;
            }
        }

        public void Print(string line)
        {
            lock (_out)
                _out.WriteLine(line);
        }

        public void Dispose()
        {
            try { _http.Close(); } catch { }
        }

        private sealed class CloudError : Exception
        {
            public CloudError(int status, JObject body)
                : base(body.Value<string>("message"))
            {
                Status = status;
                Body = body;
            }

            public int Status { get; }

            public JObject Body { get; }
        }
    }
}
