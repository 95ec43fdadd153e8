/*
 * Serves the leadership operations of the monitoring agent: reading the current state, accepting
 * announces from other kiosks, and claiming or clearing leadership for this kiosk. Announces are
 * checked in turn for self-leadership, epoch, cluster id, leader terminal and signature before a
 * follower or none snapshot is handed to the leadership store. A claim is accepted only from a
 * local caller, and only for this kiosk or as a clear. It goes to the cloud first when the cloud
 * is enabled, and falls back to a locally built snapshot when the cloud call throws or is not
 * configured. After a successful claim the stored state is re-read and broadcast to peers, and
 * every reply is serialized JSON with a success flag.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    sealed class LeadershipOpsHandler
    {
        private readonly AgentSettingsStore _settings;
        private readonly ClusterLeadershipStore _leadership;
        private readonly KioskRegistry _registry;
        private readonly AgentLogStore _logs;
        private readonly AgentCloudOptions _cloudOptions;

        public LeadershipOpsHandler(
            AgentSettingsStore settings,
            ClusterLeadershipStore leadership,
            KioskRegistry registry,
            AgentLogStore logs,
            AgentCloudOptions cloudOptions)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _leadership = leadership ?? throw new ArgumentNullException(nameof(leadership));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            // Only the log store may be null, and every write to it uses a null-conditional call;
            // the other dependencies throw in the constructor.
            _logs = logs;
            _cloudOptions = cloudOptions ?? throw new ArgumentNullException(nameof(cloudOptions));
        }

        public string HandleGetLeadership(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            // Ignores the request and caller and always reports success with the stored snapshot.
            return OkPayload(_leadership.Get(), "ok", true);
        }

        public string HandleAnnounceLeadership(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(requestJson))
                {
                    return Fail("пустой announce");
                }

                var req = JObject.Parse(requestJson);
                var selfId = AgentCloudOptions.EnsureUniqueId(_settings);
                var current = _leadership.Get();
                var leaderUid = NullIfEmpty(req.Value<string>("leaderUniqueId"));
                // An announce may name another kiosk as leader, or no leader, but never this
                // kiosk; only a local claim can make this kiosk the leader.
                if (!string.IsNullOrEmpty(leaderUid) && string.Equals(leaderUid, selfId, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail("announce не может назначить эту кассу лидером");
                }

                // A named leader makes this kiosk a follower, and an announce without a leader id
                // sets the role to none.
                var role = string.IsNullOrEmpty(leaderUid) ? "none" : "follower";
                // A missing epoch is read as 0 and then judged against the stored epoch by the
                // security check.
                var epoch = req.Value<long?>("epoch") ?? 0L;
                if (!AgentSecurity.IsAnnounceEpochAcceptable(current.Epoch, epoch))
                {
                    return Fail("announce: недопустимый epoch");
                }

                var cid = (req.Value<string>("clusterId") ?? string.Empty).Trim();
                var currentCid = (current.ClusterId ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(cid))
                {
                    return Fail("announce: clusterId обязателен");
                }

                // An empty stored cluster id accepts any cluster. Once one is stored, the announce
                // must carry the same one, ignoring case and surrounding spaces.
                if (!string.IsNullOrEmpty(currentCid) && !string.Equals(currentCid, cid, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail("announce: clusterId не совпадает");
                }

                if (!string.IsNullOrEmpty(leaderUid)
                    && string.IsNullOrWhiteSpace(req.Value<string>("leaderTerminalId")))
                {
                    return Fail("announce: leaderTerminalId обязателен");
                }

                var sig = req.Value<string>("sig");
                // The signature is checked over the trimmed cluster id, the leader id or an empty
                // string, and the epoch: the same three fields the broadcaster signs.
                if (!AgentSecurity.VerifyAnnounceSignature(cid, leaderUid ?? string.Empty, epoch, sig))
                {
                    _logs?.Write("leadership", "Announce отклонён: неверная подпись", null, "warn");
                    return Fail("announce: неверная подпись");
                }

                // The snapshot carries no peer list. Source defaults to local-announce when the
                // announce sent none or only spaces.
                var snap = new LeadershipSnapshot
                {
                    ClusterId = cid,
                    LeaderUniqueId = leaderUid,
                    LeaderTerminalId = NullIfEmpty(req.Value<string>("leaderTerminalId")),
                    LeaderTerminalName = NullIfEmpty(req.Value<string>("leaderTerminalName")),
                    Epoch = epoch,
                    Source = NullIfEmpty(req.Value<string>("source")) ?? "local-announce",
                    Role = role,
                    UpdatedAt = DateTime.UtcNow,
                };

                // Apply reports whether the stored state changed. The state is re-read so the
                // reply and logs show what the store kept rather than the incoming snapshot.
                var applied = _leadership.Apply(snap);
                var after = _leadership.Get();
                _logs?.Write("leadership",
                    applied
                        ? $"Announce принят: role={after.Role}, leader={after.LeaderUniqueId}, epoch={after.Epoch}"
                        : $"Announce без изменений epoch={epoch}",
                    level: "info");
                PluginContext.Log.Info("MonitoringAgent: announce received → role=" + after.Role
                    + ", leader=" + after.LeaderUniqueId + ", changed=" + applied);
                return OkPayload(after, applied ? "applied" : "ignored", success: true);
            }
            catch (Exception ex)
            {
                // Parse errors and store failures end up here and become a failure reply carrying
                // the exception text.
                return Fail(ex.Message);
            }
        }

        public string HandleClaimLeadership(string requestJson, string callerPluginName, int callerPluginModuleId)
        {
            try
            {
                // The caller check comes first, so a rejected remote claim never touches the
                // stored cluster id.
                if (!AgentSecurity.IsLocalLeadershipCaller(callerPluginName, callerPluginModuleId))
                {
                    _logs?.Write("leadership",
                        "Claim отклонён: не локальный caller " + callerPluginName + "/" + callerPluginModuleId,
                        null, "warn");
                    return Fail("claim доступен только локально");
                }

                var selfId = AgentCloudOptions.EnsureUniqueId(_settings);
                var host = HostIdentity.Capture();
                // The cluster id is resolved and stored before the request is read, so even a
                // claim that is later refused leaves it set.
                var clusterId = HostIdentity.ResolveClusterId(_settings, _registry, host);
                _leadership.SetClusterId(clusterId);

                var leaderUid = selfId;
                var clear = false;
                // Request options: clear set to true, or a leaderUniqueId that is present but
                // blank, turns the claim into a clear. A non-blank leaderUniqueId replaces this
                // kiosk's id, and a non-blank clusterId overrides the resolved one and is stored
                // too. An empty request claims leadership for this kiosk.
                if (!string.IsNullOrWhiteSpace(requestJson))
                {
                    var req = JObject.Parse(requestJson);
                    if (req["clear"] != null && req.Value<bool>("clear"))
                    {
                        clear = true;
                    }

                    var u = req.Value<string>("leaderUniqueId");
                    if (u != null)
                    {
                        if (string.IsNullOrWhiteSpace(u))
                        {
                            clear = true;
                        }
                        else
                        {
                            leaderUid = u.Trim();
                        }
                    }

                    var claimCid = req.Value<string>("clusterId");
                    if (!string.IsNullOrWhiteSpace(claimCid))
                    {
                        clusterId = claimCid.Trim();
                        _leadership.SetClusterId(clusterId);
                    }
                }

                // Clear wins over any leader id. Otherwise the named leader must be this kiosk,
                // compared ignoring case, so a claim for another kiosk is refused.
                if (clear)
                {
                    leaderUid = string.Empty;
                }
                else if (!string.Equals(leaderUid, selfId, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail("можно назначить только эту кассу или снять управление");
                }

                string cloudFail = null;
                if (_cloudOptions.Enabled)
                {
                    var apiKey = _settings.Get("apiKey", "");
                    if (string.IsNullOrEmpty(apiKey))
                    {
                        cloudFail = "нет apiKey";
                    }
                    else
                    {
                        try
                        {
                            // The next epoch is one above the stored one and never below 1: a
                            // stored 0 or a negative value gives 1, and a stored 7 gives 8.
                            var epoch = Math.Max(1L, _leadership.Get().Epoch + 1);
                            using (var cloud = new CloudAgentClient(_cloudOptions.BaseUrl))
                            {
                                var result = cloud.ClaimLeadership(selfId, apiKey, clusterId, leaderUid, epoch);
                                if (result.Leadership != null)
                                {
                                    // Leadership returned by the cloud is stored even when the
                                    // claim is not accepted, so the reply reflects the cloud's
                                    // view.
                                    _leadership.Apply(result.Leadership);
                                }

                                _logs?.Write("leadership",
                                    clear
                                        ? $"Claim clear epoch={epoch}: {result.Message}"
                                        : $"Claim leader={leaderUid} epoch={epoch}: {result.Message}",
                                    level: "info");
                                // Only an accepted cloud claim is broadcast. A rejected one
                                // returns success false with the stored state and does not fall
                                // back to a local claim.
                                if (result.Ok)
                                {
                                    var sent = BroadcastCurrent(selfId, host.TerminalId);
                                    return OkPayload(_leadership.Get(), (result.Message ?? "ok") + "; announced=" + sent, true);
                                }

                                return OkPayload(_leadership.Get(), result.Message ?? "conflict", success: false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only an exception from the cloud call leads to the local fallback,
                            // and its message is kept as the reason in the reply.
                            cloudFail = ex.Message;
                            PluginContext.Log.Warn("MonitoringAgent: cloud claim failed, fallback local: " + ex.Message);
                        }
                    }
                }
                else
                {
                    cloudFail = "cloud выключен";
                }

                // Reached when the cloud is disabled, the apiKey setting is empty, or the cloud
                // call threw.
                return ApplyLocalClaim(clear, clusterId, selfId, host, cloudFail);
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        private string ApplyLocalClaim(bool clear, string clusterId, string selfUniqueId, HostIdentity host, string cloudFailReason)
        {
            // The epoch is computed from the stored state at this point, after any cluster id
            // change, with the same floor of 1 as the cloud path.
            var epoch = Math.Max(1L, _leadership.Get().Epoch + 1);
            // Peers are discovered and kept in the snapshot, so the following broadcast and later
            // replies carry the peer list.
            var peersSnap = PeerKioskCollector.DiscoverPeersFromFront(selfUniqueId, host?.TerminalId);
            LeadershipSnapshot snap;
            if (clear)
            {
                snap = new LeadershipSnapshot
                {
                    ClusterId = clusterId ?? string.Empty,
                    LeaderUniqueId = null,
                    LeaderTerminalId = null,
                    LeaderTerminalName = null,
                    Epoch = epoch,
                    Source = "local",
                    Role = "none",
                    UpdatedAt = DateTime.UtcNow,
                    Peers = peersSnap,
                };
            }
            else
            {
                snap = new LeadershipSnapshot
                {
                    ClusterId = clusterId ?? string.Empty,
                    LeaderUniqueId = selfUniqueId,
                    LeaderTerminalId = NullIfEmpty(host?.TerminalId),
                    LeaderTerminalName = NullIfEmpty(host?.TerminalName),
                    Epoch = epoch,
                    Source = "local",
                    Role = "leader",
                    UpdatedAt = DateTime.UtcNow,
                    Peers = peersSnap,
                };
            }

            // The new snapshot is stored before broadcasting because BroadcastCurrent reads the
            // store, not this local variable.
            _leadership.Apply(snap);
            var sent = BroadcastCurrent(selfUniqueId, host?.TerminalId);
            var cloudSuffix = string.IsNullOrWhiteSpace(cloudFailReason) ? "ok" : cloudFailReason;
            // The message reads like ok_local (reason); announced=2. The reason is the cloud
            // failure text, or ok when there was none.
            var msg = (clear ? "ok_local_clear" : "ok_local") + " (" + cloudSuffix + "); announced=" + sent;
            _logs?.Write("leadership", msg + " epoch=" + epoch,level:"info");
            PluginContext.Log.Info("MonitoringAgent: " + msg);
            return OkPayload(_leadership.Get(), msg, success: true);
        }

        private int BroadcastCurrent(string selfUniqueId, string selfTerminalId)
        {
            try
            {
                var snap = _leadership.Get();
                // A broadcast failure is logged and counted as zero peers, so it never fails the
                // claim that triggered it.
                return LeadershipBroadcaster.Broadcast(snap, selfUniqueId, selfTerminalId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: broadcast failed: " + ex.Message);
                return 0;
            }
        }

        private string OkPayload(LeadershipSnapshot snap, string message, bool success)
        {
            // localFallback is true only when Source is local or local-announce, ignoring case.
            // Peers are passed as stored and may be null.
            return AgentJson.Serialize(new
            {
                success,
                message = message ?? "ok",
                clusterId = snap.ClusterId,
                leaderUniqueId = snap.LeaderUniqueId,
                leaderTerminalId = snap.LeaderTerminalId,
                leaderTerminalName = snap.LeaderTerminalName,
                epoch = snap.Epoch,
                source = snap.Source,
                role = snap.Role,
                peers = snap.Peers,
                localFallback = string.Equals(snap.Source, "local", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(snap.Source, "local-announce", StringComparison.OrdinalIgnoreCase),
            });
        }

        private static string Fail(string message)
        {
            // A null message becomes error.
            return AgentJson.Serialize(new { success = false, message = message ?? "error" });
        }

        private static string NullIfEmpty(string value)
        {
            // Null, empty and whitespace-only values all become null; other values come back
            // trimmed.
            value = (value ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }
    }

    /// <summary>Пир кластера (касса с монитор-агентом) для hub UI.</summary>
    internal sealed class ClusterPeerInfo
    {
        public string UniqueId { get; set; }
        public string TerminalId { get; set; }
        public string TerminalName { get; set; }
        public string Role { get; set; }
    }

    /// <summary>Снимок состояния лидерства на локальной кассе.</summary>
    internal sealed class LeadershipSnapshot
    {
        public string ClusterId { get; set; }
        public string LeaderUniqueId { get; set; }
        public string LeaderTerminalId { get; set; }
        public string LeaderTerminalName { get; set; }
        /// <summary>
        /// Claims set this to one above the stored value, at least 1. Announces pass it through the
        /// epoch acceptability check before it is stored.
        /// </summary>
        public long Epoch { get; set; }
        public string Source { get; set; }
        /// <summary>leader | follower | none</summary>
        public string Role { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Null on snapshots built from announces and filled by local claims. The broadcaster
        /// discovers peers itself when this is null or empty.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ClusterPeerInfo> Peers { get; set; }
    }
}
