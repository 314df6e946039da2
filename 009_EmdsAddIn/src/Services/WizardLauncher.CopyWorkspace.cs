using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Properties;
using Emds.AddIn.Views;
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>What a workspace copy made: the new workspace, the plan it followed (with the refused layers) and the copy's report.</summary>
public sealed record WorkspaceCopyResult(Workspace Workspace, WorkspaceCopyPlan Plan, GeodatabaseProvisioningReport Report);

/// <summary>
/// "Manage workspaces": the active map copied into a new workspace — the map's layers read as
/// <see cref="WorkspaceLayerFacts"/>, classified and planned, copied into the new workspace's data.gdb and
/// laid out in its map.
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>Asks for the parent folder and the new workspace's name, copies the active map into it and says what was refused or failed.</summary>
    public static Task<Guid?> ManageWorkspacesAsync()
    {
        var folderDialog = new SelectOutputDirectoryDialog { Header = Resources.ResourceString("CreateWorkspaceFolderCaption") };
        if (folderDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(folderDialog.SelectedDirectory))
            return Task.FromResult<Guid?>(null);
        WorkspaceCopyResult? copy = null;
        var nameWindow = new RenameWindow(Resources.ResourceString("CreateWorkspaceNamePrompt"), string.Empty, async name =>
        {
            try { copy = await CopyActiveMapToNewWorkspaceAsync(name, folderDialog.SelectedDirectory.Trim()).ConfigureAwait(true); return null; }
            catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException or UnauthorizedAccessException) { return ex.Message; }
        }) { Header = Resources.ResourceString("AdaptiveActionManageWorkspaces") };
        if (nameWindow.ShowDialog() != true || copy is null) return Task.FromResult<Guid?>(null);
        var problems = copy.Plan.Refused.Select(r => $"{r.Facts.Name}: {Resources.ResourceString(r.RefusalKey!)}").Concat(copy.Report.Failures).ToList();
        if (problems.Count > 0) MessageBox.Show(string.Join(Environment.NewLine, problems), Resources.ResourceString("WorkspaceCopyRefused"));
        return Task.FromResult<Guid?>(copy.Workspace.WorkspaceId);
    }

    /// <summary>
    /// Copies every copyable layer of the active map into a new workspace <paramref name="name"/> under
    /// <paramref name="parentFolder"/> (<see cref="CreateWorkspaceAsync"/>), then fills the new project's map with the copies.
    /// </summary>
    internal static async Task<WorkspaceCopyResult> CopyActiveMapToNewWorkspaceAsync(string name, string parentFolder, CancellationToken ct = default)
    {
        // Read before the new project replaces the open one.
        var map = MapView.Active?.Map ?? throw new InvalidOperationException(Resources.ResourceString("WorkspaceCopyNoActiveMap"));
        var sources = (await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() => ReadLayerFacts(map)).ConfigureAwait(true))
            .Select(WorkspaceLayerSourceClassifier.Classify).ToList();
        var plan = WorkspaceCopyPlanner.Plan(sources, sources.Select(s => s.Facts.Uri).ToHashSet(), [],
            new DriveInfo(Path.GetPathRoot(Path.GetFullPath(parentFolder))!).AvailableFreeSpace);
        if (plan.DiskShortfall)
            throw new IOException(Resources.Format("WorkspaceCopyDiskShortfallFormat", WorkspaceCopyPlanner.FormatBytes(plan.RequiredBytes), WorkspaceCopyPlanner.FormatBytes(plan.FreeBytes)));

        var workspace = await CreateWorkspaceAsync(name, parentFolder, ct).ConfigureAwait(true);
        var folder = Path.GetDirectoryName(workspace.ProjectFile)!;
        var provisioner = new ArcGisGeodatabaseProvisioner();
        var report = await provisioner.CopyAsync(folder, plan, null, ct).ConfigureAwait(true);
        if (report.Outcome == WorkspaceCopyOutcome.Cancelled) await provisioner.RollbackAsync(report).ConfigureAwait(true);
        var copied = plan.Items.Where(i => report.CopiedDatasets.Contains(Path.Combine(report.GeodatabasePath, i.OutputName))).ToList();
        await new ArcGisProjectFileCreator().PopulateMapAsync(map.Name, report.GeodatabasePath, copied.Select(i => new CopiedWorkspaceLayer(
            i.Source.Facts.Order, i.Source.Facts.Name, i.Source.Facts.Uri, i.OutputName, i.Source.Facts.GroupPath,
            i.Source.IsRaster ? LayerDataKind.Raster : i.Source.IsTable ? LayerDataKind.StandaloneTable : LayerDataKind.Vector, i.Source.IsTable)).ToList(), ct).ConfigureAwait(true);

        await using (var db = NewContext())
        {
            db.Attach(workspace);
            workspace.Metadata = WorkspaceCopyMetadata.Build(workspace.Metadata, report.GeodatabasePath, copied, DateTime.UtcNow);
            await db.SaveChangesAsync(ct).ConfigureAwait(true);
        }
        return new WorkspaceCopyResult(workspace, plan, report);
    }

    /// <summary>
    /// The map's layers in contents order, then its standalone tables, as plain facts: group layers give the group path,
    /// a layer whose data can't be found is broken. Runs on Pro's queued thread.
    /// </summary>
    internal static IReadOnlyList<WorkspaceLayerFacts> ReadLayerFacts(Map map)
    {
        var facts = new List<WorkspaceLayerFacts>();
        foreach (var layer in map.GetLayersAsFlattenedList().Where(l => l is not GroupLayer).Cast<MapMember>().Concat(map.StandaloneTables))
        {
            var groups = new List<string>();
            for (var parent = (layer as Layer)?.Parent as GroupLayer; parent is not null; parent = parent.Parent as GroupLayer) groups.Insert(0, parent.Name);
            var connection = layer.GetDataConnection() as CIMStandardDataConnection;
            var database = connection?.WorkspaceConnectionString?.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("DATABASE=", StringComparison.OrdinalIgnoreCase))?[9..];
            var feature = layer as FeatureLayer;
            using var featureClass = feature?.GetFeatureClass();
            facts.Add(new WorkspaceLayerFacts(layer.URI, layer.Name, groups, facts.Count,
                layer switch { FeatureLayer => WorkspaceLayerClass.Feature, RasterLayer => WorkspaceLayerClass.Raster,
                    StandaloneTable => WorkspaceLayerClass.StandaloneTable, _ => WorkspaceLayerClass.Other },
                connection?.WorkspaceFactory == ArcGIS.Core.CIM.WorkspaceFactory.FileGDB ? WorkspaceDataStore.FileGeodatabase : WorkspaceDataStore.Unknown,
                IsBroken: feature is not null && featureClass is null,
                DatasetName: connection?.Dataset,
                SourcePath: database is null || connection?.Dataset is null ? null : Path.Combine(database, connection.Dataset),
                FeatureCount: featureClass?.GetCount()));
        }
        return facts;
    }
}
