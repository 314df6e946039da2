using System.Data;
using Emds.Core.Domain;
using Emds.Data;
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
        await using (var db = new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString)))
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
            await creator.AddRasterLayerToActiveMapAsync(fgdb, result.TableName!, result.LayerName, placement, ct, stamps)
                .ConfigureAwait(true);
        else
            await creator.AddLayerToActiveMapAsync(fgdb, result.TableName!, result.LayerName, placement, ct, stamps, false)
                .ConfigureAwait(true);
    }

    /// <summary>The result row, its workspace geodatabase path and its metadata; null when any is missing.</summary>
    private static async Task<(Result Result, string Fgdb, ResultMetadataDto? Metadata)?> LocateAsync(
        Guid resultId, CancellationToken ct)
    {
        await using var db = new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));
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
