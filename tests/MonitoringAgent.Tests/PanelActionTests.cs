/*
 * Checks the panel-facing kiosk methods for a kiosk held by this terminal. The first test starts a
 * kiosk and registers it, then finds it in the enterprise list as a local row named after this
 * terminal. It then probes status, sets and clears a manual block, requests a reboot and removes
 * the kiosk. The second test checks that the notification switch persists.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    /// <summary>The host methods the panel calls for a kiosk of this terminal.</summary>
    public class PanelActionTests
    {
        [Fact]
        public void ActionsOnALocalKioskRunOnThisTerminal()
        {
            using (var host = new TestHost())
            using (var kiosk = TestHost.StartKiosk())
            {
                var mid = host.RegisterKiosk("K-panel", kiosk);
                var row = host.Agent.CollectEnterpriseKiosks().Kiosks.Single(k => k.MonitoringId == mid);
                Assert.True(row.Local);
                Assert.Equal("Касса 1", row.SourceTerminalName);

                Assert.True(host.Agent.GetDeviceStatusForKiosk(row).Kiosks.Single().UiUp);
                // With probe: false, UiUp comes back null instead of a checked true or false.
                Assert.Null(host.Agent.GetDeviceStatusForKiosk(row, probe: false).Kiosks.Single().UiUp);
                Assert.True(host.Agent.SetManualBlockForKiosk(row, true, "panel").ManualBlocked);
                Assert.True(host.Agent.GetBlockStatusForKiosk(row).Blocked);
                Assert.False(host.Agent.SetManualBlockForKiosk(row, false).Blocked);
                Assert.True(host.Agent.RequestRebootForKiosk(row, 25).Success);
                Assert.StartsWith("agent-t-11111111111111111111111111111111", host.Agent.UniqueId);

                Assert.True(host.Agent.TryRemoveKiosk(row));
                Assert.DoesNotContain(host.Agent.ListLocalKiosks(), k => k.MonitoringId == mid);
            }
        }

        [Fact]
        public void NotificationSwitchIsKeptAcrossRestarts()
        {
            // The first host only writes the switch and is then disposed. A second TestHost reads
            // the switch back, so the value must outlive the host instance.
            using (var host = new TestHost())
                host.Agent.SetNotifyIikoEnabled(false);
            using (var host = new TestHost())
            {
                Assert.False(host.Agent.IsNotifyIikoEnabled());
                host.Agent.SetNotifyIikoEnabled(true);
                Assert.True(host.Agent.IsNotifyIikoEnabled());
            }
        }
    }
}
