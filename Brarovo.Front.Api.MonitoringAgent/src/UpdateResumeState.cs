/*
 * Holds the data needed to pick an update command back up: its command id, cloud base URL, phase,
 * job file, local ZIP and APK paths with the APK hash, the version, and the original request with
 * its result. The class has plain settable properties and no logic.
 */
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Состояние apply для возобновления: агент ↔ Updater.
    /// </summary>
    internal sealed class UpdateResumeState
    {
        /// <summary>
        /// This is the only phase value defined here; Phase itself is a free string.
        /// </summary>
        public const string PhaseAwaitingUpdater = "awaiting_updater";

        public long CommandId
        {
            get;
            set;
        }
        public string? CloudBaseUrl
        {
            get;
            set;
        }
        public string? Phase
        {
            get;
            set;
        }
        public string? JobFilePath
        {
            get;
            set;
        }
        public string? LocalZipPath
        {
            get;
            set;
        }
        public string? LocalApkPath
        {
            get;
            set;
        }
        public string? LocalApkSha256
        {
            get;
            set;
        }
        public string? Version
        {
            get;
            set;
        }
        public UpdateCommandRequest? Request
        {
            get;
            set;
        }

        public UpdateCommandResult? Result
        {
            get;
            set;
        }
    }
}
