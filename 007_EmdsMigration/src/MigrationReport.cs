/*
 * Collects the counts, warnings and errors from one migration run and renders them as a plain-text
 * summary. The caller fills the counters and appends messages to the lists. Success depends only
 * on whether any error was recorded.
 */
namespace Emds.Migration;

/// <summary>
/// Outcome of a single migration run. Written as human-readable text.
/// </summary>
public sealed class MigrationReport
{
    public int WorkspacesMigrated { get; set; }
    public int StudiesMigrated { get; set; }
    public int AnalysesMigrated { get; set; }
    public int TasksMigrated { get; set; }
    public int OrphanedRowsSkipped { get; set; }
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Get-only lists that callers append to. Warnings never affect Success.
    /// </summary>
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();

    public bool Success => Errors.Count == 0;

    public override string ToString()
    {
        var lines = new List<string>
        {
            $"Migration {(Success ? "SUCCEEDED" : "FAILED")} in {Duration.TotalSeconds:F2}s",
            $"  Workspaces : {WorkspacesMigrated}",
            $"  Studies    : {StudiesMigrated}",
            $"  Analyses   : {AnalysesMigrated}",
            $"  Tasks      : {TasksMigrated}",
            $"  Skipped    : {OrphanedRowsSkipped} (orphaned legacy rows)"
        };
        // The warning and error sections appear only when they hold entries, each listed under its
        // count.
        if (Warnings.Count > 0) { lines.Add($"  Warnings   : {Warnings.Count}"); foreach (var w in Warnings) lines.Add("    - " + w); }
        if (Errors.Count > 0)   { lines.Add($"  Errors     : {Errors.Count}");   foreach (var e in Errors)   lines.Add("    - " + e); }
        return string.Join(Environment.NewLine, lines);
    }
}
