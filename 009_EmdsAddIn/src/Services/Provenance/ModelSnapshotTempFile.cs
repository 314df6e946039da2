namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Owns a temporary model snapshot copy that is deleted on dispose.
/// </summary>
public sealed class ModelSnapshotTempFile : IAsyncDisposable
{
    public ModelSnapshotTempFile(Guid modelSnapshotId, string tempPath)
    {
        ModelSnapshotId = modelSnapshotId;
        TempPath = tempPath;
    }

    public Guid ModelSnapshotId { get; }

    /// <summary>Path of the temp model bytes.</summary>
    public string TempPath { get; }

    /// <summary>
    /// Delete failures, such as a locked file, are swallowed so disposal never throws. In that case
    /// the temp file may remain on disk.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            if (File.Exists(TempPath))
            {
                File.Delete(TempPath);
            }
        }
        catch
        {
            // best-effort temp cleanup
        }

        return ValueTask.CompletedTask;
    }
}
