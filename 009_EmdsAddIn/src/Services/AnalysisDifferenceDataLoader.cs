using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Loads the result tables of an analysis (from the workspace geodatabase) as difference
/// comparison candidates, each with the provenance of the run that wrote it, and merges them with
/// a scenario test's in-memory table.
/// </summary>
public static class AnalysisDifferenceDataLoader
{
    /// <summary>One source of candidates: an analysis's stored results or a test run's table.</summary>
    public sealed record AnalysisDifferenceDataset(
        string DisplayName,
        IReadOnlyList<DifferenceTableCandidate> Candidates,
        bool IsTestRun,
        Guid? RunId);

    private static DifferenceComparisonPreselection? _scenarioPreselection;

    /// <summary>The preselection of the last scenario test comparison, until it is cleared.</summary>
    public static DifferenceComparisonPreselection? ScenarioPreselection => _scenarioPreselection;

    /// <summary>Every readable result table of the analysis, newest first.</summary>
    public static async Task<IReadOnlyList<DifferenceTableCandidate>> LoadCandidatesAsync(Guid analysisId, CancellationToken ct = default)
    {
        using var ctx = WizardLauncher.NewContext();
        var analysis = await ctx.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.AnalysisId == analysisId, ct).ConfigureAwait(true);
        if (analysis == null)
            return Array.Empty<DifferenceTableCandidate>();
        var workspace = await ctx.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == analysis.WorkspaceId, ct).ConfigureAwait(true);
        var fgdbPath = workspace == null ? null : StudyOverlayProbe.WorkspaceGeodatabasePath(workspace);
        if (string.IsNullOrWhiteSpace(fgdbPath))
            return Array.Empty<DifferenceTableCandidate>();

        var results = (await ctx.Results.AsNoTracking().Where(r => r.AnalysisId == analysisId).ToListAsync(ct).ConfigureAwait(true))
            .OrderByDescending(r => r.CreatedAt).ToList();
        var runIds = results.Select(r => ResultMetadataDto.TryDeserialize(r.Metadata)?.WorkflowRunId)
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        var runs = await ctx.WorkflowRuns.AsNoTracking().Where(r => runIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct).ConfigureAwait(true);
        var taskNames = await ctx.Tasks.AsNoTracking().Where(t => t.AnalysisId == analysisId)
            .ToDictionaryAsync(t => t.TaskId, t => t.Name, ct).ConfigureAwait(true);

        var candidates = new List<DifferenceTableCandidate>();
        foreach (var result in results)
        {
            var tableName = string.IsNullOrWhiteSpace(result.TableName) ? result.LayerName : result.TableName!;
            DataTable table;
            try
            {
                table = await ResultFcLoader.LoadAsync(fgdbPath, tableName).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A result whose dataset is gone is left out of the comparison.
                StartupDiagnostics.Log($"AnalysisDifferenceDataLoader: {tableName} unreadable: {ex.Message}");
                continue;
            }
            var metadata = ResultMetadataDto.TryDeserialize(result.Metadata);
            WorkflowRun? run = metadata?.WorkflowRunId is { } rid && runs.TryGetValue(rid, out var found) ? found : null;
            var taskName = taskNames.TryGetValue(result.TaskId, out var n) ? n : tableName;
            var display = run?.Label is { Length: > 0 } label ? $"{taskName} ({label})" : taskName;
            candidates.Add(new DifferenceTableCandidate(display, tableName, table,
                result.WorkspaceId, result.StudyId, result.AnalysisId, result.TaskId, result.ResultId, fgdbPath,
                new ProvenanceSummary
                {
                    DisplayName = display,
                    ResultId = result.ResultId,
                    WorkspaceId = result.WorkspaceId,
                    StudyId = result.StudyId,
                    AnalysisId = result.AnalysisId,
                    TaskId = result.TaskId,
                    WorkflowRunId = metadata?.WorkflowRunId,
                    WorkflowStepRunId = metadata?.WorkflowStepRunId,
                    WorkflowDefinitionRevisionId = metadata?.WorkflowDefinitionRevisionId,
                    ParentRunId = run?.ParentRunId,
                    RunKind = run?.RunKind,
                    RunLabel = run?.Label,
                    RunStatus = run?.Status,
                    RunStartTime = run?.StartTime,
                    RunEndTime = run?.EndTime
                }));
        }
        return candidates;
    }

    /// <summary>
    /// The analysis's stored results as one dataset: the newest baseline run's tables first, or
    /// null when the analysis has no readable result.
    /// </summary>
    public static async Task<AnalysisDifferenceDataset?> LoadBestDatasetAsync(Guid analysisId, CancellationToken ct = default)
    {
        var candidates = await LoadCandidatesAsync(analysisId, ct).ConfigureAwait(true);
        if (candidates.Count == 0)
            return null;
        var ordered = candidates
            .OrderByDescending(c => string.Equals(c.Provenance?.RunKind, "baseline", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.Provenance?.RunStartTime ?? DateTime.MinValue)
            .ToList();
        return new AnalysisDifferenceDataset(ordered[0].DisplayName, ordered, false, ordered[0].Provenance?.WorkflowRunId);
    }

    /// <summary>A scenario test's table as a dataset with its own (in-memory) run id.</summary>
    public static AnalysisDifferenceDataset FromTestRun(DataTable table, Guid taskId, string displayName, Guid? sourceStepRunId)
    {
        ArgumentNullException.ThrowIfNull(table);
        var runId = Guid.NewGuid();
        var candidate = new DifferenceTableCandidate(displayName, table.TableName is { Length: > 0 } n ? n : displayName, table,
            TaskId: taskId,
            Provenance: new ProvenanceSummary
            {
                DisplayName = displayName,
                TaskId = taskId,
                WorkflowRunId = runId,
                WorkflowStepRunId = sourceStepRunId,
                RunKind = "scenario_test",
                RunLabel = displayName,
                RunStatus = "completed",
                RunStartTime = DateTime.UtcNow
            });
        return new AnalysisDifferenceDataset(displayName, new[] { candidate }, true, runId);
    }

    /// <summary>All datasets' candidates in order, each table once.</summary>
    public static IReadOnlyList<DifferenceTableCandidate> BuildMergedCandidates(IEnumerable<AnalysisDifferenceDataset> datasets) =>
        datasets.SelectMany(d => d.Candidates).DistinctBy(c => c.Table).ToList();

    /// <summary>
    /// The test run against the stored baseline run (or, without one, whatever the planner finds):
    /// remembered as <see cref="ScenarioPreselection"/> and returned; null without a test run.
    /// </summary>
    public static DifferenceComparisonPreselection? BuildScenarioTestPreselection(IReadOnlyList<AnalysisDifferenceDataset> datasets)
    {
        var test = datasets.LastOrDefault(d => d.IsTestRun && d.RunId.HasValue);
        if (test == null)
        {
            _scenarioPreselection = null;
            return null;
        }
        var baseline = datasets.FirstOrDefault(d => !d.IsTestRun && d.RunId.HasValue);
        _scenarioPreselection = new DifferenceComparisonPreselection(baseline?.RunId, test.RunId!.Value, true);
        return _scenarioPreselection;
    }

    /// <summary>Forgets the last scenario test preselection.</summary>
    public static void ClearScenarioPreselection() => _scenarioPreselection = null;
}
