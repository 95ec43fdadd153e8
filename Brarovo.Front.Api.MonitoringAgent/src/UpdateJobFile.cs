/*
 * Stores one update job as a JSON file named after its command id, in a machine-wide data folder,
 * so the apply or restore steps and their outcome can be read back by id. Status and Mode hold the
 * string constants declared below. Save always stamps UpdatedAt with the current UTC time in
 * round-trip format before it writes. Load turns a body that deserializes to null into an error
 * instead of returning no job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Файл задания обновления (apply / restore) со статусом и результатом.</summary>
    internal sealed class UpdateJobFile
    {
        /// <summary>
        /// These are the status values kept in the job file. Nothing in this class moves a job from
        /// one to the next, so callers set them in whatever order they need.
        /// </summary>
        public const string StatusPrepared = "prepared";
        public const string StatusRunning = "running";
        public const string StatusReadyForApk = "ready_for_apk";
        public const string StatusFailed = "failed";
        public const string StatusCompleted = "completed";
        public const string ModeApply = "apply";
        public const string ModeRestore = "restore";

        public long CommandId { get; set; }
        public string Version { get; set; }
        public string ZipPath { get; set; }
        public string LocalApkPath { get; set; }
        public string LocalApkSha256 { get; set; }
        public List<string> DeployRoots { get; set; }
        public List<UpdateJobEndpoint> Endpoints { get; set; }
        /// <summary>
        /// A newly constructed job starts in apply mode unless the caller sets restore.
        /// </summary>
        public string Mode { get; set; } = ModeApply;
        /// <summary>Каталог бэкапа deploy перед apply.</summary>
        public string BackupDir { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public UpdateCommandResult Result { get; set; }
        public string UpdatedAt { get; set; }

        public static string JobsDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "braratroKiosk",
                    "update-jobs");
            }
        }

        public static string PathFor(long commandId)
        {
            // For example, command id 42 gives "<jobs dir>/42.json", so each command has exactly
            // one job file.
            return Path.Combine(JobsDirectory, commandId + ".json");
        }

        public static string LockPathFor(long commandId)
        {
            // The lock path sits beside the job file, for example "42.json.lock". This class only
            // builds the name; it never creates or takes the lock.
            return PathFor(commandId) + ".lock";
        }

        public static UpdateJobFile Load(string path)
        {
            string json = File.ReadAllText(path);
            // A JSON body of "null" becomes an error naming the path, so callers never receive a
            // null job. A missing or unreadable file throws from ReadAllText.
            return AgentJson.Deserialize<UpdateJobFile>(json) ?? throw new InvalidDataException("Пустой update-job: " + path);
        }

        public void Save(string path = null)
        {
            // Without an explicit path the job goes to the file for its own id, so CommandId must
            // be set before the first Save.
            path = path ?? PathFor(CommandId);
            // The jobs directory is the fallback when GetDirectoryName returns null. Creating the
            // directory here lets the first save succeed on a machine that has no jobs folder yet.
            string dir = Path.GetDirectoryName(path) ?? JobsDirectory;
            Directory.CreateDirectory(dir);
            UpdatedAt = DateTimeOffset.UtcNow.ToString("o");
            File.WriteAllText(path, AgentJson.Serialize(this));
        }
    }

    internal sealed class UpdateJobEndpoint
    {
        public string MonitoringId { get; set; }
        public string SspBaseUrl { get; set; }
        public string BraratroIntegrationBaseUrl { get; set; }
        public int CallerPluginModuleId { get; set; }
        public string UiPlatform { get; set; }
    }
}
