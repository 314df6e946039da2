using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Resolves where a completed result belongs in the ArcGIS project:
/// <c>[Study] / [Analysis] / [Scenarios ?] / [Task]</c>. The <c>Scenarios</c> group
/// is added only for the outputs of a <b>scenario</b> run, so the same task in
/// baseline and in a scenario files separately.
/// Two resolution paths share one builder:
/// <list type="bullet">
/// <item><b>Runtime</b> (<see cref="ResultPlacementResolver.ResolveForResultAsync(EmdsDbContext, Result, string, CancellationToken)"/>)
/// — a just-saved result, given its <see cref="Result"/> row: asks whether the
/// result's producing <see cref="WorkflowRun"/> is a scenario run.</item>
/// <item><b>Scoped</b> (<see cref="ResultPlacementResolver.ResolveAsync(EmdsDbContext, Guid, Guid?, string, bool, CancellationToken)"/>)
/// — given an analysis + task scope and the scenario flag: loads the analysis, its
/// study's name and the study's root baseline name.</item>
/// </list>
/// </summary>
public static class ResultPlacementResolver
{
    /// <summary>
    /// Resolves placement for an analysis + (optional) task. <paramref name="scenarioRun"/>
    /// is authoritative (the runtime path supplies it from the producing run).
    /// </summary>
    public static async Task<ArcGisLayerPlacement> ResolveAsync(
        EmdsDbContext ctx,
        Guid analysisId,
        Guid? taskId,
        string? taskName,
        bool scenarioRun,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // An unknown analysis id yields null here; the placement is still built, with no study id,
        // study name or analysis name.
        var analysis = await ctx.Analyses.AsNoTracking()
            .Where(a => a.AnalysisId == analysisId)
            .Select(a => new { a.AnalysisId, a.StudyId, a.Name })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // The study name is looked up only once the analysis, and so its study id, is known.
        var studyName = analysis == null
            ? null
            : await ctx.Studies.AsNoTracking()
                .Where(s => s.StudyId == analysis.StudyId)
                .Select(s => s.Name)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

        string? rootBaselineName = null;
        if (analysis != null)
        {
            // Every analysis in the study, this one included, is loaded with its metadata so the
            // root baseline can be resolved from the scenario nodes they record.
            var studySiblings = await ctx.Analyses.AsNoTracking()
                .Where(a => a.StudyId == analysis.StudyId)
                .Select(a => new { a.AnalysisId, a.Name, a.Metadata })
                .ToListAsync(ct)
                .ConfigureAwait(false);
            rootBaselineName = ArcGisLayerOrganization.RootBaselineName(
                analysisId,
                studySiblings.ToDictionary(
                    a => a.AnalysisId,
                    a => (a.Name, Node: WorkspaceTreeNode.ReadScenarioOf(a.Metadata))));
        }

        // analysis?.StudyId is null for an unknown analysis, which leaves the study group and
        // every stamp map without an assessment id.
        return Build(analysis?.StudyId, studyName, analysisId, analysis?.Name,
            rootBaselineName, taskId, taskName, scenarioRun);
    }

    /// <summary>
    /// Runtime-path convenience: resolves placement for a <paramref name="result"/>
    /// row (the just-saved output of a run). Derives the scenario flag from the
    /// result's producing run (a run with <c>RunKind == "scenario"</c>), then
    /// delegates to <see cref="ResolveAsync(EmdsDbContext, Guid, Guid?, string, bool, CancellationToken)"/>.
    /// </summary>
    public static async Task<ArcGisLayerPlacement> ResolveForResultAsync(
        EmdsDbContext ctx, Result result, string? taskName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Metadata that does not deserialize, or carries no run id, leaves runKind null and the
        // result filed as baseline.
        var runId = Emds.Core.Domain.ResultMetadataDto.TryDeserialize(result.Metadata)?.WorkflowRunId;
        // A run id with no matching WorkflowRun row also yields null, so the result is again filed
        // as baseline.
        var runKind = runId is Guid id
            ? await ctx.WorkflowRuns.AsNoTracking()
                .Where(run => run.Id == id)
                .Select(run => run.RunKind)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false)
            : null;
        bool scenarioRun = IsScenarioRunKind(runKind);

