// Stand-in for the POS front host: one process is one terminal. It fills the SDK's PluginContext,
// loads plug-ins from a folder, runs their registered operations and routes calls meant for other
// terminals to those terminals' FrontHost processes over loopback HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Host
{
    public sealed class TerminalInfo : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>Loopback port of this terminal's FrontHost; 0 — not reachable from others.</summary>
        public int Port { get; set; }
    }

    public sealed class OrganizationInfo : IOrganization
    {
        public string Name { get; set; }
        public string CrmId { get; set; }
    }

    /// <summary>
    /// front-host.json: the organization and every terminal of it; optionally the plug-in folder and
    /// which terminal this process is, for a start without arguments.
    /// </summary>
    public sealed class HostConfig
    {
        public string Plugins { get; set; }

        public string Terminal { get; set; }

        public OrganizationInfo Organization { get; set; } = new OrganizationInfo { Name = "Ресторан", CrmId = "100200" };

        public List<TerminalInfo> Terminals { get; set; } = new List<TerminalInfo>
        {
            new TerminalInfo { Id = new Guid("11111111-1111-1111-1111-111111111111"), Name = "Касса 1", Port = 9101 }
        };

        public static HostConfig Load(string path)
        {
            return string.IsNullOrEmpty(path)
                ? new HostConfig()
                : JsonConvert.DeserializeObject<HostConfig>(
                    File.ReadAllText(path),
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    public sealed class ConsoleLog : ILog
    {
        private readonly TextWriter _out;

        public ConsoleLog(TextWriter output)
        {
            _out = output;
        }

        public void Info(string message) => Write("info", message);

        public void Warn(string message) => Write("warn", message);

        private void Write(string level, string message)
        {
            lock (_out)
                _out.WriteLine("[" + level + "] " + message);
        }
    }

    /// <summary>The host side of the SDK for one terminal.</summary>
    public sealed class HostOperations : IOperationService, IDisposable
    {
        private readonly Dictionary<string, Func<string, string, int, string>> _operations =
            new Dictionary<string, Func<string, string, int, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, Action>> _buttons = new List<KeyValuePair<string, Action>>();
        private readonly object _gate = new object();
        private readonly TextWriter _out;
        private HttpListener _listener;

        public HostOperations(HostConfig config, TerminalInfo self, TextWriter output)
        {
            Config = config;
            Self = self;
            _out = output;
        }

        public HostConfig Config { get; }

        public TerminalInfo Self { get; }

        /// <summary>Name the host gives a loaded plug-in when it calls another terminal.</summary>
        public string PluginName { get; set; } = "?";

        public int OperationCount
        {
            get { lock (_gate) return _operations.Count; }
        }

        public IReadOnlyList<string> ButtonCaptions
        {
            get { lock (_gate) return _buttons.Select(b => b.Key).ToList(); }
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<(TRequest request, string callerPluginName, int callerModuleId), TResponse> handler)
        {
            var key = serviceName + "/" + operationName;
            Func<string, string, int, string> run = (request, caller, module) =>
                (string)(object)handler(((TRequest)(object)request, caller, module));
            lock (_gate)
            {
                if (_operations.ContainsKey(key))
                    throw new InvalidOperationException("Operation already registered: " + key);
                _operations[key] = run;
            }

            return new Unregister(() =>
            {
                lock (_gate)
                    _operations.Remove(key);
            });
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(
            int callerModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            ITerminal terminal)
        {
            if (terminal == null || terminal.Id == Self.Id)
                return (TResponse)(object)Invoke(serviceName, operationName, (string)(object)request, PluginName, callerModuleId);

            var target = Config.Terminals.FirstOrDefault(t => t.Id == terminal.Id);
            if (target == null || target.Port <= 0)
                throw new InvalidOperationException("Terminal " + terminal.Id + " is not reachable.");
            var body = JsonConvert.SerializeObject(new
            {
                service = serviceName,
                operation = operationName,
                request = (string)(object)request,
                callerPluginName = PluginName,
                callerModuleId
            });
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                string raw;
                try
                {
                    raw = web.UploadString("http://127.0.0.1:" + target.Port + "/call", body);
                }
                catch (WebException ex)
                {
                    throw new InvalidOperationException("Terminal " + target.Name + " did not answer: " + ex.Message, ex);
                }

                var reply = JObject.Parse(raw);
                if (reply.Value<bool>("ok"))
                    return (TResponse)(object)reply.Value<string>("response");
                throw new InvalidOperationException(reply.Value<string>("error"));
            }
        }

        public IReadOnlyList<ITerminal> GetTerminals() => Config.Terminals.Cast<ITerminal>().ToList();

        public ITerminal TryGetTerminalById(Guid terminalId) => Config.Terminals.FirstOrDefault(t => t.Id == terminalId);

        public ITerminal GetHostTerminal() => Self;

        public IOrganization GetHostOrganization() => Config.Organization;

        public IDisposable AddPluginMenuButton(string caption, Action onClick)
        {
            var entry = new KeyValuePair<string, Action>(caption, onClick);
            lock (_gate)
                _buttons.Add(entry);
            return new Unregister(() =>
            {
                lock (_gate)
                    _buttons.Remove(entry);
            });
        }

        public bool ShowNotification(string severity, string title, string message)
        {
            lock (_out)
                _out.WriteLine("NOTIFY [" + severity + "] " + title + ": " + message);
            return true;
        }

        /// <summary>Runs an operation registered on this terminal; throws when there is none.</summary>
        public string Invoke(string serviceName, string operationName, string request, string callerPluginName, int callerModuleId)
        {
            Func<string, string, int, string> run;
            lock (_gate)
            {
                if (!_operations.TryGetValue(serviceName + "/" + operationName, out run))
                    throw new InvalidOperationException("Operation not registered: " + serviceName + "/" + operationName);
            }

            return run(request, callerPluginName, callerModuleId);
        }

        public void PressButton(int index = 0)
        {
            Action onClick;
            lock (_gate)
            {
                if (index < 0 || index >= _buttons.Count)
                    throw new InvalidOperationException("No plug-in button " + index);
                onClick = _buttons[index].Value;
            }

            onClick();
        }

        /// <summary>Serves POST /call from other terminals' FrontHost on 127.0.0.1:Port.</summary>
        public void Listen()
        {
            if (Self.Port <= 0)
                return;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Self.Port + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch
            {
                return;
            }

            string reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var call = JObject.Parse(body);
                var response = Invoke(
                    call.Value<string>("service"),
                    call.Value<string>("operation"),
                    call.Value<string>("request"),
                    call.Value<string>("callerPluginName"),
                    call.Value<int>("callerModuleId"));
                reply = JsonConvert.SerializeObject(new { ok = true, response });
            }
            catch (Exception ex)
            {
                reply = JsonConvert.SerializeObject(new { ok = false, error = ex.Message });
            }

            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            try { _listener?.Close(); } catch { }
        }

        private sealed class Unregister : IDisposable
        {
            private Action _action;

            public Unregister(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                _action?.Invoke();
                _action = null;
            }
        }
    }

    /// <summary>Creates plug-ins the way the host does: every public IFrontPlugin class in the folder's dlls.</summary>
    public static class PluginLoader
    {
        public static List<IFrontPlugin> LoadAll(string folder, HostOperations operations)
        {
            folder = Path.GetFullPath(folder);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var candidate = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            var plugins = new List<IFrontPlugin>();
            foreach (var dll in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetExportedTypes();
                }
                catch
                {
                    continue;
                }

                foreach (var type in types.Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                {
                    operations.PluginName = type.Assembly.GetName().Name;
                    plugins.Add((IFrontPlugin)Activator.CreateInstance(type));
                }
            }

            return plugins;
        }
    }
}
