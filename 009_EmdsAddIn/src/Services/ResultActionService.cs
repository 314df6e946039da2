using System.Data;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;
using Emds.AddIn.ViewModels.Hotlinks;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Loads a persisted result for the screens that show it: its feature table from the workspace
/// geodatabase with its metadata and map-layer key, and its layer in the active map.
/// </summary>
internal static class ResultActionService
{
    /// <summary>
    /// The result's table (OBJECTID, WKT and attributes), its metadata and the key that finds its
    /// map layers. Null when the result, its workspace geodatabase or its feature table is missing,
    /// when it is a raster (which has no feature table), or when the table cannot be read.
    /// </summary>
    public static async Task<(DataTable Table, ResultMetadataDto? Metadata, ResultLayerKey LayerKey)?> LoadResultTableAsync(
        Guid resultId, CancellationToken ct = default)
    {
        try
        {
            var located = await LocateAsync(resultId, ct).ConfigureAwait(true);
            if (located is not var (result, fgdb, metadata) || metadata?.IsRaster == true)
                return null;
            var table = await ResultFcLoader.LoadAsync(fgdb, result.TableName!).ConfigureAwait(true);
            return (table, metadata, ResultLayerKey.For(result, fgdb, metadata));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the result's layer to the active map, filed in its study / analysis / task group and
    /// stamped with the result id so the pane's map sync finds it. Does nothing when the result
    /// cannot be located.
    /// </summary>
    public static async Task EnsureOnMapAsync(Guid resultId, CancellationToken ct = default)
    {
        var located = await LocateAsync(resultId, ct).ConfigureAwait(true);
        if (located is not var (result, fgdb, metadata))
            return;

        ArcGisLayerPlacement placement;
        string? engineKind;
        await using (var db = WizardLauncher.NewContext())
        {
            var task = await db.Tasks.AsNoTracking()
                .Where(row => row.TaskId == result.TaskId)
                .Select(row => new { row.Name, row.EngineType })
                .FirstOrDefaultAsync(ct).ConfigureAwait(true);
            placement = await ResultPlacementResolver.ResolveForResultAsync(db, result, task?.Name, ct).ConfigureAwait(true);
            engineKind = metadata?.EngineKind ?? task?.EngineType;
        }

        var stamps = ResultPlacementResolver.LayerStamps(placement, result.ResultId, result.TableName, engineKind);
        var creator = new ArcGisProjectFileCreator();
        if (metadata?.IsRaster == true)
        {
            await creator.AddRasterLayerToActiveMapAsync(fgdb, result.TableName!, result.LayerName, placement, ct, stamps)
                .ConfigureAwait(true);
            return;
        }
        var layerUri = await creator.AddLayerToActiveMapAsync(fgdb, result.TableName!, result.LayerName, placement, ct, stamps, false)
            .ConfigureAwait(true);

        // The layer is drawn by its score field with its engine's renderer; an engine without one
        // (or a result without a score field) keeps the default symbol.
        if (layerUri is null || BinSchemeFor(engineKind) is not { } scheme || string.IsNullOrWhiteSpace(metadata?.PrimaryScoreField))
            return;
        var layer = await QueuedTask.Run(() => ArcGisMapLayers.ResolveMap()?.FindLayer(layerUri, true) as FeatureLayer)
            .ConfigureAwait(true);
        if (layer is not null)
            await new ArcGisResultSymbologyService().ApplyFixedBinsAsync(layer, metadata.PrimaryScoreField, scheme)
                .ConfigureAwait(true);
    }

    /// <summary>The renderer of an engine's results; null for an engine that has none.</summary>
    internal static ResultBinScheme? BinSchemeFor(string? engineKind) =>
        (engineKind ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CDP" => ResultBinScheme.Cdp,
            "NETWEAVER" => ResultBinScheme.NetWeaver,
            "PORTFOLIO" => ResultBinScheme.Portfolio,
            _ => null,
        };

    /// <summary>
    /// The results a pane node stands for, newest first: a result itself, the results a run's
    /// lineage names, or a task's (or pipeline's) own results. Other kinds stand for none.
    /// </summary>
    public static async Task<IReadOnlyList<Result>> ResultsForNodeAsync(MainPaneNodeKey key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        await using var db = WizardLauncher.NewContext();
        var results = key.Kind switch
        {
            WorkspaceTreeNodeKind.Result => db.Results.Where(r => r.ResultId == key.Id),
            WorkspaceTreeNodeKind.Run => db.Results.Where(r => db.ResultLineages.Any(l => l.RunId == key.Id && l.ResultId == r.ResultId)),
            WorkspaceTreeNodeKind.Task or WorkspaceTreeNodeKind.Pipeline => db.Results.Where(r => r.TaskId == key.Id),
            _ => db.Results.Where(r => false),
        };
        return (await results.AsNoTracking().ToListAsync(ct).ConfigureAwait(true))
            .OrderByDescending(r => r.CreatedAt).ToList();
    }

    /// <summary>
    /// The engine's hotlink view model over the result's table: CDP, NetWeaver, Portfolio or
    /// Zallevex. Null when the table cannot be loaded (a raster has none) or the engine has no viewer.
    /// </summary>
    public static async Task<HotlinkViewModelBase?> LoadHotlinkViewModelAsync(Guid resultId, CancellationToken ct = default)
    {
        var located = await LocateAsync(resultId, ct).ConfigureAwait(true);
        if (located is not var (result, fgdb, metadata) || metadata?.IsRaster == true)
            return null;
        EmdsTask? task;
        await using (var db = WizardLauncher.NewContext())
            task = await db.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == result.TaskId, ct).ConfigureAwait(true);
        var table = await ResultFcLoader.LoadAsync(fgdb, result.TableName!).ConfigureAwait(true);
        return (metadata?.EngineKind ?? task?.EngineType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CDP" => new CdpHotlinkViewModel(result, task?.Name, table, metadata, fgdb),
            "NETWEAVER" => new NetWeaverHotlinkViewModel(result, task?.Name, table, metadata),
            "PORTFOLIO" => new PortfolioHotlinkViewModel(result, task?.Name, table, metadata),
            "ZALLEVEX" => new ZallevexHotlinkViewModel(result, task?.Name, table, metadata),
            _ => null,
        };
    }

    /// <summary>
    /// Writes the edited attribute cells of a result table back to its feature class, matched by
    /// OBJECTID, in one edit operation, and saves the edits. Only modified rows are written; the
    /// OBJECTID and WKT columns and columns the feature class lacks are left alone.
    /// </summary>
    public static async Task SaveAttributeEditsAsync(string fgdb, string tableName, DataTable table)
    {
        var edits = table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Modified)
            .ToDictionary(r => Convert.ToInt64(r["OBJECTID"]), r => r);
        if (edits.Count == 0)
            return;
        await QueuedTask.Run(() =>
        {
            using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdb)));
            using var featureClass = geodatabase.OpenDataset<FeatureClass>(tableName);
            var fields = featureClass.GetDefinition().GetFields()
                .Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry) && table.Columns.Contains(f.Name))
                .Select(f => f.Name).ToList();
            var op = new EditOperation { Name = tableName, ShowProgressor = false };
            op.Callback(context =>
            {
                using var cursor = featureClass.Search(null, false);
                while (cursor.MoveNext())
                {
                    using var row = cursor.Current;
                    if (!edits.TryGetValue(row.GetObjectID(), out var edited)) continue;
                    foreach (var field in fields)
                        row[field] = edited[field] is DBNull ? null : edited[field];
                    row.Store();
                    context.Invalidate(row);
                }
            }, featureClass);
            if (!op.Execute())
                throw new InvalidOperationException(op.ErrorMessage);
        }).ConfigureAwait(true);
        await Project.Current.SaveEditsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The provenance of a run node or a result node, for the run-details window. Null when the
    /// node is of another kind or nothing was recorded for it.
    /// </summary>
    public static async Task<ProvenanceSummary?> LoadProvenanceAsync(MainPaneNodeKey key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        await using var db = WizardLauncher.NewContext();
        var repository = new ProvenanceRepository(db);
        var provenance = key.Kind switch
        {
            WorkspaceTreeNodeKind.Run => await repository.GetRunProvenanceAsync(key.Id, ct).ConfigureAwait(true),
            WorkspaceTreeNodeKind.Result => await repository.GetResultProvenanceAsync(key.Id, ct).ConfigureAwait(true),
            _ => null,
        };
        if (provenance is null)
            return null;
        var name = key.Kind == WorkspaceTreeNodeKind.Run
            ? provenance.WorkflowRun?.Label ?? provenance.WorkflowRun?.RunKind ?? string.Empty
            : provenance.Result.LayerName;
        var summary = ProvenanceSummary.FromResultProvenance(name, provenance);
        // A run without lineage has a stand-in result with no task; its step names the task.
        return summary.TaskId == Guid.Empty ? summary with { TaskId = provenance.StepRun?.TaskId } : summary;
    }

    /// <summary>
    /// The task and run that a run node or a result node belongs to, with the run's parent run.
    /// A result's run is its lineage's, else the one its metadata names; a run's task is the task
    /// of its results, else of its first step with a task. Null when no run or task is recorded.
    /// </summary>
    public static async Task<(Guid TaskId, Guid RunId, Guid? ParentRunId)?> RunTargetAsync(MainPaneNodeKey key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        await using var db = WizardLauncher.NewContext();
        Guid? runId = null, taskId = null;
        if (key.Kind == WorkspaceTreeNodeKind.Run)
        {
            runId = key.Id;
            taskId = await db.Results.AsNoTracking()
                .Where(r => db.ResultLineages.Any(l => l.RunId == key.Id && l.ResultId == r.ResultId))
                .Select(r => (Guid?)r.TaskId).FirstOrDefaultAsync(ct).ConfigureAwait(true)
                ?? await db.WorkflowStepRuns.AsNoTracking().Where(s => s.RunId == key.Id && s.TaskId != null)
                    .OrderBy(s => s.StepIndex).Select(s => s.TaskId).FirstOrDefaultAsync(ct).ConfigureAwait(true);
        }
        else if (key.Kind == WorkspaceTreeNodeKind.Result
                 && await db.Results.AsNoTracking().FirstOrDefaultAsync(r => r.ResultId == key.Id, ct).ConfigureAwait(true) is { } result)
        {
            taskId = result.TaskId;
            runId = await db.ResultLineages.AsNoTracking().Where(l => l.ResultId == key.Id && l.RunId != null)
                        .Select(l => l.RunId).FirstOrDefaultAsync(ct).ConfigureAwait(true)
                    ?? ResultMetadataDto.TryDeserialize(result.Metadata)?.WorkflowRunId;
        }
        if (runId is not { } id || taskId is not { } task)
            return null;
        var run = await db.WorkflowRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct).ConfigureAwait(true);
        return run is null ? null : (task, run.Id, run.ParentRunId);
    }

    /// <summary>The result row, its workspace geodatabase path and its metadata; null when any is missing.</summary>
    private static async Task<(Result Result, string Fgdb, ResultMetadataDto? Metadata)?> LocateAsync(
        Guid resultId, CancellationToken ct)
    {
        await using var db = WizardLauncher.NewContext();
        var result = await db.Results.AsNoTracking()
            .FirstOrDefaultAsync(row => row.ResultId == resultId, ct).ConfigureAwait(true);
        if (result is null || string.IsNullOrWhiteSpace(result.TableName))
            return null;
        var projectFile = await db.Workspaces.AsNoTracking()
            .Where(row => row.WorkspaceId == result.WorkspaceId)
            .Select(row => row.ProjectFile)
            .FirstOrDefaultAsync(ct).ConfigureAwait(true);
        var fgdb = StudyOverlayProbe.WorkspaceGeodatabasePath(new Workspace { ProjectFile = projectFile! });
        if (string.IsNullOrWhiteSpace(fgdb))
            return null;
        return (result, fgdb, ResultMetadataDto.TryDeserialize(result.Metadata));
    }
}
