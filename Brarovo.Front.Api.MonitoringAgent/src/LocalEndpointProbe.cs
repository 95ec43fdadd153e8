/*
 * Checks locally whether an endpoint accepts TCP connections and whether a front host process is
 * running, without any HTTP request. TryReachUrl parses URL or host:port text through
 * TryParseEndpoint, while TryReachHostPort takes the parts directly. Both call the TcpConnect
 * delegate and map any exception to false. The nullable result separates input that could not be
 * used (null) from an endpoint that did not answer (false). The connect and process-lookup
 * delegates are static and assignable, so replacing them changes the behaviour for every caller in
 * the process.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Локальная проверка доступности хоста (TCP). Без HTTP.</summary>
    internal static class LocalEndpointProbe
    {
        private static readonly string[] HostProcessNames =
        {
            "braratroFront.Net",
            "Brarovo.Front.Main",
            "Brarovo.Front",
            "Brarovo.Front.Api.Host",
            "Front.Host",
            "braratroFront",
        };

        /// <summary>
        /// The default connect returns false when the timeout passes. A refused connection throws
        /// from EndConnect, and the callers turn that into false.
        /// </summary>
        internal static Func<string, int, int, bool> TcpConnect = DefaultTcpConnect;
        internal static Func<string[], bool> AnyProcessRunning = DefaultAnyProcessRunning;

        public static bool? TryReachUrl(string urlOrHost, int timeoutMs = 700)
        {
            // Unparseable input returns null rather than false, so callers can tell a bad endpoint
            // string from an unreachable one.
            if (!TryParseEndpoint(urlOrHost, out var host, out var port))
            {
                return null;
            }

            try
            {
                return TcpConnect(host, port, timeoutMs);
            }
            catch
            {
                return false;
            }
        }

        public static bool? TryReachHostPort(string host, int? port, int timeoutMs = 700)
        {
            // A missing host, or a port outside 1 to 65535, gives null without trying to connect.
            if (string.IsNullOrWhiteSpace(host) || !port.HasValue || port.Value <= 0 || port.Value > 65535)
            {
                return null;
            }

            try
            {
                return TcpConnect(host.Trim(), port.Value, timeoutMs);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsFrontHostRunning()
        {
            try
            {
                // When the plugin runs inside one of the host processes, this returns true without
                // enumerating processes. Mono can report the current process by its full path.
                var self = System.IO.Path.GetFileName(Process.GetCurrentProcess().ProcessName);
                foreach (var name in HostProcessNames)
                {
                    if (string.Equals(self, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // Otherwise the same name list is checked against all running processes; any
                // exception along the way reports false.
                return AnyProcessRunning(HostProcessNames);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>http://host:port, https://host:port, ip:port, hostname:port</summary>
        internal static bool TryParseEndpoint(string raw, out string host, out int port)
        {
            host = null;
            port = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var s = raw.Trim();
            if (Uri.TryCreate(s, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                host = uri.Host;
                port = uri.IsDefaultPort
                    ? (uri.Scheme == Uri.UriSchemeHttps ? 443 : 80)
                    : uri.Port;
                return !string.IsNullOrWhiteSpace(host) && port > 0;
            }

            // Other text is split at its last colon, which needs at least one character on each
            // side and a port from 1 to 65535. So kiosk-host:8080 gives kiosk-host and 8080, while
            // kiosk-host: and :8080 both fail.
            var lastColon = s.LastIndexOf(':');
            if (lastColon > 0 && lastColon < s.Length - 1 && int.TryParse(s.Substring(lastColon + 1), out port)
                && port > 0 && port <= 65535)
            {
                host = s.Substring(0, lastColon).Trim();
                return host.Length > 0;
            }

            return false;
        }

        private static bool DefaultTcpConnect(string host, int port, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                // The wait handle limits the wait for the connection to timeoutMs.
                var ar = client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    return false;
                }

                client.EndConnect(ar);
                return true;
            }
        }

        private static bool DefaultAnyProcessRunning(string[] names)
        {
            if (names == null)
            {
                return false;
            }

            foreach (var raw in names)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                try
                {
                    // The returned array is disposed in the finally block even when the method
                    // returns true from inside the try.
                    var procs = Process.GetProcessesByName(raw);
                    try
                    {
                        if (procs != null && procs.Length > 0)
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        if (procs != null)
                        {
                            foreach (var proc in procs)
                            {
                                try
                                {
                                    proc.Dispose();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return false;
        }
    }
}
