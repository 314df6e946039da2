/*
 * Validates and applies renames of Study, Analysis and Task records, then works out which map
 * group layers must follow. RenameAsync loads the tracked row and checks the new name against its
 * siblings with Problem. It then saves and records an activity event. For an analysis it also
 * renames a linked pipeline definition named in the "<name> Pipeline" form. Its outcome carries
 * the GroupRename list from GroupRenames, which MatchingGroups pairs with stamped group layers to
 * yield layer URIs and their new names.
 */
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Emds.AddIn.Services;

/// <summary>Naming rules and persistence for bounded inline renaming.</summary>
internal static class RenameService
{
    /// <summary>
    /// The limit is checked after trimming, so a name of exactly 255 characters is accepted.
    /// </summary>
    public const int MaximumLength = 255;

    /// <summary>Returns a localization key when <paramref name="newName"/> cannot be accepted.</summary>
    public static string? Problem(string? newName, string currentName, IEnumerable<string> siblingNames)
    {
        // A null name counts as empty, and surrounding spaces are ignored, so "  Flood  " is
        // judged as "Flood".
        string name = (newName ?? string.Empty).Trim();
        if (name.Length == 0) return "RenameNameEmpty";
        if (name.Length > MaximumLength) return "RenameNameTooLongFormat";
        // An unchanged name is accepted without looking at siblings, so a record can keep a name
        // that already collides. A case-only change such as "Alpha" to "alpha" is not ordinally
        // equal and goes on to the sibling check.
        if (string.Equals(name, currentName.Trim(), StringComparison.Ordinal)) return null;
        // Siblings clash case-insensitively. Siblings equal to the current name are ignored, so
        // renaming "Alpha" to "ALPHA" passes even if a sibling is named "alpha".
        bool taken = siblingNames.Any(sibling =>
            string.Equals((sibling ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase)
            && !string.Equals((sibling ?? string.Empty).Trim(), currentName.Trim(), StringComparison.OrdinalIgnoreCase));
        return taken ? "RenameNameTaken" : null;
    }

    /// <summary>Computes exact Study, Task, and Analysis Group display names for shadow reconciliation.</summary>
    public static IReadOnlyList<GroupRename> GroupRenames(
        ArchivableKind kind, Guid id, string newName,
        IReadOnlyDictionary<Guid, (string Name, Guid? ReadScenarioId)>? analyses = null)
    {
        // The name is trimmed here, so callers may pass untrimmed input, but not null.
        string name = newName.Trim();
        switch (kind)
        {
            case ArchivableKind.Study:
                return [new GroupRename("study", id, name)];
            case ArchivableKind.Task:
                return [new GroupRename("task", id, name)];
            // An analysis group name depends on its root baseline, so renaming one analysis can
            // change other analyses' group names; the whole map is recomputed.
            case ArchivableKind.Analysis:
                IReadOnlyDictionary<Guid, (string Name, Guid? ReadScenarioId)> map = analyses
                    ?? new Dictionary<Guid, (string Name, Guid? ReadScenarioId)>();
                // Copies the map with only the renamed entry's name replaced, keeping its read
                // scenario.
                Dictionary<Guid, (string Name, Guid? ReadScenarioId)> updated = map.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Key == id ? (name, pair.Value.ReadScenarioId) : pair.Value);
                // When the id is missing, as when no map is given, it is added with no read
                // scenario, so the result always covers the renamed analysis.
                if (!updated.ContainsKey(id)) updated[id] = (name, null);
                List<GroupRename> renames = [];
                foreach ((Guid analysisId, (string Name, Guid? ReadScenarioId) entry) in updated)
                {
                    string desired = ArcGisLayerOrganization.AnalysisGroupName(
                        entry.Name, ArcGisLayerOrganization.RootBaselineName(analysisId, updated));
                    // The old group name is computed from the unmodified map. An entry absent from
                    // it yields null, which never equals the desired name.
                    string? old = map.TryGetValue(analysisId, out (string Name, Guid? ReadScenarioId) original)
                        ? ArcGisLayerOrganization.AnalysisGroupName(
                            original.Name, ArcGisLayerOrganization.RootBaselineName(analysisId, map))
                        : null;
                    // The renamed analysis is always listed; any other is listed only when its
                    // computed group name actually changes.
                    if (analysisId == id || !string.Equals(desired, old, StringComparison.Ordinal))
                        renames.Add(new GroupRename("analysis", analysisId, desired));
                }
                return renames;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>Maps included group stamps to exact renamed Study, Analysis, or Task group names.</summary>
    public static IReadOnlyList<(string Uri, string NewName)> MatchingGroups(
        IEnumerable<MapLayerSnapshot> members, IReadOnlyList<GroupRename> renames)
    {
        List<(string Uri, string NewName)> matches = [];
        // Only group layers can match a rename.
        foreach (MapLayerSnapshot member in members.Where(member => member.IsGroup))
        {
            string role = member.Stamp("emds/group_role");
            // The role stamp decides which id stamp to read. An unknown role yields null and the
            // layer is skipped.
            string? stamp = role switch
            {
                "study" => "emds/assessment_id",
                "analysis" => "emds/analysis_id",
                "task" => "emds/workflow_step_id",
                _ => null
            };
            // Groups whose id stamp is missing or not a GUID are skipped.
            if (stamp == null || !Guid.TryParse(member.Stamp(stamp), out Guid id)) continue;
            GroupRename? match = renames.FirstOrDefault(item => item.Role == role && item.Id == id);
            // Groups already showing the new name are left out, so every returned pair needs a
            // change.
            if (match != null && !string.Equals(member.Name, match.NewName, StringComparison.Ordinal))
                matches.Add((member.Uri, match.NewName));
        }
        return matches;
    }

    public static async Task<string?> CurrentNameAsync(
        EmdsDbContext ctx, ArchivableKind kind, Guid id, CancellationToken ct = default)
    {
        // Reads without tracking. It yields null for a missing row or an unknown kind.
        return kind switch
        {
            ArchivableKind.Study => await ctx.Studies.AsNoTracking().Where(row => row.StudyId == id)
                .Select(row => row.Name).FirstOrDefaultAsync(ct).ConfigureAwait(false),
            ArchivableKind.Analysis => await ctx.Analyses.AsNoTracking().Where(row => row.AnalysisId == id)
                .Select(row => row.Name).FirstOrDefaultAsync(ct).ConfigureAwait(false),
            ArchivableKind.Task => await ctx.Tasks.AsNoTracking().Where(row => row.TaskId == id)
                .Select(row => row.Name).FirstOrDefaultAsync(ct).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>Renames a Study, Analysis, or Task, renames a matching pipeline definition, and records the change.</summary>
    public static async Task<RenameOutcome> RenameAsync(
        EmdsDbContext ctx, ArchivableKind kind, Guid id, string newName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A null name becomes empty, which Problem reports as RenameNameEmpty.
        string desired = (newName ?? string.Empty).Trim();
        DateTime now = DateTime.UtcNow;
        ActivityEvent activity = new() { Kind = "renamed" };
        Guid? analysisId = null;
        IReadOnlyDictionary<Guid, (string Name, Guid? ReadScenarioId)>? analysisMap = null;
        string label;
        string beforeName;

        switch (kind)
        {
            case ArchivableKind.Study:
                Study? study = await ctx.Studies.FirstOrDefaultAsync(row => row.StudyId == id, ct)
                    .ConfigureAwait(false);
                // A missing row fails with an empty before-name, since there is no name to report.
                if (study == null) return new RenameOutcome(false, "RenameItemGone", string.Empty, []);
                // Study names must be unique within the workspace; the study itself is excluded.
                List<string> studySiblings = await ctx.Studies.AsNoTracking().Where(row =>
                    row.WorkspaceId == study.WorkspaceId && row.StudyId != id).Select(row => row.Name)
                    .ToListAsync(ct).ConfigureAwait(false);
                string? problem = Problem(desired, study.Name, studySiblings);
                if (problem != null) return new RenameOutcome(false, problem, study.Name, []);
                beforeName = study.Name;
                label = "Study area";
                study.Name = desired;
                study.UpdatedAt = now;
                activity.WorkspaceId = study.WorkspaceId;
                activity.StudyId = study.StudyId;
                break;
            case ArchivableKind.Analysis:
                Analysis? analysis = await ctx.Analyses.FirstOrDefaultAsync(row => row.AnalysisId == id, ct)
                    .ConfigureAwait(false);
                if (analysis == null) return new RenameOutcome(false, "RenameItemGone", string.Empty, []);
                // All analyses of the study are read, including this one, because the group map
                // needs every analysis. This one is filtered out only for validation.
                var siblingAnalyses = await ctx.Analyses.AsNoTracking().Where(row =>
                    row.StudyId == analysis.StudyId)
                    .Select(row => new { row.AnalysisId, row.Name, row.Metadata })
                    .ToListAsync(ct).ConfigureAwait(false);
                string? analysisProblem = Problem(desired, analysis.Name,
                    siblingAnalyses.Where(row => row.AnalysisId != id).Select(row => row.Name));
                if (analysisProblem != null) return new RenameOutcome(false, analysisProblem, analysis.Name, []);
                // The map is built from projected values read before the rename, so it holds the
                // old names that GroupRenames compares against.
                analysisMap = siblingAnalyses.ToDictionary(row => row.AnalysisId,
                    row => (row.Name, WorkspaceTreeNode.ReadScenarioOf(row.Metadata)));
                beforeName = analysis.Name;
                label = "Analysis";
                analysis.Name = desired;
                analysis.UpdatedAt = now;
                // The pipeline is renamed before saving, so its changes go out in the same
                // SaveChangesAsync as the analysis.
                await RenamePipelineAsync(ctx, analysis.WorkspaceId, ShadowPipelineSyncService.ShadowDefinitionIdOf(
                    analysis.Metadata), beforeName, desired, now, ct).ConfigureAwait(false);
                activity.WorkspaceId = analysis.WorkspaceId;
                activity.StudyId = analysis.StudyId;
                activity.AnalysisId = analysis.AnalysisId;
                break;
            case ArchivableKind.Task:
                EmdsTask? task = await ctx.Tasks.FirstOrDefaultAsync(row => row.TaskId == id, ct)
                    .ConfigureAwait(false);
                if (task == null) return new RenameOutcome(false, "RenameItemGone", string.Empty, []);
                // Task names must be unique among tasks sharing both the analysis and the parent
                // task.
                List<string> taskSiblings = await ctx.Tasks.AsNoTracking().Where(row =>
                    row.AnalysisId == task.AnalysisId && row.ParentTaskId == task.ParentTaskId
                    && row.TaskId != id).Select(row => row.Name).ToListAsync(ct).ConfigureAwait(false);
                string? taskProblem = Problem(desired, task.Name, taskSiblings);
                if (taskProblem != null) return new RenameOutcome(false, taskProblem, task.Name, []);
                beforeName = task.Name;
                label = "Task";
                task.Name = desired;
                task.UpdatedAt = now;
                // Set only for tasks, so the shadow pipeline sync runs only after a task rename.
                analysisId = task.AnalysisId;
                activity.WorkspaceId = task.WorkspaceId;
                activity.StudyId = task.StudyId;
                activity.AnalysisId = task.AnalysisId;
                activity.TaskId = task.TaskId;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }

        // An unchanged name returns before any save or log. The outcome carries a null key,
        // whereas failures carry one.
        if (string.Equals(beforeName, desired, StringComparison.Ordinal))
            return new RenameOutcome(false, null, beforeName, []);
        // Saving happens before the activity is recorded and the shadow sync runs, so both see the
        // persisted name.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        activity.Summary = $"{label} '{beforeName}' renamed to '{desired}'";
        activity.BeforeJson = JsonSerializer.Serialize(new { name = beforeName });
        activity.AfterJson = JsonSerializer.Serialize(new { name = desired });
        await ActivityLog.TryRecordAsync(ctx, activity, ct).ConfigureAwait(false);
        if (analysisId is Guid changedAnalysis)
            await ShadowPipelineSyncService.TrySyncForAnalysisAsync(ctx, changedAnalysis, ct).ConfigureAwait(false);
        // Group renames use the map captured before the rename. For studies and tasks the map is
        // null, giving a single entry.
        return new RenameOutcome(true, null, beforeName, GroupRenames(kind, id, desired, analysisMap));
    }

    private static async Task RenamePipelineAsync(
        EmdsDbContext ctx, Guid workspaceId, Guid? definitionId, string oldName, string newName,
        DateTime now, CancellationToken ct)
    {
        // An analysis with no linked definition id has no pipeline to rename.
        if (definitionId is not Guid id) return;
        WorkflowDefinition? row = await ctx.WorkflowDefinitions.FirstOrDefaultAsync(
            definition => definition.WorkflowDefinitionId == id, ct).ConfigureAwait(false);
        // The pipeline is renamed only while its name still follows the old pattern, for example
        // "Flood Pipeline" for analysis "Flood"; otherwise it is left alone.
        if (row == null || !string.Equals(row.Name, oldName + " Pipeline", StringComparison.Ordinal)) return;
        string target = newName + " Pipeline";
        // If another definition in the workspace already has the target name, nothing is changed,
        // leaving the old pipeline name.
        if (await ctx.WorkflowDefinitions.AnyAsync(definition => definition.WorkspaceId == workspaceId
            && definition.Name == target, ct).ConfigureAwait(false)) return;
        row.Name = target;
        row.UpdatedAt = now;
        // If the payload cannot be parsed, the JSON error is swallowed. The row's new name still
        // stands and the payload stays as it was.
        try
        {
            Emds.Workflow.Steps.WorkflowDefinitionPayload? payload =
                Emds.Workflow.Steps.WorkflowDefinitionJson.Deserialize(row.Payload);
            // The payload's embedded name is updated only when it also matches the old pattern.
            if (payload != null && string.Equals(payload.Name, oldName + " Pipeline", StringComparison.Ordinal))
            {
                payload.Name = target;
                row.Payload = Emds.Workflow.Steps.WorkflowDefinitionJson.Serialize(payload);
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
    }
}
