/*
 * Checks that LogArchiveCollector.CollectToday keeps logs apart when several plug-in roots share
 * the same last folder name. The roots a/Kiosk, b/Kiosk and c/Kiosk each get a Logs/app.log. The
 * test then reads the zip back and collects the folder that sits directly above each app.log
 * entry.
 */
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
                    var folders = archive.Entries.Where(e => e.Name == "app.log")
                        .Select(e => e.FullName.Split('/').Reverse().Skip(1).First()).OrderBy(n => n).ToList();
                    Assert.Equal(new[] { "Kiosk", "Kiosk_1", "Kiosk_2" }, folders);
                }
            }
            finally
            {
                // finally removes the temporary tree even when an assertion throws.
                Directory.Delete(root, true);
            }
        }
    }
}
