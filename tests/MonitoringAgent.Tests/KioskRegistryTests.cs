/*
 * Runs KioskRegistry.Upsert against a database file in a per-instance temporary folder. The tests
 * check three rules: registering the same plug-in folder again under a new monitoring id keeps one
 * row, omitted fields keep their stored values while the platform is lower-cased, and a request
 * without both ids writes nothing. xUnit creates a new instance for each test, so each test gets
 * its own folder and database. Dispose removes that folder afterward.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class KioskRegistryTests : IDisposable
    {
        /// <summary>
        /// The format "N" Guid suffix gives every test instance its own folder name, so repeated or
        /// parallel tests never share a database.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly KioskRegistry _registry;

        public KioskRegistryTests()
        {
            // This creates the folder that the first two tests register as PluginPath, so the path
            // points at an existing folder.
            Directory.CreateDirectory(Path.Combine(_dir, "kiosk"));
            _registry = new KioskRegistry(AgentDatabase.BuildConnectionString(Path.Combine(_dir, "test.db")));
        }

        public void Dispose()
        {
            // Cleanup failures are swallowed so that a delete problem never fails a test whose
            // assertions passed.
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void SamePluginPathUnderNewIdKeepsOneRowWithTheNewId()
        {
            var path = Path.Combine(_dir, "kiosk");
            // Every test here passes "p" and 0 as the last two Upsert arguments. The first
            // registration of a monitoring id reports IsNew.
            Assert.True(_registry.Upsert(new RegisterKioskRequest { MonitoringId = "old-id", KioskId = "K1", PluginPath = path }, "p", 0).IsNew);

            // This call names the dll inside the same folder under a different monitoring id. The
            // assertions show the registry treats it as the same kiosk and rewrites the row's id
            // instead of adding a row.
            var second = _registry.Upsert(new RegisterKioskRequest { MonitoringId = "new-id", KioskId = "K1", PluginPath = path + "/Plugin.dll" }, "p", 0);

            Assert.False(second.IsNew);
            Assert.Equal(1, second.KioskCount);
            Assert.Equal("new-id", _registry.ListAll().Single().MonitoringId);
        }

        [Fact]
        public void BlankPathPlatformAndEndpointsKeepStoredValues()
        {
            var path = Path.Combine(_dir, "kiosk");
            _registry.Upsert(new RegisterKioskRequest
            {
                MonitoringId = "m1", KioskId = "K1", Name = "One", PluginPath = path, UiPlatform = "Android",
                SspBaseUrl = "http://127.0.0.1:6400", TcpPort = 7001
            }, "p", 0);

            // This call omits PluginPath, SspBaseUrl and TcpPort and sends "tv". The row keeps the
            // stored path, the endpoints and the platform "android", which also shows the first
            // value "Android" was stored lower-cased.
            _registry.Upsert(new RegisterKioskRequest { MonitoringId = "m1", KioskId = "K1", Name = "Renamed", UiPlatform = "tv" }, "p", 0);

            var row = _registry.TryGet("m1");
            Assert.Equal("Renamed", row.Name);
            Assert.Equal(path, row.PluginPath);
            Assert.Equal("android", row.UiPlatform);
            Assert.Equal("http://127.0.0.1:6400", row.Endpoints.SspBaseUrl);
            Assert.Equal(7001, row.Endpoints.TcpPort);
        }

        [Fact]
        public void MissingIdsFailWithoutWriting()
        {
            Assert.False(_registry.Upsert(new RegisterKioskRequest { KioskId = "K1" }, "p", 0).Success);
            Assert.False(_registry.Upsert(new RegisterKioskRequest { MonitoringId = "m1" }, "p", 0).Success);
            Assert.False(_registry.Upsert(null, "p", 0).Success);
            // Count and Revision both stay 0, which proves that none of the three rejected calls,
            // including the null request, touched storage.
            Assert.Equal(0, _registry.Count);
            Assert.Equal(0, _registry.Revision);
        }
    }
}
