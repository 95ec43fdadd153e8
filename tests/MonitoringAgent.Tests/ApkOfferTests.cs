/*
 * Tests the agent's APK offer, which is either a package dropped into ApkOfferStore.DirectoryPath
 * or one published through ApkOfferRuntime, and tests ApkLocalServer, which hands a file only to
 * requests that carry its token. EnsureApkOffer is called through the test host and answers with
 * the offer's SHA-256 and a download URL, or with no_apk. The first test shares the store
 * directory with the agent, so it empties it before starting and again when it finishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Brarovo.Front.Api.MonitoringAgent.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitoringAgent.Tests
{
    public class ApkOfferTests
    {
        /// <summary>
        /// Deletes only the files, not the directory or any subfolders. A store directory that does
        /// not exist counts as already empty.
        /// </summary>
        private static void ClearStore()
        {
            if (!Directory.Exists(ApkOfferStore.DirectoryPath))
                return;
            foreach (var file in Directory.GetFiles(ApkOfferStore.DirectoryPath))
                File.Delete(file);
        }

        [Fact]
        public void EnsureApkOfferAnswersTheServedApkOrNoApk()
        {
            using (var host = new TestHost())
            {
                // With the store empty, the first call for version 1.0.0 must answer no_apk.
                ClearStore();
                Assert.Equal("no_apk", JObject.Parse(host.Call("EnsureApkOffer", "{\"currentVersion\":\"1.0.0\"}")).Value<string>("message"));
                // The same call made as another plug-in and module id must fail, whatever the
                // store holds.
                Assert.False(JObject.Parse(host.Call("EnsureApkOffer", "{}", "Other.Plugin", 4)).Value<bool>("success"));

                Directory.CreateDirectory(ApkOfferStore.DirectoryPath);
                var apk = Path.Combine(ApkOfferStore.DirectoryPath, "kiosk-2.0.apk");
                // These are 100 ASCII bytes, and the download below must return exactly this text,
                // so a served file that is cut short or re-encoded fails the test.
                var bytes = new string('a', 100);
                File.WriteAllText(apk, bytes);
                try
                {
                    var offer = JObject.Parse(host.Call("EnsureApkOffer", "{\"currentVersion\":\"1.0.0\"}"));
                    Assert.True(offer.Value<bool>("success"), offer.ToString());
                    // The hashes are compared ignoring case, so the offer may report its hex in
                    // either case.
                    Assert.Equal(ApkOfferStore.ComputeSha256Hex(apk), offer.Value<string>("sha256"), StringComparer.OrdinalIgnoreCase);
                    using (var web = new WebClient())
                        Assert.Equal(bytes, web.DownloadString(offer.Value<string>("url")));

                    // A published APK stays the offer though its file is older than the dropped one.
                    File.SetLastWriteTimeUtc(apk, DateTime.UtcNow.AddMinutes(-1));
                    // The published file is dated a day back, which is older than the dropped APK
                    // at one minute. It is deleted right after Publish, yet the next offer must
                    // still report the published hash.
                    var published = Path.GetTempFileName();
                    File.WriteAllText(published, new string('b', 100));
                    File.SetLastWriteTimeUtc(published, DateTime.UtcNow.AddDays(-1));
                    var sha = ApkOfferStore.ComputeSha256Hex(published);
                    ApkOfferRuntime.Publish(published, sha, "2.1");
                    File.Delete(published);
                    Assert.Equal(sha, JObject.Parse(host.Call("EnsureApkOffer", "{}")).Value<string>("sha256"));

                    // With the package gone its URL is no longer offered.
                    ClearStore();
                    Assert.Equal("no_apk", JObject.Parse(host.Call("EnsureApkOffer", "{}")).Value<string>("message"));
                    // Clearing the directory must also reset the runtime's public URL, not only
                    // change the reply message.
                    Assert.Null(ApkOfferRuntime.PublicUrl);
                }
                finally
                {
                    ClearStore();
                    // Runs a final call after clearing, so the agent re-reads the empty store and
                    // drops its offer before the host is disposed.
                    host.Call("EnsureApkOffer", "{}");
                }
            }
        }

        [Fact]
        public void ApkServerServesOnlyWithItsToken()
        {
            var apk = Path.GetTempFileName();
            File.WriteAllText(apk, "apk");
            using (var server = new ApkLocalServer(apk, "abc123", "secret-token", null))
            {
                var started = 0;
                // The test expects exactly one DownloadStarted, so the refused request below must
                // not raise it.
                server.DownloadStarted += () => started++;
                server.Start();
                using (var web = new WebClient())
                {
                    // Swapping the URL's token for another must give 403. WebClient throws a
                    // WebException for that status, and its Response carries the code.
                    var wrong = Assert.Throws<WebException>(() => web.DownloadString(server.PublicUrl.Replace("secret-token", "guess")));
                    Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)wrong.Response).StatusCode);
                    // A zero timeout only checks the current state: a refused request must not
                    // count as a download.
                    Assert.False(server.WaitUntilDownloaded(TimeSpan.Zero));

                    Assert.Equal("apk", web.DownloadString(server.PublicUrl));
                    // The server returns the hash it was constructed with, unchanged, in the
                    // X-Apk-Sha256 header.
                    Assert.Equal("abc123", web.ResponseHeaders["X-Apk-Sha256"]);
                }

                // After the one authorised download, the flag must be set within five seconds.
                Assert.True(server.WaitUntilDownloaded(TimeSpan.FromSeconds(5)));
                Assert.Equal(1, started);
            }

            File.Delete(apk);
        }
    }
}
