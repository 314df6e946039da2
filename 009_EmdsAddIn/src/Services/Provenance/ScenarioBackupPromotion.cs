using System.IO;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Picks the model backup of an analysis that scenario model edits work against, and promotes it
/// to a shared backup folder.
/// </summary>
public static class ScenarioBackupPromotion
{
    /// <summary>
    /// Changed is true only when a backup's working directory moved. WorkingDirectory is the usable
    /// backup folder, or null when there is none.
    /// </summary>
    public sealed record Result(bool Changed, string? WorkingDirectory, bool CreatedFromSource)
    {
        public static Result Unchanged(string? workingDirectory = null) => new(false, workingDirectory, false);

        public static Result Promoted(string workingDirectory, bool createdFromSource = false) =>
            new(true, workingDirectory, createdFromSource);
    }

    /// <summary>
    /// With a source task id, that backup is promoted (CreatedFromSource); otherwise the most
    /// recently updated backup with a working directory. The promoted task's WorkingDirectory and,
    /// when empty, its ModelSnapshotId are updated in place.
    /// </summary>
    public static Result Promote(
        IReadOnlyList<EmdsTask> accessoryTasks,
        Guid? sourceModelSnapshotTaskId,
        Guid? analysisId)
    {
        ArgumentNullException.ThrowIfNull(accessoryTasks);
        var candidate = sourceModelSnapshotTaskId.HasValue
            ? accessoryTasks.FirstOrDefault(t => t.TaskId == sourceModelSnapshotTaskId.Value)
            : accessoryTasks
                .Where(t => !string.IsNullOrWhiteSpace(t.WorkingDirectory))
                .OrderByDescending(t => t.UpdatedAt)
                .FirstOrDefault();
        if (candidate?.WorkingDirectory is not { Length: > 0 } directory)
            return Result.Unchanged();

        var promoted = SharedModelBackup.EnsureSharedFromSnapshot(
            analysisId, candidate.TaskId, directory, string.Empty, Array.Empty<string>());
        if (string.Equals(promoted.WorkingDirectory, directory, StringComparison.OrdinalIgnoreCase))
            return Result.Unchanged(Directory.Exists(directory) ? directory : null);

        candidate.WorkingDirectory = promoted.WorkingDirectory;
        if (promoted.ModelSnapshotId.HasValue && !candidate.ModelSnapshotId.HasValue)
            candidate.ModelSnapshotId = promoted.ModelSnapshotId;
        candidate.UpdatedAt = DateTime.UtcNow;
        return Result.Promoted(promoted.WorkingDirectory, sourceModelSnapshotTaskId.HasValue);
    }
}
