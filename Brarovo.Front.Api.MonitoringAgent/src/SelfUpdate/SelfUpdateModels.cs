using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate
{
    /// <summary>
    /// Self-update host contract: it can refuse to start and give a reason, stop, start, and report
    /// whether the front is running.
    /// </summary>
    internal interface ISelfUpdateHost
    {
        bool CanStart(out string reason);

        void Stop(Action<string> log);

        void Start(Action<string> log);

        bool IsFrontRunning();
    }

    /// <summary>
    /// Recovery hook that is armed with a log callback and later disarmed.
    /// </summary>
    internal interface ISelfUpdateRecovery
    {
        void Arm(Action<string> log);

        void Disarm();
    }
}
