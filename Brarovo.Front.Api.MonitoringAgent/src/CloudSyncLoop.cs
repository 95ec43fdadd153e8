using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.MonitoringAgent.Core.Remote;
using Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Фоновый цикл связи с облаком: регистрация (apiKey, кластер, лидерство), sync киосков с
    /// профилями установки, poll команд и их выполнение с Complete. При выключенном облаке не
    /// запускается.
    /// </summary>
    internal sealed class CloudSyncLoop : IDisposable
    {
        /// <summary>Пауза перед ранним sync, чтобы серия регистраций ушла одним запросом.</summary>
        private static readonly TimeSpan SoonDelay = TimeSpan.FromSeconds(2);

        private readonly AgentCloudOptions _opts;
        private readonly AgentSettingsStore _settings;
        private readonly AgentLogStore _logs;
        private readonly KioskRegistry _registry;
        private readonly ClusterLeadershipStore _leadership;
        private readonly UpdateJobCoordinator _updates;
        private readonly RemoteSessionManager _remote;
        private readonly AgentSelfUpdater _selfUpdate;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Thread _thread;
        private CloudAgentClient _client;
        private bool _registered;
        private volatile bool _syncSoon = true;
        private int _syncedRevision = -1;
        private DateTime _nextSyncUtc = DateTime.MinValue;

        public CloudSyncLoop(
            AgentCloudOptions opts,
            AgentSettingsStore settings,
            AgentLogStore logs,
            KioskRegistry registry,
            ClusterLeadershipStore leadership,
            UpdateJobCoordinator updates,
            RemoteSessionManager remote,
            AgentSelfUpdater selfUpdate)
        {
            _opts = opts ?? throw new ArgumentNullException(nameof(opts));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logs = logs;
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _leadership = leadership ?? throw new ArgumentNullException(nameof(leadership));
            _updates = updates ?? throw new ArgumentNullException(nameof(updates));
            _remote = remote ?? throw new ArgumentNullException(nameof(remote));
            _selfUpdate = selfUpdate ?? throw new ArgumentNullException(nameof(selfUpdate));
        }

        public void Start()
        {
            if (!_opts.Enabled)
            {
                PluginContext.Log.Info("MonitoringAgent: cloud выключен (CloudBaseUrl пуст)");
                return;
            }

            if (_thread != null)
                return;
            _client = new CloudAgentClient(_opts.BaseUrl, null, _cts.Token);
            _thread = new Thread(Run) { IsBackground = true, Name = "MonitoringAgent.Cloud" };
            _thread.Start();
        }

        /// <summary>Реестр изменился — отправить киоски в облако, не дожидаясь интервала.</summary>
        public void RequestKioskSyncSoon()
        {
            _syncSoon = true;
            _wake.Set();
        }

        private void Run()
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    Tick();
                }
                catch (CloudHttpException ex) when (ex.IsUnauthorized)
                {
                    // Ключ больше не принят: зарегистрироваться заново без него.
                    _registered = false;
                    _settings.Set("apiKey", string.Empty);
                    Warn("cloud 401 — повторная регистрация: " + ex.Message);
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                        break;
                    Warn("cloud: " + ex.Message);
                }

                // A sync request wakes the loop early; the short pause lets a burst of
                // registrations go out as one sync.
                if (WaitHandle.WaitAny(new[] { _wake, token.WaitHandle }, TimeSpan.FromSeconds(_opts.PollIntervalSeconds)) == 0)
                    token.WaitHandle.WaitOne(SoonDelay);
            }
        }

        private void Tick()
        {
            if (!_registered)
                Register();

            var uniqueId = AgentCloudOptions.EnsureUniqueId(_settings);
            var apiKey = _settings.Get("apiKey", string.Empty);

            if (_syncSoon || _registry.Revision != _syncedRevision || DateTime.UtcNow >= _nextSyncUtc)
                SyncKiosks(uniqueId, apiKey);

            var poll = _client.Poll(uniqueId, apiKey);
            if (poll.Leadership != null)
                _leadership.Apply(poll.Leadership);
            _selfUpdate.MarkAlive();
            if (poll.Command != null)
                Dispatch(poll.Command, uniqueId, apiKey);

            _updates.Pump(_client);
            _selfUpdate.Pump((id, ok, json) => _client.Complete(uniqueId, apiKey, id, ok, json));
        }

        private void Register()
        {
            var uniqueId = AgentCloudOptions.EnsureUniqueId(_settings);
            var result = _client.Register(
                uniqueId,
                _settings.Get("apiKey", string.Empty),
                _opts.AgentName,
                CloudAgentClient.AgentVersion(),
                _leadership.Get().ClusterId,
                HostIdentity.Capture());
            _settings.Set("apiKey", result.ApiKey ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(result.ClusterId))
                _leadership.SetClusterId(result.ClusterId);
            if (result.Leadership != null)
                _leadership.Apply(result.Leadership);
            _registered = true;
            _syncSoon = true;
            _logs?.Write("cloud", (result.IsNew ? "Зарегистрирован в облаке: " : "Связь с облаком: ") + uniqueId
                + ", cluster=" + result.ClusterId);
        }

        private void SyncKiosks(string uniqueId, string apiKey)
        {
            _syncSoon = false;
            var revision = _registry.Revision;
            var kiosks = _registry.ListAll();
            var result = _client.SyncKiosks(uniqueId, apiKey, kiosks, KioskInstallProfile.CollectReports(PluginPaths(kiosks)));
            _syncedRevision = revision;
            _nextSyncUtc = DateTime.UtcNow.AddSeconds(_opts.SyncIntervalSeconds);
            PluginContext.Log.Info("MonitoringAgent: sync-kiosks → " + result.KioskCount + " (linked " + result.LinkedKioskCount + ")");
        }

        private void Dispatch(CloudCommand command, string uniqueId, string apiKey)
        {
            _logs?.Write("cloud_command", "#" + command.Id + " " + command.Type);
            switch ((command.Type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case AgentCloudOps.Update:
                    if (_selfUpdate.IsBusy)
                    {
                        Fail(command, uniqueId, apiKey, "Идёт обновление агента", "agent_update_busy");
                        return;
                    }

                    _updates.Accept(command, _client, uniqueId, apiKey, _opts.BaseUrl);
                    return;
                case AgentCloudOps.AgentUpdate:
                    if (_updates.HasActiveJob)
                    {
                        Fail(command, uniqueId, apiKey, "Идёт обновление киосков", "update_busy");
                        return;
                    }

                    try
                    {
                        _selfUpdate.Accept(
                            command.Id,
                            command.RequestJson,
                            progress => _client.ReportProgress(uniqueId, apiKey, command.Id, progress),
                            error => Fail(command, uniqueId, apiKey, error, error));
                    }
                    catch (Exception ex)
                    {
                        Fail(command, uniqueId, apiKey, ex.Message, ex.Message);
                    }

                    return;
                case AgentCloudOps.CollectLogs:
                    Run(command, uniqueId, apiKey, () =>
                    {
                        var logs = LogArchiveCollector.CollectToday(PluginPaths(_registry.ListAll()));
                        return AgentJson.Serialize(new
                        {
                            step = "completed",
                            day = logs.Day,
                            fileCount = logs.FileCount,
                            sources = logs.Sources,
                            warnings = logs.Warnings,
                            fileName = "logs-" + logs.Day + ".zip",
                            zipBase64 = Convert.ToBase64String(logs.ZipBytes)
                        });
                    });
                    return;
                case AgentCloudOps.SystemInfo:
                    Run(command, uniqueId, apiKey, SystemInfoCommand.BuildResult);
                    return;
                case AgentCloudOps.RemoteSession:
                    string remoteResult;
                    var started = _remote.TryStart(command.Id, command.RequestJson, out remoteResult);
                    _client.Complete(uniqueId, apiKey, command.Id, started, remoteResult);
                    return;
                default:
                    Fail(command, uniqueId, apiKey, "Неизвестный тип команды: " + command.Type, "unknown_command");
                    return;
            }
        }

        /// <summary>Команда, которая выполняется сразу: результат или исключение уходят в Complete.</summary>
        private void Run(CloudCommand command, string uniqueId, string apiKey, Func<string> work)
        {
            string resultJson;
            try
            {
                resultJson = work();
            }
            catch (Exception ex)
            {
                Fail(command, uniqueId, apiKey, ex.Message, ex.Message);
                return;
            }

            _client.Complete(uniqueId, apiKey, command.Id, true, resultJson);
        }

        private void Fail(CloudCommand command, string uniqueId, string apiKey, string message, string error)
        {
            _logs?.Write("cloud_command", "#" + command.Id + " " + command.Type + ": " + message, null, "warn");
            _client.Complete(uniqueId, apiKey, command.Id, false,
                AgentJson.Serialize(new { step = "failed", message, error }));
        }

        private static List<string> PluginPaths(IEnumerable<Contracts.RegisteredKioskSnapshot> kiosks)
        {
            return kiosks
                .Select(k => (k.PluginPath ?? string.Empty).Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static void Warn(string message)
        {
            try { PluginContext.Log.Warn("MonitoringAgent: " + message); } catch { }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _wake.Set();
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(TimeSpan.FromSeconds(10));
            _thread = null;
            _client?.Dispose();
        }
    }
}
