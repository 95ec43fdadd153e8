// Stand-in for one self-service kiosk on loopback: the SSP HTTP endpoints that the agent calls
// (kiosk blocker status and manual block, APK update offer) and the kiosk plug-in's TCP endpoint
// (one JSON line per connection: diagnostics/ping, monitoring/pingUi, monitoring/shutdownForUpdate).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KioskStandIn
{
    public sealed class KioskServer : IDisposable
    {
        private readonly object _gate = new object();
        private readonly TextWriter _out;
        private HttpListener _http;
        private TcpListener _tcp;
        private bool _manualBlocked;
        private string _manualMessage;
        private string _incidentMessage;

        public KioskServer(int sspPort, int tcpPort, TextWriter output)
        {
            SspPort = sspPort;
            TcpPort = tcpPort;
            _out = output;
        }

        public int SspPort { get; }

        public int TcpPort { get; }

        /// <summary>A silent kiosk accepts nothing: both endpoints are closed.</summary>
        public bool Silent { get; private set; }

        public void Start()
        {
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + SspPort + "/");
            _http.Start();
            _http.BeginGetContext(OnHttp, _http);
            _tcp = new TcpListener(IPAddress.Loopback, TcpPort);
            _tcp.Start();
            _tcp.BeginAcceptTcpClient(OnTcp, _tcp);
            Silent = false;
        }

        public void GoSilent()
        {
            Stop();
            Silent = true;
        }

        public void RaiseIncident(string message)
        {
            lock (_gate)
                _incidentMessage = string.IsNullOrWhiteSpace(message) ? "Инцидент" : message.Trim();
        }

        public void ClearIncident()
        {
            lock (_gate)
                _incidentMessage = null;
        }

        /// <summary>The SSP status body: blocked plus one check per block reason.</summary>
        public JObject Status()
        {
            lock (_gate)
            {
                var checks = new JArray
                {
                    Check("manualBlock", "Ручная блокировка", _manualBlocked, _manualMessage),
                    Check("incidentBlock", "Инцидент", _incidentMessage != null, _incidentMessage)
                };
                return new JObject { ["blocked"] = _manualBlocked || _incidentMessage != null, ["checks"] = checks };
            }
        }

        private static JObject Check(string code, string title, bool failing, string message)
        {
            return new JObject
            {
                ["code"] = code,
                ["title"] = title,
                ["enabled"] = true,
                ["ok"] = !failing,
                ["severity"] = "block",
                ["message"] = failing ? message ?? string.Empty : string.Empty
            };
        }

        private void OnHttp(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnHttp, listener);
            }
            catch
            {
                return;
            }

            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Print("SSP " + request.HttpMethod + " " + request.Url.AbsolutePath + " kiosk=" + request.Headers["X-Kiosk-Id"] + " " + body);

            var status = 200;
            JObject reply;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                if (request.HttpMethod == "GET" && path == "/api/kiosk-blocker/status")
                {
                    reply = Status();
                }
                else if (request.HttpMethod == "POST" && path == "/api/kiosk-blocker/manual")
                {
                    var set = JObject.Parse(body);
                    lock (_gate)
                    {
                        _manualBlocked = set.Value<bool>("blocked");
                        _manualMessage = _manualBlocked ? set.Value<string>("message") ?? "Заблокирован" : null;
                        if (!_manualBlocked && set.Value<bool?>("clearIncident") == true)
                            _incidentMessage = null;
                    }

                    reply = Status();
                }
                else if (request.HttpMethod == "POST" && path.StartsWith("/api/kiosks/") && path.EndsWith("/apk-update"))
                {
                    var offer = JObject.Parse(body);
                    ThreadPool.QueueUserWorkItem(_ => DownloadApk(offer.Value<string>("apkUrl"), offer.Value<string>("sha256")));
                    reply = new JObject { ["ok"] = true, ["message"] = "signal_sent", ["requestId"] = offer.Value<string>("requestId") };
                }
                else
                {
                    status = 404;
                    reply = new JObject { ["message"] = "not found" };
                }
            }
            catch (Exception ex)
            {
                status = 400;
                reply = new JObject { ["message"] = ex.Message };
            }

            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private void DownloadApk(string url, string sha256)
        {
            try
            {
                byte[] apk;
                using (var web = new WebClient())
                    apk = web.DownloadData(url);
                string actual;
                using (var sha = SHA256.Create())
                    actual = BitConverter.ToString(sha.ComputeHash(apk)).Replace("-", string.Empty);
                Print(string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)
                    ? "APK download_ok " + apk.Length + " bytes, SHA-256 OK"
                    : "APK SHA-256 mismatch: got " + actual + ", expected " + sha256);
            }
            catch (Exception ex)
            {
                Print("APK download failed: " + ex.Message);
            }
        }

        private void OnTcp(IAsyncResult ar)
        {
            var listener = (TcpListener)ar.AsyncState;
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(ar);
                listener.BeginAcceptTcpClient(OnTcp, listener);
            }
            catch
            {
                return;
            }

            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" })
            {
                try
                {
                    var line = reader.ReadLine();
                    if (line == null)
                        return; // a TCP reach check: connect and close
                    var command = JObject.Parse(line);
                    var name = command.Value<string>("module") + "/" + command.Value<string>("name");
                    Print("TCP " + name + " " + (command["data"]?.ToString(Formatting.None) ?? ""));
                    var reply = new JObject { ["v"] = 1, ["id"] = command["id"] };
                    switch (name)
                    {
                        case "diagnostics/ping":
                            reply["data"] = new JObject { ["success"] = true, ["message"] = "pong", ["latencyMs"] = 1 };
                            break;
                        case "monitoring/pingUi":
                            reply["data"] = new JObject { ["success"] = true, ["message"] = "UI OK", ["latencyMs"] = 5 };
                            break;
                        case "monitoring/shutdownForUpdate":
                            reply["data"] = new JObject { ["success"] = true, ["message"] = "released" };
                            break;
                        default:
                            reply["error"] = "unknown command " + name;
                            break;
                    }

                    writer.WriteLine(reply.ToString(Formatting.None));
                    writer.Flush();
                }
                catch (Exception ex)
                {
                    Print("TCP error: " + ex.Message);
                }
            }
        }

        private void Print(string line)
        {
            lock (_out)
                _out.WriteLine(line);
        }

        private void Stop()
        {
            try { _http?.Close(); } catch { }
            try { _tcp?.Stop(); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
