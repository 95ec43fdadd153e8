/*
 * Provides a WPF dispatcher for the agent when the host process has none. EnsureStarted, under
 * Gate, starts a background STA thread running an Application and waits until its loop is pumping.
 * Invoke runs actions on Application.Current's dispatcher, starting one first if needed.
 * ShutdownIfOwned stops the loop only when this class created it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Ui
{
    /// <summary>WPF UI-диспетчер на выделенном STA-потоке.</summary>
    internal static class UiDispatcher
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Set only after this class started its own Application, so a host's Application is never
        /// shut down here.
        /// </summary>
        private static bool _ownsDispatcher;

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                // An existing Application means a UI thread is already running; WPF allows one
                // Application per AppDomain, so that one is reused.
                if (Application.Current != null)
                    return;

                using (var started = new ManualResetEvent(false))
                {
                    var thread = new Thread(delegate()
                    {
                        // OnExplicitShutdown keeps the loop alive while no windows are open, for
                        // example between dialogs.
                        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                        StartupEventHandler onStartup = null;
                        onStartup = delegate(object s, StartupEventArgs e)
                        {
                            // Fires once Run is pumping, so work can be queued. The handler
                            // removes itself after the first call. After a timed-out wait the
                            // event is already disposed.
                            try { started.Set(); } catch (ObjectDisposedException) { }
                            app.Startup -= onStartup;
                        };
                        app.Startup += onStartup;
                        app.Run();
                    })
                    {
                        Name = "MonitoringAgent.UI",
                        IsBackground = true
                    };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();

                    // On timeout this throws and _ownsDispatcher stays false.
                    if (!started.WaitOne(TimeSpan.FromSeconds(10)))
                        throw new InvalidOperationException("Не удалось запустить UI-диспетчер MonitoringAgent.");

                    _ownsDispatcher = true;
                }
            }
        }

        public static void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            EnsureStarted();
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                throw new InvalidOperationException("UI-диспетчер недоступен.");

            // On the UI thread the action runs inline; from any other thread, Dispatcher.Invoke
            // blocks until the action finishes there and rethrows its exceptions to the caller.
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action, DispatcherPriority.Normal);
        }

        public static void ShutdownIfOwned()
        {
            lock (Gate)
            {
                if (!_ownsDispatcher)
                    return;

                try
                {
                    Application app = Application.Current;
                    if (app != null)
                    {
                        // InvokeShutdown ends Run on the UI thread and Join waits at most 5
                        // seconds. Errors are swallowed, and the finally clears the flag so a
                        // second call does nothing.
                        app.Dispatcher.InvokeShutdown();
                        app.Dispatcher.Thread.Join(TimeSpan.FromSeconds(5));
                    }
                }
                catch
                {
                }
                finally
                {
                    _ownsDispatcher = false;
                }
            }
        }
    }
}
