/*
 * Names the states of an update as lowercase snake_case string constants. The list opens with
 * queued and delivered, then covers checking, waiting, download, verification, backup, stop,
 * apply, start, health checks and the APK offer. It closes with completed, failed and rolled_back.
 */
namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    internal static class UpdateSteps
    {
        /// <summary>
        /// These values are plain text, so any match against them is sensitive to case and
        /// underscores.
        /// </summary>
        public const string Queued = "queued";

        public const string Delivered = "delivered";

        public const string CheckingInstallProfile = "checking_install_profile";

        public const string WaitingShift = "waiting_shift";

        public const string Downloading = "downloading";

        public const string Verifying = "verifying";

        public const string BackingUp = "backing_up";

        public const string Stopping = "stopping";

        /// <summary>
        /// The front-specific stop and start steps are separate values, so a check for stopping or
        /// starting does not match them.
        /// </summary>
        public const string StoppingFront = "stopping_front";

        public const string Applying = "applying";

        public const string Starting = "starting";

        public const string StartingFront = "starting_front";

        public const string Healthcheck = "healthcheck";

        public const string RecoveryHealthcheck = "recovery_healthcheck";

        public const string CheckingPlugin = "checking_plugin";

        public const string UpdaterRunning = "updater_running";

        public const string ReadyForApk = "ready_for_apk";

        public const string OfferingApk = "offering_apk";

        public const string RestartingFront = "restarting_front";

        public const string Completed = "completed";

        public const string Failed = "failed";

        public const string RolledBack = "rolled_back";
    }
}
