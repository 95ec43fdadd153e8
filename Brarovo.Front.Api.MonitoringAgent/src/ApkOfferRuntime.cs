/*
 * Keeps one process-wide APK offer: a running ApkLocalServer and the ApkOfferMeta describing it,
 * both guarded by Gate. Publish, TryRestore and EnsureForAdmin get metadata from ApkOfferStore and
 * go through RestartLocked, which replaces the server, starts it and saves the resulting URL, port
 * and token. WaitUntilDownloaded and ResignalAndroidTargets read a snapshot under the lock and
 * then work outside it; ResignalAndroidTargets pushes the current URL to registered Android
 * kiosks. DownloadStarted relays the server event of the same name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Текущий APK для адм→киоск обновлений (один HTTP-сервер, пока время жизни процесса).</summary>
    internal static class ApkOfferRuntime
    {
        private static readonly object Gate = new object();
        private static ApkLocalServer _server;
        private static ApkOfferMeta _meta;

        /// <summary>Состояние опубликованного APK; null, если оффера нет.</summary>
        public static ApkOfferMeta CurrentMeta
        {
            get
            {
                lock (Gate)
                    return _meta;
            }
        }

        public static string PublicUrl
        {
            get
            {
                lock (Gate)
                {
                    return _meta?.PublicUrl;
                }
            }
        }

        /// <summary>Apk-offer push для Android OTA — только LAN (не 127.0.0.1).</summary>
        public static bool IsLanReachable
        {
            get
            {
                lock (Gate)
                {
                    return _server != null && _server.IsLanReachable;
                }
            }
        }

        public static event Action DownloadStarted;

        public static ApkOfferMeta Publish(string sourceApkPath, string sha256Hex, string version)
        {
            lock (Gate)
            {
                var meta = ApkOfferStore.SaveFrom(sourceApkPath, sha256Hex, version);
                // keepToken keeps the stored token if there is one, so a URL already handed out
                // stays valid when the same host and port bind again.
                RestartLocked(meta, keepToken: true);
                return _meta;
            }
        }

        public static bool TryRestore()
        {
            lock (Gate)
            {
                // A dropped APK takes precedence over saved metadata.
                var meta = ApkOfferStore.TrySyncFromDroppedApk() ?? ApkOfferStore.TryLoadMeta();
                if (meta == null || !System.IO.File.Exists(ApkOfferStore.ApkPath))
                    return false;
                if (string.IsNullOrWhiteSpace(meta.Sha256))
                    return false;
                // Metadata without a token gets a fresh one, which RestartLocked then keeps and
                // writes back.
                if (string.IsNullOrWhiteSpace(meta.Token))
                    meta.Token = Guid.NewGuid().ToString("N");
                try
                {
                    RestartLocked(meta, keepToken: true);
                    // A server bound only to loopback keeps running, yet this reports false
                    // because other devices cannot reach it.
                    return _server != null && _server.IsLanReachable;
                }
                catch (Exception ex)
                {
                    try { PluginContext.Log.Warn("MonitoringAgent: apk-offer restore: " + ex.Message); } catch { }
                    return false;
                }
            }
        }

        public static EnsureApkOfferResponse EnsureForAdmin(string currentVersion)
        {
            lock (Gate)
            {
                // The old server is stopped before the package check, so a no_apk result leaves
                // nothing serving and no URL to offer.
                try { _server?.Dispose(); } catch { }
                _server = null;
                _meta = null;

                // Unlike TryRestore, saved metadata alone is not enough here; only the result of
                // TrySyncFromDroppedApk counts.
                var meta = ApkOfferStore.TrySyncFromDroppedApk();
                if (meta == null || string.IsNullOrWhiteSpace(meta.Sha256) ||
                    !System.IO.File.Exists(ApkOfferStore.ApkPath))
                    return EnsureApkOfferResponse.Fail("no_apk");

                try
                {
                    if (string.IsNullOrWhiteSpace(meta.Token))
                        meta.Token = Guid.NewGuid().ToString("N");
                    RestartLocked(meta, keepToken: true);
                    meta = _meta;
                    // A loopback-only bind is reported as http_failed, but the server is left
                    // running.
                    if (meta == null || _server == null || !_server.IsLanReachable || string.IsNullOrWhiteSpace(meta.PublicUrl))
                        return EnsureApkOfferResponse.Fail("http_failed");
                    return EnsureApkOfferResponse.Ok("ok", meta.PublicUrl, meta.Sha256, meta.Version);
                }
                catch (Exception ex)
                {
                    try { PluginContext.Log.Warn("MonitoringAgent: EnsureApkOffer: " + ex.Message); } catch { }
                    return EnsureApkOfferResponse.Fail("http_failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Compares major.minor.patch numerically; an unparseable version on either side counts as
        /// newer, and equal versions do not. Example: 1.10.0 against 1.9.3 is decided at the minor
        /// part, 10 &gt; 9, so the result is true.
        /// </summary>
        public static bool IsNewerThan(string remoteVersion, string localVersion)
        {
            int[] r = ParseSemver(remoteVersion);
            int[] l = ParseSemver(localVersion);
            if (r == null) return true;
            if (l == null) return true;
            for (int i = 0; i < 3; i++)
            {
                if (r[i] > l[i]) return true;
                if (r[i] < l[i]) return false;
            }
            return false;
        }

        private static int[] ParseSemver(string v)
        {
            // Anchored only at the start, so suffixes are ignored: 2.3.4-beta parses as [2,3,4],
            // while 2.3 or v2.3.4 gives null.
            var m = Regex.Match((v ?? "").Trim(), @"^(\d+)\.(\d+)\.(\d+)");
            if (!m.Success) return null;
            return new[]
            {
                int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        public static bool WaitUntilDownloaded(TimeSpan timeout)
        {
            ApkLocalServer server;
            // The wait runs outside the lock, so it does not block Publish or other calls for the
            // whole timeout.
            lock (Gate) server = _server;
            return server != null && server.WaitUntilDownloaded(timeout);
        }

        /// <summary>После смены URL/токена — оповестить уже зарегистрированные Android-киоски (heartbeat не ждём).</summary>
        public static int ResignalAndroidTargets(KioskRegistry registry)
        {
            ApkOfferMeta meta;
            string url;
            lock (Gate)
            {
                meta = _meta;
                url = meta?.PublicUrl;
            }
            if (meta == null || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(meta.Sha256))
                return 0;
            if (registry == null) return 0;

            // The first non-empty SSP base URL among registered kiosks is the fallback for kiosks
            // without one; if none has one, a local default is used.
            string sspBase = "";
            foreach (var snap in registry.ListAll())
            {
                var b = (snap.Endpoints?.SspBaseUrl ?? "").Trim().TrimEnd('/');
                if (b.Length > 0)
                {
                    sspBase = b;
                    break;
                }
            }
            if (sspBase.Length == 0) sspBase = "http://127.0.0.1:6400";

            int n = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var snap in registry.ListAll())
            {
                var kioskId = (snap.KioskId ?? "").Trim();
                // Each kiosk id is offered at most once, compared case-insensitively, and only
                // kiosks whose install profile needs APK distribution are offered.
                if (kioskId.Length == 0 || !seen.Add(kioskId)) continue;
                if (!ApkOfferPolicy.NeedsApkDistribution(KioskInstallProfile.TryLoad(snap.PluginPath)))
                    continue;
                var b = (snap.Endpoints?.SspBaseUrl ?? "").Trim().TrimEnd('/');
                if (b.Length == 0) b = sspBase;
                // Only offers reporting Success add to the returned count.
                var r = KioskApkUpdateClient.Offer(b, kioskId, url, meta.Sha256, meta.Version, 15000);
                if (r.Success) n++;
            }
            return n;
        }

        /// <summary>
        /// Caller must hold Gate. The old server is disposed first so the preferred port is free.
        /// If Start throws, _server and _meta stay null.
        /// </summary>
        private static void RestartLocked(ApkOfferMeta seed, bool keepToken)
        {
            try { _server?.Dispose(); } catch { }
            _server = null;
            _meta = null;

            // The seed's own token is reused when keepToken is set and it has one; otherwise a new
            // one is generated.
            var token = keepToken && !string.IsNullOrWhiteSpace(seed.Token) ? seed.Token.Trim() : Guid.NewGuid().ToString("N");
            // The seed's port is requested again so the URL can stay the same; ApkLocalServer
            // falls back to a free port if it is taken.
            var server = new ApkLocalServer(ApkOfferStore.ApkPath, seed.Sha256, token, seed.Port > 0 ? (int?)seed.Port : null);
            // Forwards to the static DownloadStarted, reading it at raise time and swallowing
            // subscriber exceptions.
            server.DownloadStarted += () =>
            {
                try { var h = DownloadStarted; if (h != null) h(); } catch { }
            };
            server.Start();

            // The seed is updated with what the server actually bound and saved before it is
            // published, so the stored metadata matches the live URL.
            seed.Token = server.Token;
            seed.Port = server.BoundPort;
            seed.PublicUrl = server.PublicUrl;
            seed.UpdatedAtUtc = DateTime.UtcNow.ToString("o");
            ApkOfferStore.WriteMeta(seed);

            _meta = seed;
            _server = server;
        }
    }
}
