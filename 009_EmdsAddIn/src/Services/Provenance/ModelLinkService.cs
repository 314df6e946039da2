using System.IO;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Names used for model links: where a scenario task keeps its edited model files, and how model
/// backup tasks are recognised.
/// </summary>
public static class ModelLinkService
{
    /// <summary>Backup tasks are named with this prefix.</summary>
    public const string BackupNamePrefix = "Model backup";

    /// <summary>Backup tasks carry an engine type with this prefix (for example BACKUP_CDP).</summary>
    public const string BackupEngineTypePrefix = "BACKUP_";

    /// <summary>
    /// The working directory of a scenario task, relative to the workspace folder:
    /// scenarios/&lt;analysis&gt;/&lt;task&gt;. A missing analysis id gives the "unassigned" folder.
    /// </summary>
    public static string ComputeRelativeWorkingDirectory(Guid? analysisId, Guid taskId) =>
        Path.Combine(
            "scenarios",
            analysisId?.ToString("N") ?? "unassigned",
            taskId.ToString("N"));
}
