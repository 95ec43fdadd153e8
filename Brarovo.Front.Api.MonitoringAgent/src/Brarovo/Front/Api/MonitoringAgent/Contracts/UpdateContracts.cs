using System.Collections.Generic;

namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    /// <summary>requestJson команды update из облака.</summary>
    internal sealed class UpdateCommandRequest
    {
        public string Version { get; set; }
        public string PackageUrl { get; set; }
        public string PackageFileName { get; set; }
        public List<UpdatePackageCandidate> Packages { get; set; }
        public string ApkUrl { get; set; }
        public string ApkSha256 { get; set; }
        public bool ExecuteAfterShiftClose { get; set; }
    }

    /// <summary>Один ZIP из списка packages (под свою версию Front API).</summary>
    internal sealed class UpdatePackageCandidate
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public string FrontApi { get; set; }
    }

    /// <summary>resultJson прогресса и итога команды update.</summary>
    internal sealed class UpdateCommandResult
    {
        public string Step { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public string Version { get; set; }
        public bool ExecuteAfterShiftClose { get; set; }
        public List<UpdateStepEntry> Steps { get; set; }
        public string[] ShiftClosed { get; set; }
        public string[] AwaitingShift { get; set; }
        public bool RolledBack { get; set; }
        public string BackupDir { get; set; }
    }

    internal sealed class UpdateStepEntry
    {
        public string Name { get; set; }
        public string At { get; set; }
        public bool Ok { get; set; }
        public string Message { get; set; }
    }
}
