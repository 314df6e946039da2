/*
 * Turns a request to delete a study area, an analysis or a task into a plan and then carries it
 * out against the workspace's SQLite database. PreviewAsync loads every row of the target's
 * workspace and projects the rows into a catalog. DeletionPlan.Build walks that catalog from the
 * chosen root, and PreviewAsync wraps the plan, the display names and the result layer keys in a
 * DeletionPreview. Confirmation turns that preview into prompt text, and MapRemovals picks the map
 * layers to drop. ApplyAsync deletes the planned rows, dependents first, in one transaction, then
 * logs the deletion and resyncs shadow pipelines. A preview has to be built first, because
 * ApplyAsync and MapRemovals act only on the ids its plan holds.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.AddIn.Properties;
using Emds.Core.Domain;
using Emds.Core.Provenance;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Deletes a study area, an analysis or a task with everything beneath it.
/// <para>
/// The deletion is planned against the whole workspace first, so that the
/// confirmation prompt can name what goes, and then applied in a single
/// transaction. Tasks a reversal restores are unhidden in the same
/// transaction.
/// </para>
/// </summary>
internal static class DeletionService
{
    /// <summary>
    /// Forwards to the resource formatter; each key names a format string used for the prompt lines
    /// in Confirmation.
    /// </summary>
    internal static string Format(string key, params object[] args) => Resources.Format(key, args);

    /// <summary>Maps the deletion target onto the supported-delete planner's kind.</summary>
    public static DeletableKind ToDeletable(ArchivableKind kind) => kind switch
    {
        ArchivableKind.Study => DeletableKind.Study,
        ArchivableKind.Analysis => DeletableKind.Analysis,
        _ => DeletableKind.Task,
    };

    /// <summary>
    /// Plan keys are parsed back to Guids for the database queries; a key that is not Guid text
    /// makes Guid.Parse throw a FormatException.
    /// </summary>
    internal static List<Guid> ToGuids(IEnumerable<string> keys) => keys.Select(Guid.Parse).ToList();

    /// <summary>
    /// Reads a JSON array of strings from a task column, such as its input or result tables. Blank
    /// text, the JSON literal null, malformed JSON or a non-array all give an empty list, and null
    /// or empty entries are dropped, so ["a","",null] yields ["a"].
    /// </summary>
    private static IReadOnlyList<string> JsonList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<string>();
        try
        {
            return (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                .OfType<string>().Where(s => s.Length > 0).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Keeps the non-null values that hold more than whitespace, but returns them untrimmed: (" ",
    /// "x", null, " y ") yields ["x", " y "].
    /// </summary>
    private static IReadOnlyList<string> NonEmpty(params string?[] values) =>
        values.OfType<string>().Where(v => v.Trim().Length > 0).ToList();

    // A hide written by a scenario replacement names the task that replaced
    // the hidden one.
    internal static string? ReplacedBy(string? metadata)
    {
        // Blank metadata carries no hide record, so nothing replaced the task.
        if (string.IsNullOrWhiteSpace(metadata))
            return null;
        try
        {
            var workspace = JsonNode.Parse(metadata)?["workspace"];
            // The replacing task's id is read only when hidden_reason is exactly
            // "replaced_by_scenario"; any other reason, or none, gives null.
            return workspace?["hidden_reason"]?.GetValue<string>() == "replaced_by_scenario"
                ? workspace["replaced_by_task_id"]?.ToString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed JSON, a root that is not an object, or a hidden_reason that is not a
            // string all count as "not replaced" instead of failing the preview.
            return null;
        }
    }

    /// <summary>Plans a deletion against the workspace database: &lt;paramref name="id"/&gt; names the study area, its analysis or its operation.</summary>
    public static async Task<DeletionPreview?> PreviewAsync(
        EmdsDbContext ctx, ArchivableKind kind, Guid id, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // These defaults are overwritten in every branch that does not return early.
        var workspaceId = Guid.Empty;
        var name = string.Empty;
        string? fgdb = null;

        // Any kind other than Study or Analysis is looked up as a task, matching the fallback in
        // ToDeletable.
        switch (kind)
        {
            case ArchivableKind.Study:
            {
                var root = await ctx.Studies.AsNoTracking()
                    .Where(r => r.StudyId == id).Select(r => new { r.WorkspaceId, r.Name }).FirstOrDefaultAsync(ct)
                    .ConfigureAwait(false);
                // A root that no longer exists yields a null preview, and nothing further is read.
                if (root is null)
                    return null;
                workspaceId = root.WorkspaceId;
                name = root.Name;
                break;
            }
            case ArchivableKind.Analysis:
            {
                var root = await ctx.Analyses.AsNoTracking()
                    .Where(r => r.AnalysisId == id).Select(r => new { r.WorkspaceId, r.Name }).FirstOrDefaultAsync(ct)
                    .ConfigureAwait(false);
                if (root is null)
                    return null;
                workspaceId = root.WorkspaceId;
                name = root.Name;
                break;
            }
            default:
            {
                var root = await ctx.Tasks.AsNoTracking()
                    .Where(r => r.TaskId == id).Select(r => new { r.WorkspaceId, r.Name }).FirstOrDefaultAsync(ct)
                    .ConfigureAwait(false);
                if (root is null)
                    return null;
                workspaceId = root.WorkspaceId;
                name = root.Name;
                break;
            }
        }

        // The file geodatabase is assumed to sit beside the project file; a project file ending in
        // proj/site.aprx gives proj/data.gdb. A blank project file, or one with no directory part,
        // leaves fgdb null, and the result layer keys are then built with a null path.
        var projectFile = await ctx.Workspaces.AsNoTracking()
            .Where(w => w.WorkspaceId == workspaceId).Select(w => w.ProjectFile).FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        var folder = string.IsNullOrWhiteSpace(projectFile) ? null : Path.GetDirectoryName(projectFile);
        fgdb = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "data.gdb");

        // Every row of the workspace is loaded, not just the subtree under the root, so the
        // planner sees the whole workspace when it decides what goes.
        var studies = await ctx.Studies.AsNoTracking().Where(r => r.WorkspaceId == workspaceId).ToListAsync(ct)
            .ConfigureAwait(false);
        var analyses = await ctx.Analyses.AsNoTracking().Where(r => r.WorkspaceId == workspaceId).ToListAsync(ct)
            .ConfigureAwait(false);
        var tasks = await ctx.Tasks.AsNoTracking().Where(r => r.WorkspaceId == workspaceId).ToListAsync(ct)
            .ConfigureAwait(false);
        var results = await ctx.Results.AsNoTracking().Where(r => r.WorkspaceId == workspaceId).ToListAsync(ct)
            .ConfigureAwait(false);
        var definitions = await ctx.WorkflowDefinitions.AsNoTracking().Where(r => r.WorkspaceId == workspaceId)
            .ToListAsync(ct).ConfigureAwait(false);
        var runs = await ctx.WorkflowRuns.AsNoTracking().Where(r => r.WorkspaceId == workspaceId).ToListAsync(ct)
            .ConfigureAwait(false);
        var runIds = runs.Select(r => r.Id).ToList();
        var resultIds = results.Select(r => r.ResultId).ToList();
        // Step runs and lineage carry no workspace filter here; they are reached through the ids
        // of this workspace's runs and results.
        var stepRuns = await ctx.WorkflowStepRuns.AsNoTracking().Where(r => runIds.Contains(r.RunId))
            .ToListAsync(ct).ConfigureAwait(false);
        var lineage = await ctx.ResultLineages.AsNoTracking().Where(r => resultIds.Contains(r.ResultId))
            .ToListAsync(ct).ConfigureAwait(false);

        // Each result's metadata is parsed once and reused for the catalog and the layer keys.
        // Unparsable metadata gives null, which the ?. and ?? below turn into "not a raster" and
        // "no result columns".
        var resultMetadata = results.ToDictionary(r => r.ResultId,
            r => ResultMetadataDto.TryDeserialize(r.Metadata));

        // Every id, nullable ones such as ParentTaskId included, goes through DeletionPlan.Key, so
        // the plan's strings and the lookups below agree. A task's layer names join its output
        // layer with the tables in its ResultTables JSON, minus blanks.
        var plan = DeletionPlan.Build(new DeletionCatalog(
            studies.Select(s => new CatalogStudy(DeletionPlan.Key(s.StudyId), s.Name,
                NonEmpty(StudyOverlayName.Resolve(s)), NonEmpty(s.ReferenceLayerName))).ToList(),
            analyses.Select(a => new CatalogAnalysis(DeletionPlan.Key(a.AnalysisId), DeletionPlan.Key(a.StudyId),
                a.Name, DeletionPlan.Key(WorkspaceTreeNode.ReadScenarioOf(a.Metadata)),
                DeletionPlan.Key(ShadowPipelineSyncService.ShadowDefinitionIdOf(a.Metadata)),
                NonEmpty(a.OutputLayerName))).ToList(),
            tasks.Select(t => new CatalogTask(DeletionPlan.Key(t.TaskId), DeletionPlan.Key(t.AnalysisId),
                DeletionPlan.Key(t.ParentTaskId), t.Name,
                NonEmpty(new[] { t.OutputLayerName }.Concat(JsonList(t.ResultTables)).ToArray()),
                JsonList(t.InputTables), ReplacedBy(t.Metadata))).ToList(),
            results.Select(r => new CatalogResult(DeletionPlan.Key(r.ResultId), DeletionPlan.Key(r.TaskId),
                DeletionPlan.Key(r.AnalysisId), r.TableName,
                resultMetadata[r.ResultId]?.IsRaster ?? false,
                resultMetadata[r.ResultId]?.ResultColumns ?? new List<string>())).ToList(),
            definitions.Select(d => new CatalogDefinition(DeletionPlan.Key(d.WorkflowDefinitionId), d.Name, d.Payload))
                .ToList(),
            runs.Select(r => new CatalogRun(DeletionPlan.Key(r.Id), DeletionPlan.Key(r.StudyId),
                DeletionPlan.Key(r.AnalysisId), DeletionPlan.Key(r.WorkflowDefinitionId))).ToList(),
            stepRuns.Select(s => new CatalogStepRun(DeletionPlan.Key(s.Id), DeletionPlan.Key(s.RunId),
                DeletionPlan.Key(s.TaskId), DeletionPlan.Key(s.ResultId))).ToList(),
            lineage.Select(l => new CatalogLineage(DeletionPlan.Key(l.Id), DeletionPlan.Key(l.ResultId),
                DeletionPlan.Key(l.StepRunId), DeletionPlan.Key(l.RunId))).ToList()),
            ToDeletable(kind), DeletionPlan.Key(id));

        // Ordinal sets over the plan's keys filter the loaded rows down to the names shown in the
        // prompt.
        var deletedAnalyses = plan.Analyses.ToHashSet(StringComparer.Ordinal);
        var deletedTasks = plan.Tasks.ToHashSet(StringComparer.Ordinal);
        var unhide = plan.UnhideTasks.ToHashSet(StringComparer.Ordinal);
        var deletedResults = plan.Results.ToHashSet(StringComparer.Ordinal);

        // Names keep the order in which the rows were loaded. Each deleted result becomes a
        // ResultLayerKey built with the geodatabase path, for matching unstamped map layers later.
        return new DeletionPreview(kind, id, workspaceId, name, fgdb, plan,
            analyses.Where(a => deletedAnalyses.Contains(DeletionPlan.Key(a.AnalysisId))).Select(a => a.Name).ToList(),
            tasks.Where(t => deletedTasks.Contains(DeletionPlan.Key(t.TaskId))).Select(t => t.Name).ToList(),
            tasks.Where(t => unhide.Contains(DeletionPlan.Key(t.TaskId))).Select(t => t.Name).ToList(),
            results.Where(r => deletedResults.Contains(DeletionPlan.Key(r.ResultId)))
                .Select(r => ResultLayerKey.For(r, fgdb, resultMetadata[r.ResultId])).ToList());
    }

    /// <summary>Human-readable lines for the confirmation prompt.</summary>
    public static (string Intro, IReadOnlyList<string> Details, string? NotRestorable) Confirmation(DeletionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        var plan = preview.Plan;
        // The intro line depends only on the root's kind; anything other than Study or Analysis
        // reads as a task.
        var intro = preview.Kind switch
        {
            ArchivableKind.Study => Format("DeleteStudyIntroFormat", preview.Name),
            ArchivableKind.Analysis => Format("DeleteAnalysisIntroFormat", preview.Name),
            _ => Format("DeleteTaskIntroFormat", preview.Name),
        };

        var details = new List<string>();

        // Each detail line is added only when its count is non-zero, so a plain task delete may
        // list just the task and the map line.
        if (preview.AnalysisNames.Count > 0)
            details.Add(Format("DeleteAnalysesFormat", preview.AnalysisNames.Count, string.Join(", ", preview.AnalysisNames)));
        if (preview.TaskNames.Count > 0)
            details.Add(Format("DeleteTasksFormat", preview.TaskNames.Count, string.Join(", ", preview.TaskNames)));
        if (plan.Results.Count > 0)
            details.Add(Format("DeleteResultsFormat", plan.Results.Count));
        // Runs and step runs share one line, added when either count is non-zero; 2 runs and 0
        // step runs still produce it.
        if (plan.Runs.Count + plan.StepRuns.Count > 0)
            details.Add(Format("DeleteRunsFormat", plan.Runs.Count, plan.StepRuns.Count));

        // A dataset with no listed columns is dropped whole; one with columns loses only those
        // columns and gets a line of its own below.
        var droppedWhole = plan.Datasets.Where(d => d.Columns.Count == 0).Select(d => d.Table).ToList();
        if (droppedWhole.Count > 0)
            details.Add(Format("DeleteDatasetsFormat", droppedWhole.Count, string.Join(", ", droppedWhole)));
        foreach (var dataset in plan.Datasets.Where(d => d.Columns.Count > 0))
            details.Add(Format("DeleteColumnsFormat", dataset.Table, string.Join(", ", dataset.Columns)));

        // The map line is always added, whatever else the plan holds.
        details.Add(Resources.ResourceString("DeleteMapLine"));
        if (preview.UnhideNames.Count > 0)
            details.Add(Format("DeleteUnhideFormat", string.Join(", ", preview.UnhideNames)));

        // Pipelines the plan names are reported apart from the details as not restorable; the
        // value is null when there are none.
        var notRestorable = plan.Pipelines.Count > 0
            ? Format("DeletePipelinesFormat", string.Join(", ", plan.Pipelines))
            : null;

        return (intro, details, notRestorable);
    }

    /// <summary>Removes everything the preview names and records the deletion in activity_log.</summary>
    public static async Task<bool> ApplyAsync(EmdsDbContext ctx, DeletionPreview preview, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(preview);

        var plan = preview.Plan;
        // Plan keys are parsed back to Guids; Guid.Parse throws on a malformed key before anything
        // is deleted.
        var studies = ToGuids(plan.Studies);
        var analyses = ToGuids(plan.Analyses);
        var tasks = ToGuids(plan.Tasks);
        var results = ToGuids(plan.Results);
        var stepRuns = ToGuids(plan.StepRuns);
        var runs = ToGuids(plan.Runs);
        var lineage = ToGuids(plan.Lineage);
        var definitions = ToGuids(plan.Definitions);

        // A plan with no study, analysis or task ids leaves the database untouched and reports
        // false.
        if (studies.Count + analyses.Count + tasks.Count == 0)
            return false;

        var unhide = ToGuids(plan.UnhideTasks);

        // Surviving analyses that lose or regain a task here; their shadow
        // pipelines are resynced once the deletion is committed. Read before
        // any task row is removed.
        var keep = await ctx.Tasks.AsNoTracking()
            .Where(t => tasks.Contains(t.TaskId) || unhide.Contains(t.TaskId))
            .Select(t => t.AnalysisId).Distinct().ToListAsync(ct).ConfigureAwait(false);
        // Analyses deleted here need no resync. Deleting task T of analysis A leaves keep = [A];
        // deleting A itself empties keep, apart from analyses whose tasks are unhidden.
        keep.RemoveAll(analyses.Contains);

        // The task's engine type is read before its row is deleted, because the log entry needs it
        // afterwards.
        string? engineType = null;
        if (preview.Kind == ArchivableKind.Task)
            engineType = await ctx.Tasks.AsNoTracking().Where(t => t.TaskId == preview.Id)
                .Select(t => t.EngineType).FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // The workspace, study and analysis ids for the activity entry are captured before the
        // rows vanish; a study delete records no analysis id.
        var cascade = preview.Kind switch
        {
            ArchivableKind.Study => await ctx.Studies.AsNoTracking().Where(r => r.StudyId == preview.Id)
                .Select(r => new { r.WorkspaceId, StudyId = (Guid?)r.StudyId, AnalysisId = (Guid?)null })
                .FirstOrDefaultAsync(ct).ConfigureAwait(false),
            ArchivableKind.Analysis => await ctx.Analyses.AsNoTracking().Where(r => r.AnalysisId == preview.Id)
                .Select(r => new { r.WorkspaceId, StudyId = (Guid?)r.StudyId, AnalysisId = (Guid?)r.AnalysisId })
                .FirstOrDefaultAsync(ct).ConfigureAwait(false),
            _ => await ctx.Tasks.AsNoTracking().Where(r => r.TaskId == preview.Id)
                .Select(r => new { r.WorkspaceId, StudyId = (Guid?)r.StudyId, AnalysisId = (Guid?)r.AnalysisId })
                .FirstOrDefaultAsync(ct).ConfigureAwait(false),
        };

        // If the root is already gone, nothing is deleted and the call reports false.
        if (cascade is null)
            return false;

        // Lists the database's tables for DeleteIfPresent, ignoring case. The column is aliased
        // "Value" because EF Core maps a scalar SqlQueryRaw result from a column of that name.
        var tables = (await ctx.Database.SqlQueryRaw<string>(
            "SELECT name AS \"Value\" FROM sqlite_master WHERE type = 'table'").ToListAsync(ct).ConfigureAwait(false))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Rows of tables the workspace may not have are deleted only where
        // the table exists.
        async Task DeleteIfPresent<TEntity>(IQueryable<TEntity> rows) where TEntity : class
        {
            // The table name comes from the EF model; an entity type with no table name falls back
            // to the empty string and is skipped.
            var table = ctx.Model.FindEntityType(typeof(TEntity))?.GetTableName() ?? string.Empty;
            if (tables.Contains(table))
                await rows.ExecuteDeleteAsync(ct).ConfigureAwait(false);
        }

        // ExecuteDeleteAsync sends each delete straight to SQL, bypassing the change tracker, so
        // rows are removed dependents-first. The deletes and the unhide share this transaction; if
        // any step throws, the transaction is disposed without a commit and none of them stays.
        await using (var tx = await ctx.Database.BeginTransactionAsync(ct).ConfigureAwait(false))
        {
            // Lineage first, on either of its keys.
            await ctx.ResultLineages.Where(r => lineage.Contains(r.Id) || results.Contains(r.ResultId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then the artifact edges and bindings of the runs and step runs,
            await ctx.WorkflowArtifactEdges
                .Where(r => runs.Contains(r.RunId) || stepRuns.Contains(r.StepRunId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // Bindings are matched on the same run and step-run keys as the edges above.
            await ctx.WorkflowArtifactBindings
                .Where(r => runs.Contains(r.RunId) || stepRuns.Contains(r.StepRunId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then the artifacts a run, a step run or a result produced,
            await ctx.WorkflowArtifacts.Where(r =>
                runs.Contains(r.RunId)
                || (r.ProducerStepRunId != null && stepRuns.Contains(r.ProducerStepRunId.Value))
                || (r.ResultId != null && results.Contains(r.ResultId.Value)))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then the resume edges on any of their runs,
            await ctx.WorkflowRunResumeSources
                .Where(r => runs.Contains(r.ChildRunId) || runs.Contains(r.SourceRunId)
                            || runs.Contains(r.ParentRunId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then iteration checkpoints,
            await ctx.WorkflowIterationCheckpoints.Where(r => runs.Contains(r.RunId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then step runs, runs and results,
            await ctx.WorkflowStepRuns.Where(r => stepRuns.Contains(r.Id))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // Runs go after their step runs, artifacts, resume edges and checkpoints.
            await ctx.WorkflowRuns.Where(r => runs.Contains(r.Id))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // Results go after the lineage and artifacts that point at them.
            await ctx.Results.Where(r => results.Contains(r.ResultId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then the engine metadata of the tasks,
            await DeleteIfPresent(ctx.MetadataCdps.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);
            // Each engine's metadata table may be missing from a workspace, so each delete here is
            // guarded by the table check.
            await DeleteIfPresent(ctx.MetadataNws.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);
            await DeleteIfPresent(ctx.MetadataLpas.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);
            await DeleteIfPresent(ctx.MetadataScripts.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);
            await DeleteIfPresent(ctx.MetadataBayesFusions.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);
            await DeleteIfPresent(ctx.MetadataGenerics.Where(r => tasks.Contains(r.TaskId))).ConfigureAwait(false);

            // then tasks, definitions, analyses and study areas,
            await ctx.Tasks.Where(r => tasks.Contains(r.TaskId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // Activity metadata is keyed by workflow definition and, like the engine tables, is
            // guarded by the table check.
            await DeleteIfPresent(ctx.MetadataActivities.Where(r => definitions.Contains(r.WorkflowDefinitionId)))
                .ConfigureAwait(false);
            // Revisions go before the definitions they belong to.
            await ctx.WorkflowDefinitionRevisions.Where(r => definitions.Contains(r.WorkflowDefinitionId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            await ctx.WorkflowDefinitions.Where(r => definitions.Contains(r.WorkflowDefinitionId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // Analyses go before study areas, after their tasks and runs are gone.
            await ctx.Analyses.Where(r => analyses.Contains(r.AnalysisId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            await ctx.Studies.Where(r => studies.Contains(r.StudyId))
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // then unhide the tasks the reversal restores.
            var now = DateTime.UtcNow;
            // These rows are loaded with tracking, unlike the earlier reads, so the edits below
            // are written by SaveChangesAsync inside this transaction.
            var unhidden = await ctx.Tasks.Where(t => unhide.Contains(t.TaskId)).ToListAsync(ct).ConfigureAwait(false);
            foreach (var task in unhidden)
            {
                // The hidden flag is cleared with an empty reason, and the metadata and the row
                // share the same timestamp.
                task.Metadata = EntityMetadataFlags.SetHidden(task.Metadata, false, string.Empty, now);
                task.UpdatedAt = now;
            }

            // Saving must precede the commit, or the unhide edits would fall outside the
            // transaction.
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Drops the entities tracked for the unhide, so the logging and resync calls below start
        // from a clean context.
        ctx.ChangeTracker.Clear();

        // The dataset count covers only tables dropped whole; tables that only lose columns are
        // not counted.
        var counts = new
        {
            AnalysisCount = analyses.Count,
            TaskCount = tasks.Count,
            ResultCount = results.Count,
            DatasetCount = plan.Datasets.Count(d => d.Columns.Count == 0),
        };

        // The activity entry is recorded after the commit, in a separate step from the deletion.
        await ActivityLog.TryRecordAsync(ctx, new ActivityEvent
        {
            Kind = "deleted",
            WorkspaceId = cascade.WorkspaceId,
            StudyId = cascade.StudyId,
            AnalysisId = cascade.AnalysisId,
            TaskId = preview.Kind == ArchivableKind.Task ? preview.Id : null,
            Summary = $"{(preview.Kind == ArchivableKind.Study ? "Study area" : preview.Kind == ArchivableKind.Analysis ? "Analysis" : "Task")} '{preview.Name}' deleted",
            BeforeJson = preview.Kind == ArchivableKind.Task
                ? ActivityLog.Json(new { preview.Name, EngineType = engineType, Datasets = counts })
                : ActivityLog.Json(new { preview.Name, Datasets = counts }),
        }, ct).ConfigureAwait(false);

        // Each surviving analysis that lost or regained a task is resynced once, after the commit.
        foreach (var analysisId in keep)
            await ShadowPipelineSyncService.TrySyncForAnalysisAsync(ctx, analysisId, ct).ConfigureAwait(false);

        // True means the transaction committed.
        return true;
    }

    /// <summary>Map layers the delete removes: a layer beneath a removed group layer goes with its group.</summary>
    public static IReadOnlyList<string> MapRemovals(
        IReadOnlyList<MapLayerSnapshot> members, DeletionPlan plan, IReadOnlyList<ResultLayerKey> resultKeys)
    {
        // Collects the URIs of layers to drop, before the group-layer filtering at the end.
        var removed = new HashSet<string>(StringComparer.Ordinal);
        // Stamp keys run from the most specific id, a result, to the broadest, a study area.
        var sets = new (string Key, HashSet<string> Values)[]
        {
            ("emds/result_id", plan.Results.ToHashSet(StringComparer.Ordinal)),
            ("emds/workflow_step_id", plan.Tasks.ToHashSet(StringComparer.Ordinal)),
            ("emds/analysis_id", plan.Analyses.ToHashSet(StringComparer.Ordinal)),
            ("emds/assessment_id", plan.Studies.ToHashSet(StringComparer.Ordinal)),
        };

        foreach (var member in members)
        {
            // Only the first key a layer carries decides: a layer stamped with a kept result R and
            // a deleted analysis A is judged by R alone and stays.
            var set = sets.FirstOrDefault(s => member.Stamp(s.Key) != null);

            // A layer with none of these stamps gets the default tuple, whose null Values skips
            // it.
            if (set.Values != null && set.Values.Contains(DeletionPlan.Key(member.Stamp(set.Key))))
                removed.Add(member.Uri);
        }

        // Layers without stamps are matched to deleted results through their result layer keys.
        foreach (var key in resultKeys)
            foreach (var ghost in ResultLayerMatcher.Match(members, key))
                removed.Add(ghost.Uri);

        // Maps each layer to its parent; when a URI appears more than once, its first entry's
        // parent is used.
        var parents = members.GroupBy(m => m.Uri, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().ParentUri, StringComparer.Ordinal);

        // Walks up the ancestors of a layer; the seen set stops the loop if the parent links form
        // a cycle.
        bool Hidden(string uri)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var at = parents.GetValueOrDefault(uri); at != null && seen.Add(at); at = parents.GetValueOrDefault(at))
                if (removed.Contains(at))
                    return true;
            return false;
        }

        // Only the topmost removed layers are returned, in member order: if group G and its child
        // C are both removed, only G is listed, since C goes with it.
        return members.Select(m => m.Uri).Where(uri => removed.Contains(uri) && !Hidden(uri))
            .Distinct(StringComparer.Ordinal).ToList();
    }
}
