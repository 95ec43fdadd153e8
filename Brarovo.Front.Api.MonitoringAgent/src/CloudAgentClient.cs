/*
 * Wraps the monitoring-agent HTTP API for registration, leadership claims, kiosk sync, command
 * polling, and command completion or progress reports. Each public call builds an anonymous object
 * or dictionary and hands it to PostJson, which joins the stored base URL with a fixed or
 * per-command path, serializes the body through AgentJson and parses the reply into a JObject. The
 * caller then reads reply fields with fallbacks, often to the values it sent. Register,
 * ClaimLeadership and Poll all turn their "leadership" node into a snapshot through
 * ParseLeadership. The HttpClient, base URL and cancellation token are set once in the constructor
 * and shared by every call until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Synchronous client for the monitoring-agent endpoints. Each call blocks on one JSON POST,
    /// and any non-success status throws CloudHttpException.
    /// </summary>
    internal sealed class CloudAgentClient : IDisposable
    {
        /// <summary>
        /// Shared by every call. When it was injected, its timeout and lifetime belong to the
        /// caller.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly bool _ownsHttp;
        /// <summary>
        /// The same token goes to every PostAsync, so once it is cancelled, every later call on
        /// this instance fails as well.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Both shorter constructors pass a null client and no token, so the instance creates and
        /// owns its own HttpClient.
        /// </summary>
        public CloudAgentClient(string baseUrl)
            : this(baseUrl, null, default(CancellationToken))
        {
        }

        public CloudAgentClient(string baseUrl, HttpClient http)
            : this(baseUrl, http, default(CancellationToken))
        {
        }

        public CloudAgentClient(string baseUrl, HttpClient http, CancellationToken cancellationToken)
        {
            // Relative paths start with '/', so a trailing slash here is trimmed to avoid "//".
            _baseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            _cancellationToken = cancellationToken;
            // An injected HttpClient is never disposed here; only the one created with a 30 s
            // timeout is.
            if (http != null)
            {
                _http = http;
                _ownsHttp = false;
            }
            else
            {
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                _ownsHttp = true;
            }
        }

        /// <summary>
        /// Blank or empty inputs are sent as JSON null. An empty apiKey, a whitespace clusterId and
        /// blank or missing host fields all become null, and a null host nulls all four
        /// organization and terminal fields.
        /// </summary>
        public RegisterCloudResult Register(
            string uniqueId,
            string apiKey,
            string name,
            string version,
            string clusterId = null,
            HostIdentity host = null)
        {
            var json = PostJson("/api/monitoring-agent/register", new
            {
                uniqueId = uniqueId,
                apiKey = string.IsNullOrEmpty(apiKey) ? null : apiKey,
                name = name,
                version = version,
                clusterId = string.IsNullOrWhiteSpace(clusterId) ? null : clusterId.Trim(),
                organizationCrmId = NullIfEmpty(host?.OrganizationCrmId),
                organizationName = NullIfEmpty(host?.OrganizationName),
                terminalId = NullIfEmpty(host?.TerminalId),
                terminalName = NullIfEmpty(host?.TerminalName)
            });
            // Each reply field falls back to the request value. For example, a reply without
            // "apiKey" keeps the passed key, and if that is null too the result is an empty
            // string. The clusterId fallback uses the argument as passed, not the trimmed value
            // that was sent.
            return new RegisterCloudResult
            {
                ApiKey = json.Value<string>("apiKey") ?? apiKey ?? string.Empty,
                IsNew = json.Value<bool?>("isNew") ?? false,
                Name = json.Value<string>("name") ?? name,
                ClusterId = json.Value<string>("clusterId") ?? clusterId ?? string.Empty,
                Leadership = ParseLeadership(json["leadership"] as JObject)
            };
        }

        /// <summary>
        /// A 409 becomes a result with Ok false instead of an exception. Any other non-success
        /// status, a timeout or a network failure still throws to the caller.
        /// </summary>
        public ClaimLeadershipResult ClaimLeadership(
            string uniqueId,
            string apiKey,
            string clusterId,
            string leaderUniqueId,
            long epoch)
        {
            try
            {
                // A dictionary is used so leaderUniqueId can be left out entirely when null
                // instead of being sent as JSON null.
                var payload = new Dictionary<string, object>
                {
                    { "uniqueId", uniqueId },
                    { "apiKey", apiKey },
                    { "clusterId", clusterId },
                    { "epoch", epoch },
                };
                if (leaderUniqueId != null)
                    payload["leaderUniqueId"] = leaderUniqueId;
                var json = PostJson("/api/monitoring-agent/claim-leadership", payload);
                return new ClaimLeadershipResult
                {
                    Ok = true,
                    Message = json.Value<string>("message") ?? "ok",
                    Leadership = ParseLeadership(json["leadership"] as JObject)
                };
            }
            catch (CloudHttpException ex) when (ex.IsConflict)
            {
                // This stays null when the conflict body is empty, is not a JSON object, or lacks
                // a "leadership" object.
                LeadershipSnapshot server = null;
                var message = ex.Message;
                try
                {
                    // If the body is not a JSON object, the message stays the exception text,
                    // which already holds the status and a truncated body.
                    if (!string.IsNullOrWhiteSpace(ex.ResponseBody))
                    {
                        // Throws for a body that is not a JSON object. The catch below then keeps
                        // the exception text as the message.
                        var conflict = AgentJson.Deserialize<JObject>(ex.ResponseBody);
                        server = ParseLeadership(conflict["leadership"] as JObject);
                        message = conflict.Value<string>("message") ?? message;
                    }
                }
                catch
                {
                    // сохранить исходное сообщение
                }
                return new ClaimLeadershipResult { Ok = false, Message = message, Leadership = server };
            }
        }

        /// <summary>
        /// Only these fields of each kiosk and profile are sent, flattened into plain objects in
        /// the order of the input lists.
        /// </summary>
        public SyncKiosksResult SyncKiosks(string uniqueId, string apiKey, IReadOnlyList<RegisteredKioskSnapshot> kiosks,
            IReadOnlyList<InstallProfileReport> installProfiles = null)
        {
            // A null kiosk list is sent as an empty array; null install profile entries are
            // skipped.
            var kioskList = kiosks ?? Array.Empty<RegisteredKioskSnapshot>();
            var items = new List<object>(kioskList.Count);
            foreach (var kiosk in kioskList)
            {
                items.Add(new
                {
                    monitoringId = kiosk.MonitoringId,
                    kioskId = kiosk.KioskId,
                    name = kiosk.Name,
                    organizationId = kiosk.OrganizationId,
                    organizationName = kiosk.OrganizationName,
                    organizationCrmId = kiosk.OrganizationCrmId,
                    pluginVersion = kiosk.PluginVersion,
                    pluginPath = kiosk.PluginPath,
                    uiPlatform = kiosk.UiPlatform
                });
            }

            // The capacity counts null entries that are skipped below, so it may be larger than
            // the final count.
            var profiles = new List<object>(installProfiles != null ? installProfiles.Count : 0);
            if (installProfiles != null)
            {
                foreach (var p in installProfiles)
                {
                    if (p == null) continue;
                    profiles.Add(new
                    {
                        path = p.Path,
                        folder = p.Folder,
                        present = p.Present,
                        profile = p.Profile,
                        role = p.Role,
                        uiKind = p.UiKind,
                        components = p.Components,
                        installedAt = p.InstalledAt,
                        source = p.Source
                    });
                }
            }

            var json = PostJson("/api/monitoring-agent/sync-kiosks", new
            {
                uniqueId = uniqueId,
                apiKey = apiKey,
                kiosks = items,
                installProfiles = profiles
            });
            // KioskCount falls back to the number of kiosks sent. Unlinked tries "unlinked" and
            // then "skippedUnlinked", so a reply of {"skippedUnlinked":2} gives 2 and a reply with
            // neither gives 0.
            return new SyncKiosksResult
            {
                KioskCount = json.Value<int?>("kioskCount") ?? items.Count,
                LinkedKioskCount = json.Value<int?>("linkedKioskCount") ?? 0,
                Unlinked = json.Value<int?>("unlinked") ?? json.Value<int?>("skippedUnlinked") ?? 0
            };
        }

        /// <summary>
        /// Leaves out the "only" key entirely.
        /// </summary>
        public PollCloudResult Poll(string uniqueId, string apiKey)
        {
            return Poll(uniqueId, apiKey, null);
        }

        public PollCloudResult Poll(string uniqueId, string apiKey, string only)
        {
            // The "only" key is sent only when non-null; an empty string is still sent.
            var json = only != null
                ? PostJson("/api/monitoring-agent/poll", new
                {
                    uniqueId = uniqueId,
                    apiKey = apiKey,
                    only = only
                })
                : PostJson("/api/monitoring-agent/poll", new
                {
                    uniqueId = uniqueId,
                    apiKey = apiKey
                });
            CloudCommand command = null;
            // A missing or JSON-null "command" is not a JObject, so Command stays null and means
            // there is nothing to run.
            var commandNode = json["command"] as JObject;
            if (commandNode != null && commandNode.Type != JTokenType.Null)
            {
                command = new CloudCommand
                {
                    Id = commandNode.Value<long>("id"),
                    Type = commandNode.Value<string>("type") ?? string.Empty,
                    RequestJson = commandNode.Value<string>("requestJson")
                };
            }
            // A missing or null "standby" counts as not acknowledged, and a missing "leadership"
            // gives a null Leadership.
            return new PollCloudResult
            {
                StandbyAcknowledged = json.Value<bool?>("standby") ?? false,
                Command = command,
                Leadership = ParseLeadership(json["leadership"] as JObject)
            };
        }

        /// <summary>
        /// The reply body is parsed but not read, so only a non-success status or an unparsable
        /// body shows up, as an exception.
        /// </summary>
        public void Complete(string uniqueId, string apiKey, long commandId, bool success, string resultJson)
        {
            PostJson(AgentCloudOps.CompletePath(commandId), new
            {
                uniqueId = uniqueId,
                apiKey = apiKey,
                success = success,
                resultJson = resultJson
            });
        }

        /// <returns>True если команда ещё выполняется на сервере; false если уже завершена другим путём.</returns>
        public bool ReportProgress(string uniqueId, string apiKey, long commandId, string resultJson)
        {
            // A non-success status throws rather than returning false, so a false return always
            // comes from a successful reply.
            var json = PostJson(AgentCloudOps.ProgressPath(commandId), new
            {
                uniqueId = uniqueId,
                apiKey = apiKey,
                resultJson = resultJson
            });
            var msg = json.Value<string>("message");
            // Only the message "already_finished" in any case means stopped; a missing or other
            // message means the command is still running.
            return !string.Equals(msg, "already_finished", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public so other code can parse a leadership node with the same defaults. Null input
        /// gives null rather than an empty snapshot.
        /// </summary>
        public static LeadershipSnapshot ParseLeadership(JObject node)
        {
            if (node == null || node.Type == JTokenType.Null)
                return null;
            // A missing or unparsable updatedAt becomes the current time. A value without a zone
            // is taken as local by ToUniversalTime.
            var updatedAt = DateTime.UtcNow;
            var updated = node.Value<string>("updatedAt");
            // RoundtripKind keeps the zone the text carries. A value ending in "Z" stays UTC, and
            // one with an offset is shifted to UTC by ToUniversalTime.
            if (!string.IsNullOrWhiteSpace(updated) &&
                DateTime.TryParse(updated, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed))
                updatedAt = parsed.ToUniversalTime();

            IReadOnlyList<ClusterPeerInfo> peers = null;
            var peersToken = node["peers"];
            // Peers is null when absent. It is an empty list when present but not an array, or
            // when no entry has a uniqueId.
            if (peersToken != null && peersToken.Type != JTokenType.Null)
            {
                var list = new List<ClusterPeerInfo>();
                if (peersToken is JArray peersArray)
                {
                    foreach (var item in peersArray)
                    {
                        // Entries that are not objects or have a blank uniqueId are dropped. For
                        // example, ["x", {"uniqueId":" "}, {"uniqueId":"a"}] gives a single peer
                        // "a".
                        if (!(item is JObject peerNode))
                            continue;
                        var uid = NullIfEmpty(peerNode.Value<string>("uniqueId"));
                        if (uid == null)
                            continue;
                        list.Add(new ClusterPeerInfo
                        {
                            UniqueId = uid,
                            TerminalId = NullIfEmpty(peerNode.Value<string>("terminalId")),
                            TerminalName = NullIfEmpty(peerNode.Value<string>("terminalName")),
                            Role = peerNode.Value<string>("role") ?? "none"
                        });
                    }
                }
                peers = list;
            }

            // Missing fields get neutral values: Epoch 0, an empty ClusterId and Source, Role
            // "none", and null for the leader identifiers.
            return new LeadershipSnapshot
            {
                ClusterId = node.Value<string>("clusterId") ?? string.Empty,
                LeaderUniqueId = NullIfEmpty(node.Value<string>("leaderUniqueId")),
                LeaderTerminalId = NullIfEmpty(node.Value<string>("leaderTerminalId")),
                LeaderTerminalName = NullIfEmpty(node.Value<string>("leaderTerminalName")),
                Epoch = node.Value<long?>("epoch") ?? 0,
                Source = node.Value<string>("source") ?? string.Empty,
                Role = node.Value<string>("role") ?? "none",
                UpdatedAt = updatedAt,
                Peers = peers
            };
        }

        /// <summary>
        /// Gives the executing assembly's four-part version, or the fixed fallback when the version
        /// is null or reflection throws.
        /// </summary>
        public static string AgentVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// Blocking with GetAwaiter().GetResult() rethrows the task's own exception instead of an
        /// AggregateException. The body is read even on failure, so the error can include it.
        /// </summary>
        private JObject PostJson(string relativePath, object body)
        {
            // The path is joined as plain text to the trimmed base URL, with no further URL
            // validation. An empty base URL gives a relative URL that PostAsync rejects unless the
            // client has a BaseAddress.
            var url = _baseUrl + relativePath;
            var json = AgentJson.Serialize(body);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = _http.PostAsync(url, content, _cancellationToken).GetAwaiter().GetResult())
            {
                // The cancellation token is not passed here, so a slow body read is bounded only
                // by the client's timeout.
                var responseJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The message keeps at most 300 characters of the body, and the full body stays in
                // ResponseBody for conflict parsing.
                if (!response.IsSuccessStatusCode)
                    throw new CloudHttpException(
                        (int)response.StatusCode,
                        $"Cloud {(int)response.StatusCode} {relativePath}: {Truncate(responseJson, 300)}",
                        responseJson);
                // An empty body becomes an empty object, so lookups give null and callers'
                // fallbacks apply. A non-object body throws. Dates stay text, as the server wrote them.
                if (string.IsNullOrWhiteSpace(responseJson))
                    return new JObject();
                return AgentJson.Deserialize<JObject>(responseJson);
            }
        }

        /// <summary>
        /// Trims before testing, so "  ab " becomes "ab" and "   " or null becomes null.
        /// </summary>
        private static string NullIfEmpty(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        private static string Truncate(string s, int max)
        {
            // Null becomes empty, and longer text is cut to max characters, e.g. 1000 → 300.
            if (string.IsNullOrEmpty(s) || s.Length <= max)
                return s ?? string.Empty;
            return s.Substring(0, max);
        }

        /// <summary>
        /// An injected client stays usable by its owner after this call.
        /// </summary>
        public void Dispose()
        {
            if (_ownsHttp)
                _http.Dispose();
        }
    }

    /// <summary>
    /// Holds values after Register's fallbacks, so ApiKey and ClusterId are never null, while Name
    /// can be null when neither the reply nor the caller supplied one.
    /// </summary>
    internal sealed class RegisterCloudResult
    {
        public string ApiKey { get; set; }
        public bool IsNew { get; set; }
        public string Name { get; set; }
        public string ClusterId { get; set; }
        public LeadershipSnapshot Leadership { get; set; }
    }

    /// <summary>
    /// Counts as reported by the server, or the fallbacks chosen in SyncKiosks.
    /// </summary>
    internal sealed class SyncKiosksResult
    {
        public int KioskCount { get; set; }
        public int LinkedKioskCount { get; set; }
        public int Unlinked { get; set; }
    }

    /// <summary>
    /// Command is null when the reply carried no command object.
    /// </summary>
    internal sealed class PollCloudResult
    {
        public bool StandbyAcknowledged { get; set; }
        public CloudCommand Command { get; set; }
        public LeadershipSnapshot Leadership { get; set; }
    }

    /// <summary>
    /// Ok is false only for a 409 conflict. Leadership then holds the server's view if the conflict
    /// body carried one.
    /// </summary>
    internal sealed class ClaimLeadershipResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public LeadershipSnapshot Leadership { get; set; }
    }

    /// <summary>
    /// Type is never null, but RequestJson is null when the reply omits it.
    /// </summary>
    internal sealed class CloudCommand
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string RequestJson { get; set; }
    }

    /// <summary>
    /// Non-success HTTP result. It keeps the numeric status, with 401 and 409 exposed as flags.
    /// </summary>
    internal sealed class CloudHttpException : InvalidOperationException
    {
        /// <summary>
        /// The raw HTTP status code, e.g. 409 for a leadership conflict.
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// The full, untruncated reply text. It is an empty string when the body was null.
        /// </summary>
        public string ResponseBody { get; }

        public CloudHttpException(int statusCode, string message, string responseBody = null) : base(message)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody ?? string.Empty;
        }

        /// <summary>
        /// This flag and IsConflict are plain comparisons with the status code, so they are the
        /// only status checks that callers get ready-made.
        /// </summary>
        public bool IsUnauthorized => StatusCode == 401;

        public bool IsConflict => StatusCode == 409;
    }
}