        // An empty task id means no task: the task group then gets no match key and the stamps
        // carry no step id.
        return await ResolveAsync(
                ctx,
                result.AnalysisId,
                result.TaskId == Guid.Empty ? null : result.TaskId,
                taskName,
                scenarioRun,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>True when <paramref name="runKind"/> marks a scenario run
    /// (case-insensitive <c>"scenario"</c>).</summary>
    internal static bool IsScenarioRunKind(string? runKind) =>
        string.Equals(runKind, "scenario", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pure assembly of an <see cref="ArcGisLayerPlacement"/> from already-resolved
    /// facts — no database I/O. The branch-layout rules:
    /// <list type="bullet">
    /// <item>Study group is named by the placement's root group and stamped with the
    ///   study id when it is known.</item>
    /// <item>Analysis group is named from the analysis and the study's root baseline,
    ///   stamped with the study and analysis ids.</item>
    /// <item>A <c>Scenarios</c> group follows only when <paramref name="scenarioRun"/>.</item>
    /// <item>Task group is named by the placement's last nested group and stamped
    ///   with the task/step id when it is known.</item>
    /// <item>Layer stamps carry the study, analysis and step ids.</item>
    /// </list>
    /// </summary>
    internal static ArcGisLayerPlacement Build(
        Guid? studyId,
        string? studyName,
        Guid analysisId,
        string? analysisName,
        string? rootBaselineName,
        Guid? taskId,
        string? taskName,
        bool scenarioRun)
    {
        // The study and task labels come from this placement; only the analysis label is built
        // separately, because it also depends on the root baseline name.
        var root = scenarioRun
            ? ArcGisLayerOrganization.CreateScenarioResultPlacement(studyName, analysisName, taskName)
            : ArcGisLayerOrganization.CreateBaselineResultPlacement(studyName, analysisName, taskName);
        var rootLabel = root.RootGroup;
        var analysisLabel = ArcGisLayerOrganization.AnalysisGroupName(analysisName, rootBaselineName);
        // The root placement must have at least one nested group; the last is taken as the task
        // label and the first is carried on the analysis segment.
        var scopedTaskLabel = root.NestedGroups[root.NestedGroups.Count - 1];
        var audienceLabel = root.NestedGroups[0];

        // Stamps nest: each level copies its parent's map and adds one id, so with both ids known
        // the layer gets assessment_id (the study id), analysis_id and workflow_step_id.
        var studyStamps = new Dictionary<string, string>();
        if (studyId is Guid s)
            studyStamps["emds/assessment_id"] = s.ToString("D");

        // Copying keeps studyStamps free of the analysis id.
        var analysisStamps = new Dictionary<string, string>(studyStamps)
        {
            ["emds/analysis_id"] = analysisId.ToString("D")
        };

        var stepStamps = new Dictionary<string, string>(analysisStamps);
        if (taskId is Guid t)
            stepStamps["emds/workflow_step_id"] = t.ToString("D");

        var segments = new List<ArcGisGroupSegment>
        {
            // Study group: stamped with the study id whenever known.
            new(rootLabel, "study", studyId is null ? null : "emds/assessment_id",
                studyId?.ToString("D"), null)
            {
                // group_role goes only into this segment's own copy, so it never reaches
                // stepStamps and thus never the layer stamps.
                Stamps = new Dictionary<string, string>(studyStamps)
                {
                    ["emds/group_role"] = "study"
                }
            },
            // Analysis group: named from the analysis and the study's root baseline.
            new(analysisLabel, "analysis", "emds/analysis_id",
                analysisId.ToString("D"), new[] { audienceLabel })
            {
                Stamps = new Dictionary<string, string>(analysisStamps)
                {
                    ["emds/group_role"] = "analysis"
                }
            }
        };
        // The Scenarios group has no id of its own; it is matched on its group_role and carries
        // only analysis-level stamps.
        if (scenarioRun)
        {
            segments.Add(new ArcGisGroupSegment(
                "Scenarios", "scenarios", "emds/group_role", "scenarios", null)
            {
                Stamps = new Dictionary<string, string>(analysisStamps)
                {
                    ["emds/group_role"] = "scenarios"
                }
            });
        }
        // Without a task id the task segment has no match key or value.
        segments.Add(new ArcGisGroupSegment(
            scopedTaskLabel, "task", taskId is null ? null : "emds/workflow_step_id",
            taskId?.ToString("D"), null)
        {
            Stamps = new Dictionary<string, string>(stepStamps)
            {
                ["emds/group_role"] = "task"
            }
        });

        // Nested groups are every segment after the study, e.g. [analysis, Scenarios, task] for a
        // scenario run and [analysis, task] otherwise.
        return new ArcGisLayerPlacement(
            rootLabel,
            segments.Skip(1).Select(segment => segment.Name).ToArray(),
            false)
        {
            Segments = segments,
            LayerStamps = stepStamps
        };
    }

    /// <summary>
    /// Stamps for the ArcGIS layer itself: the placement's layer stamps plus the
    /// result id, source table name, layer role and (optional) topic name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LayerStamps(
        ArcGisLayerPlacement placement,
        Guid? resultId,
        string? tableName,
        string? engineKind,
        string? topicName = null)
    {
        // Copied so the placement's own stamps stay unchanged; null layer stamps count as empty.
        var stamps = new Dictionary<string, string>(placement.LayerStamps ?? new Dictionary<string, string>());
        // An empty result id is treated as absent.
        if (resultId is Guid resultGuid && resultGuid != Guid.Empty)
            stamps["emds/result_id"] = resultGuid.ToString("D");
        if (!string.IsNullOrWhiteSpace(tableName))
            stamps["emds/source_table_name"] = tableName!;
        // The layer role is always set, whatever engineKind is, null included.
        stamps["emds/layer_role"] = MapLayerStamps.ResultRole(engineKind);
        if (!string.IsNullOrWhiteSpace(topicName))
            stamps["emds/topic_name"] = topicName!;
        return stamps;
    }
}
