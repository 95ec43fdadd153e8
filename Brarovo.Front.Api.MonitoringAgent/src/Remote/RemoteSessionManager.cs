using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    /// <summary>
    /// Команда remote_session: один процесс RemoteHost на сессию, подключённый к relay облака.
    /// Relay принимается только на хосте облака или из RemoteAccessAllowedHosts. Сессия живёт не
    /// дольше standbyHours; Dispose завершает все.
    /// </summary>
    internal sealed class RemoteSessionManager : IDisposable
    {
        private const string LogSource = "remote_session";

        private readonly AgentLogStore _logs;
        private readonly bool _enabled;
        private readonly string _cloudHost;
        private readonly HashSet<string> _allowedHosts;
        private readonly RemoteHostLauncher _launcher;
        private readonly TimeSpan _standby;
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        public RemoteSessionManager(
            AgentLogStore logs,
            bool enabled,
            string cloudBaseUrl,
            string allowedHosts,
            RemoteHostLauncher launcher,
            double standbyHours)
        {
            _logs = logs;
            _enabled = enabled;
            _cloudHost = Uri.TryCreate((cloudBaseUrl ?? string.Empty).Trim(), UriKind.Absolute, out var cloud) ? cloud.Host : null;
            _allowedHosts = new HashSet<string>(
                (allowedHosts ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
            _standby = TimeSpan.FromHours(Math.Max(0, standbyHours));
        }

        /// <summary>
        /// requestJson: sessionId, relayUrl, token, quality, maxWidth, fps. false — отказ или ошибка
        /// запуска; resultJson уходит в Complete команды.
        /// </summary>
        public bool TryStart(long commandId, string requestJson, out string resultJson)
        {
            if (!_enabled)
                return Refuse(commandId, "удалённый доступ выключен (RemoteAccessEnabled)", "remote_disabled", out resultJson);

            JObject req;
            try
            {
                req = JObject.Parse(string.IsNullOrWhiteSpace(requestJson) ? "{}" : requestJson);
            }
            catch (Exception ex)
            {
                return Refuse(commandId, "некорректный requestJson: " + ex.Message, "bad_request", out resultJson);
            }

            var sessionId = (req.Value<string>("sessionId") ?? string.Empty).Trim();
            var relayUrl = (req.Value<string>("relayUrl") ?? string.Empty).Trim();
            if (sessionId.Length == 0 || !Uri.TryCreate(relayUrl, UriKind.Absolute, out var relay))
                return Refuse(commandId, "нужны sessionId и relayUrl", "bad_request", out resultJson);
            if (!IsAllowedHost(relay.Host))
                return Refuse(commandId, "relay " + relay.Host + " не разрешён", "host_not_allowed", out resultJson);

            lock (_gate)
            {
                if (_sessions.ContainsKey(sessionId))
                {
                    resultJson = AgentJson.Serialize(new { step = "running", sessionId, message = "сессия уже запущена" });
                    return true;
                }

                var args = "--relay \"" + relayUrl + "\" --token \"" + (req.Value<string>("token") ?? string.Empty) + "\""
                           + " --quality " + (req.Value<int?>("quality") ?? 60)
                           + " --max-width " + (req.Value<int?>("maxWidth") ?? 1280)
                           + " --fps " + (req.Value<int?>("fps") ?? 5);
                Process process;
                try
                {
                    process = _launcher.Start(args);
                }
                catch (Exception ex)
                {
                    return Refuse(commandId, "RemoteHost не запущен: " + ex.Message, "start_failed", out resultJson);
                }

                var session = new Session { Process = process };
                session.Timer = new Timer(_ => End(sessionId, "standby " + _standby.TotalHours + " ч истёк"), null, _standby, Timeout.InfiniteTimeSpan);
                process.EnableRaisingEvents = true;
                process.Exited += (s, e) => End(sessionId, "RemoteHost завершился", kill: false);
                _sessions[sessionId] = session;
                Log("сессия " + sessionId + " запущена (#" + commandId + ", PID " + process.Id + ")");
                resultJson = AgentJson.Serialize(new { step = "started", sessionId, pid = process.Id });
                return true;
            }
        }

        private bool IsAllowedHost(string host)
        {
            return (_cloudHost != null && string.Equals(host, _cloudHost, StringComparison.OrdinalIgnoreCase))
                   || _allowedHosts.Contains(host);
        }

        private bool Refuse(long commandId, string message, string error, out string resultJson)
        {
            Log("#" + commandId + " отказ: " + message, "warn");
            resultJson = AgentJson.Serialize(new { step = "failed", message, error });
            return false;
        }

        /// <summary>Убрать сессию; kill — завершить её процесс (standby истёк или Dispose).</summary>
        private void End(string sessionId, string reason, bool kill = true)
        {
            Session session;
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionId, out session))
                    return;
                _sessions.Remove(sessionId);
            }

            session.Timer.Dispose();
            try
            {
                if (kill && !session.Process.HasExited)
                    session.Process.Kill();
            }
            catch (Exception ex)
            {
                Log("сессия " + sessionId + ": " + ex.Message, "warn");
            }

            Log("сессия " + sessionId + " завершена: " + reason);
        }

        private void Log(string message, string level = "info")
        {
            try { _logs?.Write(LogSource, message, null, level); } catch { }
        }

        public void Dispose()
        {
            string[] ids;
            lock (_gate)
                ids = _sessions.Keys.ToArray();
            foreach (var id in ids)
                End(id, "агент остановлен");
        }

        private sealed class Session
        {
            public Process Process;
            public Timer Timer;
        }
    }
}
