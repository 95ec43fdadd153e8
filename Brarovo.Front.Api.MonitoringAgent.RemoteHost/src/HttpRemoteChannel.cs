using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    /// <summary>
    /// Канал к relay облака по HTTP: кадры — POST {relay}/frame (image/jpeg), сообщения — POST
    /// {relay}/message (JSON). Каждый ответ несёт состояние сессии: viewerConnected, ended и
    /// запросы зрителя (requests), которые передаются обработчику после отправки.
    /// </summary>
    internal sealed class HttpRemoteChannel : IRemoteChannel, IDisposable
    {
        private const int MaxFailures = 5;

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly string _relay;
        private readonly Action<JObject> _onRequest;
        private int _failures;

        public HttpRemoteChannel(string relayUrl, string token, Action<JObject> onRequest)
        {
            _relay = (relayUrl ?? string.Empty).Trim().TrimEnd('/');
            _onRequest = onRequest;
            if (!string.IsNullOrEmpty(token))
                _http.DefaultRequestHeaders.Add("X-Remote-Token", token);
        }

        public bool ViewerConnected { get; private set; }

        public CancellationToken Token => _cts.Token;

        public Task SendJsonAsync(object payload)
        {
            return PostAsync("message", new StringContent(AgentJson.Serialize(payload), Encoding.UTF8, "application/json"));
        }

        public Task SendBinaryAsync(byte[] data)
        {
            return SendBinaryAsync(data, data.Length);
        }

        public Task SendBinaryAsync(byte[] data, int count)
        {
            var content = new ByteArrayContent(data, 0, count);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            return PostAsync("frame", content);
        }

        public Task SendErrorAsync(string rid, string error)
        {
            return SendJsonAsync(new { type = "error", rid, error });
        }

        public void Log(string message, string level = "info")
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " [" + level + "] " + message);
        }

        private async Task PostAsync(string path, HttpContent content)
        {
            if (Token.IsCancellationRequested)
                return;
            List<JObject> requests;
            try
            {
                using (content)
                using (var response = await _http.PostAsync(_relay + "/" + path, content, Token))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
                    {
                        End("relay закрыл сессию");
                        return;
                    }

                    response.EnsureSuccessStatusCode();
                    _failures = 0;
                    var state = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    ViewerConnected = state.Value<bool?>("viewerConnected") ?? false;
                    if (state.Value<bool?>("ended") == true)
                    {
                        End("сессия завершена в облаке");
                        return;
                    }

                    requests = new List<JObject>();
                    foreach (var item in state["requests"] as JArray ?? new JArray())
                    {
                        if (item is JObject request)
                            requests.Add(request);
                    }
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("relay: " + ex.Message, "warn");
                if (++_failures >= MaxFailures)
                    End("relay недоступен");
                return;
            }

            foreach (var request in requests)
                _onRequest?.Invoke(request);
        }

        private void End(string reason)
        {
            Log(reason);
            ViewerConnected = false;
            _cts.Cancel();
        }

        public void Dispose()
        {
            _cts.Cancel();
            _http.Dispose();
        }
    }
}
