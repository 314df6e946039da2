using System.IO;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>Where a promoted backup now lives, and the snapshot it was made from when known.</summary>
public sealed record SharedModelBackupLocation(string WorkingDirectory, Guid? ModelSnapshotId);

/// <summary>
/// Model backups: tasks that keep a copy of a model snapshot's files. Promoting a backup copies
/// its snapshot folder into a shared folder that scenario clones can edit against.
/// </summary>
public static class SharedModelBackup
{
    /// <summary>A backup task (engine type prefix) that belongs to a model snapshot.</summary>
    public static bool IsAccessoryOfModelSnapshotRoot(EmdsTask task) =>
        task.ModelSnapshotId.HasValue &&
        task.EngineType.StartsWith(ModelLinkService.BackupEngineTypePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the snapshot folder (and the extra files) into
    /// &lt;base&gt;/shared/&lt;analysis&gt;/&lt;backup task&gt;, where base is the rooted target
    /// working directory or else the snapshot folder's parent. Files already there are kept. A
    /// missing snapshot folder, or one that already is the shared folder, is returned unchanged.
    /// The snapshot id is read from the snapshot folder's name when that is a GUID.
    /// </summary>
    public static SharedModelBackupLocation EnsureSharedFromSnapshot(
        Guid? analysisId,
        Guid backupTaskId,
        string snapshotDirectory,
        string targetWorkingDirectory,
        IReadOnlyList<string> extraFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotDirectory);
        var source = Path.GetFullPath(snapshotDirectory);
        var snapshotId = Guid.TryParse(Path.GetFileName(Path.TrimEndingDirectorySeparator(source)), out var parsed)
            ? parsed
            : (Guid?)null;
        if (!Directory.Exists(source))
            return new SharedModelBackupLocation(snapshotDirectory, snapshotId);

        var baseDirectory = !string.IsNullOrWhiteSpace(targetWorkingDirectory) && Path.IsPathRooted(targetWorkingDirectory)
            ? targetWorkingDirectory
            : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source)) ?? source;
        var shared = Path.GetFullPath(Path.Combine(
            baseDirectory,
            "shared",
            analysisId?.ToString("N") ?? "unassigned",
            backupTaskId.ToString("N")));
        if (string.Equals(
                Path.TrimEndingDirectorySeparator(shared),
                Path.TrimEndingDirectorySeparator(source),
                StringComparison.OrdinalIgnoreCase))
            return new SharedModelBackupLocation(snapshotDirectory, snapshotId);

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(shared, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!File.Exists(target))
                File.Copy(file, target);
        }
        Directory.CreateDirectory(shared);
        foreach (var file in extraFiles.Where(File.Exists))
        {
            var target = Path.Combine(shared, Path.GetFileName(file));
            if (!File.Exists(target))
                File.Copy(file, target);
        }

        return new SharedModelBackupLocation(shared, snapshotId);
    }
}
