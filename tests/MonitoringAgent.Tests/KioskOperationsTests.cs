using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class KioskOperationsTests
    {
        [Fact]
        public void DeviceStatusProbesKioskAndReportsItDownWhenSilent()
        {
            using (var host = new TestHost())
            using (var kiosk = TestHost.StartKiosk())
            {
                var mid = host.RegisterKiosk("K-dev", kiosk);

                // By default the agent probes the kiosk: the row must show tcpUp and uiUp true,
                // and the services list must show ssp as up.
                var up = host.CallAsAgent("DeviceStatus", new { monitoringId = mid });
                var row = up["kiosks"].Single();
                Assert.True(row.Value<bool>("tcpUp"));
                Assert.True(row.Value<bool>("uiUp"));
                Assert.Contains(up["services"], s => s.Value<string>("id") == "ssp" && s.Value<bool?>("up") == true);

                // With probe false, tcpUp and uiUp stay null rather than false, so "not checked"
                // can be told apart from "down".
                var unprobed = host.CallAsAgent("DeviceStatus", new { monitoringId = mid, probe = false })["kiosks"].Single();
                Assert.Null(unprobed.Value<bool?>("tcpUp"));
                Assert.Null(unprobed.Value<bool?>("uiUp"));

                kiosk.GoSilent();
                var down = host.CallAsAgent("DeviceStatus", new { monitoringId = mid })["kiosks"].Single();
                Assert.False(down.Value<bool>("tcpUp"));
                Assert.False(down.Value<bool>("uiUp"));
            }
        }

        [Fact]
        public void DeviceStatusRefusesNonAgentAndUnknownKiosk()
        {
            using (var host = new TestHost())
            {
                // Call's default caller is not the agent's plug-in, so the request is refused.
                Assert.False(JObject.Parse(host.Call("DeviceStatus", "{}")).Value<bool>("success"));
                Assert.False(host.CallAsAgent("DeviceStatus", new { monitoringId = "missing" }).Value<bool>("success"));
                // Malformed JSON from the right caller must come back as a failed reply.
                Assert.False(JObject.Parse(host.Call("DeviceStatus", "{bad", TestHost.AgentPlugin, TestHost.AgentModuleId)).Value<bool>("success"));
            }
        }

        [Fact]
        public void ManualBlockAndIncidentBlockGoThroughKioskSsp()
        {
            using (var host = new TestHost())
            using (var kiosk = TestHost.StartKiosk())
            {
                var mid = host.RegisterKiosk("K-block", kiosk);

                // The block goes to the kiosk's SSP. A status request with the matching kioskId
                // must then show it as blocked.
                var blocked = host.CallAsAgent("SetKioskManualBlock", new { monitoringId = mid, blocked = true, message = "by test" });
                Assert.True(blocked.Value<bool>("manualBlocked"));
                Assert.True(host.CallAsAgent("GetKioskBlockStatus", new { monitoringId = mid, kioskId = "K-block" }).Value<bool>("blocked"));

                var free = host.CallAsAgent("SetKioskManualBlock", new { monitoringId = mid, blocked = false });
                Assert.True(free.Value<bool>("success"));
                Assert.False(free.Value<bool>("blocked"));

                kiosk.RaiseIncident("paper");
                var incident = host.CallAsAgent("GetKioskBlockStatus", new { monitoringId = mid });
                Assert.True(incident.Value<bool>("incidentBlocked"));
                Assert.False(incident.Value<bool>("manualBlocked"));
                // The summary is the check's title and its message joined by a colon and a space.
                Assert.Equal("Инцидент: paper", incident.Value<string>("summary"));

                // Unblocking keeps the incident only when asked to.
                Assert.True(host.CallAsAgent("SetKioskManualBlock", new { monitoringId = mid, blocked = false, clearIncident = false }).Value<bool>("incidentBlocked"));
                Assert.False(host.CallAsAgent("SetKioskManualBlock", new { monitoringId = mid, blocked = false }).Value<bool>("incidentBlocked"));
            }
        }

        [Fact]
        public void BlockErrorsComeBackAsFailedStatus()
        {
            using (var host = new TestHost())
            {
                // Nothing answers for this kiosk. The exact message texts below are asserted, so
                // changing any wording breaks them.
                var mid = host.RegisterKiosk("K-unreach");
                Assert.False(JObject.Parse(host.Call("GetKioskBlockStatus", AgentJsonOf(new { monitoringId = mid }))).Value<bool>("success"));
                Assert.False(host.CallAsAgent("GetKioskBlockStatus", new { monitoringId = mid }).Value<bool>("success"));
                // The kioskId given in a request must match the one stored in the registry for
                // that monitoringId.
                Assert.Equal("kioskId не совпадает с реестром.", host.CallAsAgent("GetKioskBlockStatus", new { monitoringId = mid, kioskId = "other" }).Value<string>("message"));
                Assert.Equal("Не указан monitoringId.", host.CallAsAgent("SetKioskManualBlock", new { blocked = true }).Value<string>("message"));
                Assert.Equal("Некорректный JSON запроса.", JObject.Parse(host.Call("GetKioskBlockStatus", "{bad", TestHost.AgentPlugin, TestHost.AgentModuleId)).Value<string>("message"));
            }
        }

        [Fact]
        public void RemoveKioskRemovesOnlyKnownIdsForTheAgent()
        {
            using (var host = new TestHost())
            {
                var mid = host.RegisterKiosk("K-rm");
                // A non-agent caller is refused. After that, the first removal by the agent
                // succeeds, and the second fails because the id is already gone.
                Assert.False(JObject.Parse(host.Call("RemoveKiosk", AgentJsonOf(new { monitoringId = mid }))).Value<bool>("success"));
                Assert.True(host.CallAsAgent("RemoveKiosk", new { monitoringId = mid }).Value<bool>("success"));
                Assert.False(host.CallAsAgent("RemoveKiosk", new { monitoringId = mid }).Value<bool>("success"));
                Assert.Null(host.Agent.TryGetLocalKiosk(mid));
            }
        }

        [Fact]
        public void RebootTerminalSchedulesRebootForTheAgentOnly()
        {
            using (var host = new TestHost())
            {
                var reply = host.CallAsAgent("RebootTerminal", new { delaySeconds = 30, reason = "test" });
                Assert.True(reply.Value<bool>("success"));
                // The reply must echo the requested delay.
                Assert.Equal(30, reply.Value<int>("delaySeconds"));
                Assert.False(JObject.Parse(host.Call("RebootTerminal", "{}")).Value<bool>("success"));
            }
        }

        [Fact]
        public void ReportAlertStoresNotifiesAndListIncidentsFilters()
        {
            using (var host = new TestHost())
            {
                // The unique kiosk id ensures the kioskId filter only sees alerts from this run.
                var kioskId = "K-" + Guid.NewGuid().ToString("N");
                var warn = JObject.Parse(host.Call("ReportAlert", AgentJsonOf(new { eventType = "printer", severity = "warn", message = "no paper", kioskId, kioskName = "Hall" })));
                Assert.True(warn.Value<bool>("stored"));
                Assert.True(warn.Value<bool>("notified"));
                // A warn alert is stored and notified, and the notice in the host output spells
                // the severity as "warning".
                Assert.Contains("NOTIFY [warning] Hall", host.Output.ToString());

                // An info alert is stored but not notified. It is sent as inactive, with a fixed
                // far-future time.
                var info = JObject.Parse(host.Call("ReportAlert", AgentJsonOf(new { eventType = "beat", severity = "info", message = "ok", kioskId, active = false, at = "2999-01-01T00:00:00.0000000+00:00" })));
                Assert.True(info.Value<bool>("stored"));
                Assert.False(info.Value<bool>("notified"));

                // With notifications off, even an error alert is not notified. The finally block
                // switches them back on even if the assertion fails.
                host.Agent.SetNotifyIikoEnabled(false);
                try
                {
                    // This alert names only a monitoringId, with no kioskId.
                    Assert.False(JObject.Parse(host.Call("ReportAlert", AgentJsonOf(new { severity = "error", message = "silent", monitoringId = "mid-" + kioskId }))).Value<bool>("notified"));
                }
                finally
                {
                    host.Agent.SetNotifyIikoEnabled(true);
                }

                var byKiosk = host.CallAsAgent("ListIncidents", new { kioskId })["incidents"];
                // beat comes before printer because its far-future time sorts first, and its "at"
                // string must come back exactly as it was sent.
                Assert.Equal(new[] { "beat", "printer" }, byKiosk.Select(i => i.Value<string>("eventType")));
                Assert.Equal("2999-01-01T00:00:00.0000000+00:00", byKiosk[0].Value<string>("at"));
                Assert.Single(host.CallAsAgent("ListIncidents", new { kioskId, limit = 1 })["incidents"]);
                // activeOnly drops beat, which was sent with active false. printer was sent with
                // no active flag and still counts as active.
                Assert.Equal("printer", host.CallAsAgent("ListIncidents", new { kioskId, activeOnly = true })["incidents"].Single().Value<string>("eventType"));
                // Filtering by monitoringId finds the alert that named only a monitoringId.
                Assert.Equal("silent", host.CallAsAgent("ListIncidents", new { monitoringId = "mid-" + kioskId })["incidents"].Single().Value<string>("message"));
            }
        }

        [Fact]
        public void ReportAlertAndListIncidentsRefuseWrongCallersAndEmptyAlerts()
        {
            using (var host = new TestHost())
            {
                // The first three refusals are: another plug-in; a message of only whitespace; and
                // malformed JSON. The last refusal is ListIncidents from Call's default caller, a
                // caller that may report alerts but not list them.
                Assert.False(JObject.Parse(host.Call("ReportAlert", "{\"message\":\"x\"}", "Other.Plugin", 1)).Value<bool>("success"));
                Assert.False(JObject.Parse(host.Call("ReportAlert", "{\"message\":\" \"}")).Value<bool>("success"));
                Assert.False(JObject.Parse(host.Call("ReportAlert", "{bad")).Value<bool>("success"));
                Assert.False(JObject.Parse(host.Call("ListIncidents", "{}")).Value<bool>("success"));
            }
        }

        [Fact]
        public void LivenessSeesRunningAndSilentKiosksAndPruneDropsOnlyGhosts()
        {
            var gone = Path.Combine(Path.GetTempPath(), "kiosk-gone-" + Guid.NewGuid().ToString("N"));
            var kept = Path.Combine(Path.GetTempPath(), "kiosk-kept-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(gone);
            Directory.CreateDirectory(kept);
            using (var host = new TestHost())
            using (var kiosk = TestHost.StartKiosk())
            {
                var alive = host.RegisterKiosk("K-alive", kiosk, kept);
                var ghost = host.RegisterKiosk("K-ghost", pluginPath: gone);
                // This kiosk's folder is created only after registration and no kiosk answers for
                // it. Prune must still keep it because its folder exists.
                var deadButInstalled = host.RegisterKiosk("K-dead", pluginPath: kept + "-other");
                Directory.CreateDirectory(kept + "-other");
                // The ghost's plug-in folder is deleted after registration, so only its path is
                // missing.
                Directory.Delete(gone);

                Assert.True(host.Agent.ProbeLocalKiosk(alive).Alive);
                Assert.False(host.Agent.ProbeLocalKiosk(ghost).Alive);
                // An unknown monitoringId must give a result that is not Alive, without an
                // exception.
                Assert.False(host.Agent.ProbeLocalKiosk("unknown").Alive);

                // The check is at least one because the registry may hold other stale entries. The
                // ghost must go, while both entries whose folders exist stay.
                Assert.True(host.Agent.PruneStaleLocalKiosks() >= 1);
                Assert.Null(host.Agent.TryGetLocalKiosk(ghost));
                Assert.NotNull(host.Agent.TryGetLocalKiosk(alive));
                Assert.NotNull(host.Agent.TryGetLocalKiosk(deadButInstalled));

                kiosk.GoSilent();
                Assert.False(host.Agent.ProbeLocalKiosk(alive).Alive);
                // Removes the entries that are left; the ghost was already pruned.
                host.Agent.TryRemoveLocalKiosk(alive);
                host.Agent.TryRemoveLocalKiosk(deadButInstalled);
            }

            Directory.Delete(kept);
            Directory.Delete(kept + "-other");
        }

        private static string AgentJsonOf(object value)
        {
            // Builds the raw request JSON for Call with the agent's own AgentJson serializer.
            return Brarovo.Front.Api.MonitoringAgent.Core.AgentJson.Serialize(value);
        }
    }
}
