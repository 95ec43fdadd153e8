/*
 * Checks the plug-in lifecycle inside TestHost and the caller check on RegisterKiosk. Creating a
 * host loads the plug-in, which registers its operations and one button and prints a start line,
 * and disposing the host removes them all. RegisterKiosk accepts the default caller, lists the
 * kiosk with this terminal's id, and refuses a call from Other.Plugin.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void HostCreatesPluginWhichRegistersOperationsAndButtonAndDisposeRemovesThem()
        {
            var host = new TestHost();
            // 13 is the exact number of operations the plug-in registers, so adding or removing an
            // operation changes this assertion.
            Assert.Equal(13, host.Operations.OperationCount);
            Assert.Single(host.Operations.ButtonCaptions);
            Assert.Contains("MonitoringAgent: started.", host.Output.ToString());

            host.Dispose();
            Assert.Equal(0, host.Operations.OperationCount);
            Assert.Empty(host.Operations.ButtonCaptions);
        }

        [Fact]
        public void RegisterKioskFromKioskPluginThenListKiosksShowsIt()
        {
            using (var host = new TestHost())
            {
                var mid = Guid.NewGuid().ToString("N");
                var reply = JObject.Parse(host.Call("RegisterKiosk",
                    "{\"monitoringId\":\"" + mid + "\",\"kioskId\":\"K-" + mid + "\",\"name\":\"Киоск\",\"tcpPort\":7001}"));
                Assert.True(reply.Value<bool>("success"));
                Assert.True(reply.Value<bool>("isNew"));

                var list = JObject.Parse(host.Call("ListKiosks", "{}"));
                // The listing returns the monitoring id upper-cased, so the test compares it with
                // the upper-case form of the Guid it sent.
                Assert.Contains(list["kiosks"], k => k.Value<string>("monitoringId") == mid.ToUpperInvariant()
                                                     && k.Value<string>("kioskId") == "K-" + mid);
                Assert.Equal("11111111-1111-1111-1111-111111111111", list.Value<string>("terminalId"));
            }
        }

        [Fact]
        public void RegisterKioskFromAnotherPluginIsRefused()
        {
            using (var host = new TestHost())
            {
                // The extra arguments make the call come from Other.Plugin. The refusal comes back
                // as success false rather than as an exception.
                var reply = JObject.Parse(host.Call("RegisterKiosk", "{\"monitoringId\":\"m\",\"kioskId\":\"k\"}", "Other.Plugin", 5));
                Assert.False(reply.Value<bool>("success"));
            }
        }
    }
}
