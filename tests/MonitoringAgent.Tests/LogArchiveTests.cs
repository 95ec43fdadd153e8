using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class LogArchiveTests
    {
        [Fact]
        public void PluginFoldersWithTheSameNameGetDistinctArchiveFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
            var roots = new[] { "a", "b", "c" }.Select(p => Path.Combine(root, p, "Kiosk")).ToList();
            foreach (var plugin in roots)
            {
                Directory.CreateDirectory(Path.Combine(plugin, "Logs"));
                File.WriteAllText(Path.Combine(plugin, "Logs", "app.log"), plugin);
            }

            try
            {
                var result = LogArchiveCollector.CollectToday(roots);
                using (var archive = new ZipArchive(new MemoryStream(result.ZipBytes)))
                {
                    var logs = archive.Entries.Where(e => e.Name == "app.log").Select(e => e.FullName).OrderBy(n => n).ToList();
                    Assert.Equal(new[]
                    {
                        "iikokioskplugin-logs/Kiosk/app.log",
                        "iikokioskplugin-logs/Kiosk_1/app.log",
                        "iikokioskplugin-logs/Kiosk_2/app.log"
                    }, logs);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
