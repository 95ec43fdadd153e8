/*
 * Serves one APK file over a short-lived HTTP endpoint that devices on the LAN fetch with a token.
 * Start picks a LAN IPv4 address through TryGetLanIpv4 and PickLanIpv4, then chooses or finds a
 * port. It binds through TryBind and Bind with fallbacks and runs ListenLoop on a background
 * thread that passes each request to Handle. Handle checks method, path and token, raises
 * DownloadStarted once, sends the file with its SHA-256 header and signals the event that
 * WaitUntilDownloaded waits on. Dispose stops the loop and releases the listener and the event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Локальный HTTP (только на время передачи указанного APK).</summary>
    internal sealed class ApkLocalServer : IDisposable
    {
        private readonly string _apkPath;
        private readonly string _token;
        private readonly string _sha256Hex;
        /// <summary>
        /// Stays 0 until the first authorized GET; Handle flips it to 1 with Interlocked.Exchange,
        /// so DownloadStarted fires at most once.
        /// </summary>
        private int _downloadStartedFlag;
        /// <summary>
        /// Not readonly: ReplaceListener swaps in a fresh instance after each failed bind attempt.
        /// </summary>
        private HttpListener _listener = new HttpListener();
        /// <summary>
        /// Set after the first complete response and never reset, so later WaitUntilDownloaded
        /// calls return at once.
        /// </summary>
        private readonly ManualResetEventSlim _downloaded = new ManualResetEventSlim(false);

        /// <summary>Один раз при первом GET /update/apk (до отдачи байт).</summary>
        public event Action DownloadStarted;
        private Thread _thread;
        /// <summary>
        /// Volatile because Dispose clears it on another thread while ListenLoop reads it.
        /// </summary>
        private volatile bool _running;
        private int _downloadCount;

        public string PublicUrl { get; private set; }
        public string BoundHost { get; private set; }
        public int BoundPort { get; private set; }
        public string Token { get { return _token; } }
        public int DownloadCount { get { return Volatile.Read(ref _downloadCount); } }
        public bool IsLanReachable { get { return !string.IsNullOrEmpty(BoundHost) && !string.Equals(BoundHost, "127.0.0.1", StringComparison.OrdinalIgnoreCase) && !string.Equals(BoundHost, "localhost", StringComparison.OrdinalIgnoreCase); } }

        public ApkLocalServer(string apkPath, string sha256Hex) : this(apkPath, sha256Hex, null, null) { }

        public ApkLocalServer(string apkPath, string sha256Hex, string token, int? preferredPort)
        {
            _apkPath = apkPath ?? throw new ArgumentNullException("apkPath");
            _sha256Hex = (sha256Hex ?? "").Trim();
            if (_sha256Hex.Length == 0) throw new ArgumentException("sha256 обязателен", "sha256Hex");
            // Without a token, a random 32-hex-digit one is generated, and it becomes part of
            // PublicUrl.
            _token = string.IsNullOrWhiteSpace(token) ? Guid.NewGuid().ToString("N") : token.Trim();
            // Ports 1 to 65534 are kept as preferred; anything else becomes 0, which Start reads
            // as "find a free port".
            BoundPort = preferredPort.HasValue && preferredPort.Value > 0 && preferredPort.Value < 65535 ? preferredPort.Value : 0;
        }

        public void Start()
        {
            if (!File.Exists(_apkPath)) throw new FileNotFoundException("APK не найден", _apkPath);
            string lan = TryGetLanIpv4();
            // A preferred port that fails to bind gets one retry on a freshly found port; a port
            // found automatically is not retried.
            int port = BoundPort > 0 ? BoundPort : FindFreePort();
            BoundHost = TryBind(port, lan);
            if (BoundHost == null && BoundPort > 0)
            {
                port = FindFreePort();
                BoundHost = TryBind(port, lan);
            }
            if (BoundHost == null) throw new InvalidOperationException("Не удалось открыть HTTP для APK");
            // BoundPort is overwritten only after a successful bind, so it reports the port
            // actually in use.
            BoundPort = port;
            PublicUrl = "http://" + BoundHost + ":" + BoundPort + "/update/apk?token=" + _token;
            // _running must be true before the thread starts, or ListenLoop would exit
            // immediately.
            _running = true;
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = "MonitoringAgent.ApkHttp" };
            _thread.Start();
        }

        /// <summary>
        /// Turns any bind failure into null after replacing the listener, so Start can retry
        /// another port.
        /// </summary>
        private string TryBind(int port, string lan)
        {
            try { return Bind(port, lan); }
            catch
            {
                ReplaceListener();
                return null;
            }
        }

        /// <summary>A failed Start leaves an HttpListener closed for good, so each retry gets a new one.</summary>
        private void ReplaceListener()
        {
            try { _listener.Close(); } catch { }
            _listener = new HttpListener();
        }

        private string Bind(int port, string lan)
        {
            if (!string.IsNullOrEmpty(lan))
            {
                try
                {
                    _listener.Prefixes.Clear();
                    _listener.Prefixes.Add("http://" + lan + ":" + port + "/");
                    _listener.Start();
                    return lan;
                }
                catch
                {
                    ReplaceListener();
                }
            }
            try
            {
                _listener.Prefixes.Clear();
                _listener.Prefixes.Add("http://+:" + port + "/");
                _listener.Start();
                // With the wildcard bound, the LAN address is still the one advertised; with no
                // LAN address the URL falls back to loopback.
                return lan ?? "127.0.0.1";
            }
            catch
            {
                ReplaceListener();
            }
            // No Clear is needed here, because ReplaceListener above left a new listener with no
            // prefixes.
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            return "127.0.0.1";
        }

        private void ListenLoop()
        {
            while (_running)
            {
                HttpListenerContext ctx = null;
                // GetContext blocks. Dispose stops the listener, and the resulting exception ends
                // the loop once _running is false; other failures just retry.
                try { ctx = _listener.GetContext(); }
                catch { if (!_running) break; continue; }
                try { Handle(ctx); }
                catch
                {
                    // A handler failure answers 500 and the loop keeps serving; the inner try
                    // covers a response that is already closed.
                    try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            // The path is matched by prefix, case-insensitively; any other method or path gets 404
            // before the token is looked at.
            if (!string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase) ||
                req.Url == null || !req.Url.AbsolutePath.StartsWith("/update/apk", StringComparison.OrdinalIgnoreCase))
            {
                resp.StatusCode = 404; resp.Close(); return;
            }
            string token = req.QueryString["token"] ?? "";
            // The token is compared ordinally and case-sensitively; a missing token becomes an
            // empty string and gets 403.
            if (!string.Equals(token, _token, StringComparison.Ordinal))
            {
                resp.StatusCode = 403; resp.Close(); return;
            }
            // DownloadStarted runs on the listener thread before any bytes go out; handler
            // exceptions are swallowed so the download still proceeds.
            if (Interlocked.Exchange(ref _downloadStartedFlag, 1) == 0)
            {
                try { var h = DownloadStarted; if (h != null) h(); } catch { }
            }
            // The whole APK is loaded into memory on each request, which gives the exact
            // Content-Length set below.
            byte[] data = File.ReadAllBytes(_apkPath);
            resp.StatusCode = 200;
            resp.ContentType = "application/vnd.android.package-archive";
            resp.ContentLength64 = data.Length;
            resp.Headers["X-Apk-Sha256"] = _sha256Hex;
            // If the client drops mid-transfer, the write throws; the response is closed and
            // neither the count nor the downloaded event changes.
            try { resp.OutputStream.Write(data, 0, data.Length); resp.OutputStream.Flush(); }
            catch { try { resp.Close(); } catch { } return; }
            Interlocked.Increment(ref _downloadCount);
            // Dispose can run while a transfer is in progress, so an already disposed event is
            // ignored here.
            try { _downloaded.Set(); } catch (ObjectDisposedException) { }
            try { resp.Close(); } catch { }
        }

        public bool WaitUntilDownloaded(TimeSpan timeout)
        {
            // After Dispose the event can no longer be waited on, so DownloadCount tells whether
            // any transfer completed.
            try { return _downloaded.Wait(timeout); }
            catch (ObjectDisposedException) { return DownloadCount > 0; }
        }

        /// <summary>
        /// Binds TCP port 0 on all interfaces so the OS assigns a free port, reads it, then
        /// releases it; the port is only known free at that moment.
        /// </summary>
        private static int FindFreePort()
        {
            var l = new TcpListener(IPAddress.Any, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // ---------- выбор «нормального» LAN-IPv4 ----------
        internal static string TryGetLanIpv4()
        {
            try
            {
                // Only interfaces that are up and not loopback are considered; any exception
                // during enumeration yields null, and Bind then skips the LAN prefix.
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(EnumerateLanCandidates)
                    .ToList();
                return PickLanIpv4(candidates);
            }
            catch { return null; }
        }

        internal static string PickLanIpv4(IEnumerable<LanIpv4Candidate> candidates)
        {
            if (candidates == null) return null;
            var usable = candidates.Where(c => c != null && IsUsableLanIpv4(c.Address)).ToList();
            if (usable.Count == 0) return null;

            var notVirtual = usable.Where(c => !IsVirtualOrVpnAdapter(c)).ToList();
            var pool = notVirtual.Count > 0 ? notVirtual : usable;
            return pool
                .OrderByDescending(ScoreLanCandidate)
                .ThenBy(c => c.Address, StringComparer.Ordinal)
                .First()
                .Address;
        }

        private static IEnumerable<LanIpv4Candidate> EnumerateLanCandidates(NetworkInterface nic)
        {
            IPInterfaceProperties props = nic.GetIPProperties();

            // The gateway flag is per interface, so every address on the same adapter shares it;
            // only non-loopback IPv4 gateways count.
            bool hasGateway = props.GatewayAddresses.Any(g =>
                g != null && g.Address != null &&
                g.Address.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(g.Address));

            foreach (var addr in props.UnicastAddresses
                .Select(a => a.Address)
                .Where(ip => ip != null && ip.AddressFamily == AddressFamily.InterNetwork))
            {
                // One candidate per IPv4 unicast address; a null Name or Description becomes an
                // empty string.
                yield return new LanIpv4Candidate
                {
                    Address = addr.ToString(),
                    Type = nic.NetworkInterfaceType,
                    Name = nic.Name ?? string.Empty,
                    Description = nic.Description ?? string.Empty,
                    HasGateway = hasGateway
                };
            }
        }

        internal static bool IsVirtualOrVpnAdapter(LanIpv4Candidate candidate)
        {
            // Null counts as virtual. PPP, loopback, SLIP and tunnel types are virtual by type
            // alone; otherwise Name and Description are searched case-insensitively for any marker
            // substring.
            if (candidate == null) return true;
            var t = candidate.Type;
            if (t == NetworkInterfaceType.Ppp || t == NetworkInterfaceType.Loopback ||
                t == NetworkInterfaceType.Slip || t == NetworkInterfaceType.Tunnel)
                return true;
            string text = candidate.Name + " " + candidate.Description;
            // The joined text always contains a space, so this returns false only when both parts
            // are empty or whitespace.
            if (string.IsNullOrWhiteSpace(text)) return false;
            return VirtualOrVpnMarkers.Any(m => text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static readonly string[] VirtualOrVpnMarkers = new[]
        {
            "vpn", "tap-", "tap adapter", "wintun", "wireguard", "nordlynx", "nordvpn", "openvpn", "anyconnect",
            "forticlient", "fortinet", "globalprotect", "hamachi", "tailscale", "zerotier", "protonvpn", "mullvad",
            "vethernet", "hyper-v", "hyperv", "docker", "wsl", "vbox", "virtualbox", "vmware", "virtual ethernet",
            "pseudo-interface", "isatap", "teredo", "bluetooth", "hosted network", "wi-fi direct", "wifi direct",
            "microsoft wi-fi"
        };

        /// <summary>
        /// Interface type counts most: Ethernet 400, Wi-Fi 350, others 50. A gateway adds 150; then
        /// 192.168/16 adds 80, 10/8 adds 60, 172.16/12 adds 10, and other addresses add nothing.
        /// </summary>
        private static int ScoreLanCandidate(LanIpv4Candidate c)
        {
            int s = 0;
            if (c.Type == NetworkInterfaceType.Ethernet) s += 400;
            else if (c.Type == NetworkInterfaceType.Wireless80211) s += 350;
            else s += 50;
            if (c.HasGateway) s += 150;
            if (IsRfc1918PreferredLan(c.Address)) s += 80;
            else if (IsRfc1918TenDot(c.Address)) s += 60;
            else if (IsRfc1918Block172(c.Address)) s += 10;
            return s;
        }

        /// <summary>
        /// Rejects 127/8, link-local 169.254/16 and 100.64/10, then anything that does not parse as
        /// IPv4.
        /// </summary>
        private static bool IsUsableLanIpv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            if (ip.StartsWith("127.", StringComparison.Ordinal)) return false;
            if (ip.StartsWith("169.254.", StringComparison.Ordinal)) return false;
            if (IsCarrierGradeNat100(ip)) return false;
            System.Net.IPAddress parsed;
            return IPAddress.TryParse(ip, out parsed)
                && parsed.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(parsed);
        }

        private static bool IsCarrierGradeNat100(string ip)
        {
            byte[] b;
            if (!TryGetIpv4Bytes(ip, out b)) return false;
            // First octet 100 with a second octet from 64 to 127; 100.63.x.x and 100.128.x.x are
            // not matched.
            return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
        }

        private static bool IsRfc1918PreferredLan(string ip)
        {
            byte[] b;
            if (!TryGetIpv4Bytes(ip, out b)) return false;
            return b[0] == 192 && b[1] == 168;
        }

        private static bool IsRfc1918TenDot(string ip)
        {
            byte[] b;
            if (!TryGetIpv4Bytes(ip, out b)) return false;
            return b[0] == 10;
        }

        private static bool IsRfc1918Block172(string ip)
        {
            byte[] b;
            if (!TryGetIpv4Bytes(ip, out b)) return false;
            return b[0] == 172 && b[1] >= 16 && b[1] <= 31;
        }

        /// <summary>
        /// Unparseable or non-IPv4 text leaves bytes null and returns false, so every range test
        /// above reads false for it.
        /// </summary>
        private static bool TryGetIpv4Bytes(string ip, out byte[] bytes)
        {
            bytes = null;
            System.Net.IPAddress parsed;
            if (!IPAddress.TryParse(ip, out parsed) ||
                parsed.AddressFamily != AddressFamily.InterNetwork)
                return false;
            bytes = parsed.GetAddressBytes();
            return true;
        }

        /// <summary>
        /// Plain data record; the defaults keep the string fields non-null when a candidate is
        /// built without them.
        /// </summary>
        internal sealed class LanIpv4Candidate
        {
            public string Address { get; set; } = string.Empty;
            public NetworkInterfaceType Type { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public bool HasGateway { get; set; }
        }

        public void Dispose()
        {
            // Clearing _running first lets ListenLoop treat the GetContext exception caused by
            // Stop as shutdown rather than retrying.
            _running = false;
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
            // After this, WaitUntilDownloaded falls back to DownloadCount and Handle ignores the
            // failed Set.
            try { _downloaded.Dispose(); } catch { }
        }
    }
}
