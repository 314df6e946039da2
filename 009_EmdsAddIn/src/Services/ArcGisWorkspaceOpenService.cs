using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.AddIn.Presentation;
using Emds.AddIn.ViewModels;
using Emds.Core;
using Emds.Core.Portability;
using Emds.Data;
using Emds.Data.Repositories;
using System.IO;
using System.Text.Json;
using ProService = ArcGIS.Desktop.Core.Project;

namespace Emds.AddIn.Services;

/// <summary>
/// ArcGIS Pro-backed workspace open service. Looks up the workspace&apos;s
/// <see cref="Emds.Core.Domain.Workspace.ProjectFile"/>, validates it,
/// opens it via <c>Project.OpenAsync(...)</c>, and best-effort opens the
/// first contained map pane so the user immediately sees the project.
/// When no project file is recorded but a portable package is, the package
/// is imported first.
/// </summary>
public sealed class ArcGisWorkspaceOpenService : IWorkspaceOpenService
{
    /// <inheritdoc />
    /// <returns>
    /// <c>true</c> when a workspace-owned <c>.aprx</c> was opened and its
    /// first map pane activation was attempted (failure to activate the
    /// pane is non-fatal); <c>false</c> when the workspace is missing, has
    /// no project file recorded, the file has disappeared, or the file
    /// does not look like an ArcGIS Pro project. The caller can use the
    /// boolean to know whether ArcGIS navigation may have happened.
    /// </returns>
    public async Task<bool> OpenWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
    {
        try
        {
            var workspace = await LoadWorkspaceAsync(workspaceId, ct).ConfigureAwait(true);
            if (workspace is null)
            {
                ShowMessage(Properties.Resources.ResourceString("OpenWorkspaceMetadataNotFound"),
                            Properties.Resources.ResourceString("OpenWorkspaceCaption"));
                return false;
            }

            // Only the recorded path is trimmed; a path read back after an import is used as
            // stored.
            var projectFile = workspace.ProjectFile?.Trim();
            // A null, empty or non-project path falls back to the newest portable package. With no
            // package, the checks below report the problem.
            if (!AppPaths.IsArcGisProject(projectFile))
            {
                var package = PortableWorkspaceCatalog.LatestPackage(workspace.Metadata);
                if (package != null)
                {
                    // A new "portable_" plus 32-hex-digit folder on every import, so an earlier
                    // import directory is never reused or overwritten.
                    var importDir = Path.Combine(AppPaths.ProjectsFolder,
                        "portable_" + Guid.NewGuid().ToString("N"));
                    // The selected id is passed in, and a package that resolves to a different
                    // workspace is rejected rather than opened under this one.
                    var importedId = await new ArcGisPortableWorkspaceService().ImportAsync(
                        package, importDir, ct, workspaceId);
                    if (importedId != workspaceId)
                        throw new InvalidDataException("Package workspace identity differs from the selected workspace.");
                    // Reloaded through a fresh context because the import rewrote the stored
                    // ProjectFile.
                    workspace = await LoadWorkspaceAsync(workspaceId, ct) ??
                        throw new InvalidDataException("Imported workspace metadata disappeared.");
                    projectFile = workspace.ProjectFile;
                }
            }
            // These three checks run in this order and each returns false before any ArcGIS Pro
            // state is touched.
            if (string.IsNullOrWhiteSpace(projectFile))
            {
                ShowMessage(
                    Properties.Resources.Format("OpenWorkspaceNoProjectFile", workspace.Name),
                    Properties.Resources.ResourceString("OpenWorkspaceCaption"));
                return false;
            }

            if (!AppPaths.IsArcGisProject(projectFile))
            {
                ShowMessage(
                    Properties.Resources.Format("OpenWorkspaceNotArcGisProject", workspace.Name, projectFile),
                    Properties.Resources.ResourceString("OpenWorkspaceCaption"));
                return false;
            }

            if (!File.Exists(projectFile))
            {
                ShowMessage(
                    Properties.Resources.Format("OpenWorkspaceProjectFileMissing", workspace.Name, projectFile),
                    Properties.Resources.ResourceString("OpenWorkspaceCaption"));
                return false;
            }

            // Honour cancellation before touching ArcGIS Pro state. Once
            // Project.OpenAsync has been called the operation cannot be
            // safely aborted.
            ct.ThrowIfCancellationRequested();

            // Skipping OpenAsync when the project is already current avoids reopening it. It also
            // decides who updates the shared context below.
            bool projectChanged = !WorkspaceProjectAssociationResolver.SamePath(
                ProService.Current?.URI,
                projectFile);
            if (projectChanged)
            {
                await ProService.OpenAsync(projectFile).ConfigureAwait(true);
            }

            // Best-effort: open a map pane on the first contained map. The
            // required project/workspace opening must have already completed.
            await TryOpenOrActivateFirstMapPaneAsync().ConfigureAwait(true);

            // Only workspaces that carry a manifest.json beside the .aprx get the open recorded.
            var root = Path.GetDirectoryName(projectFile)!;
            var manifestPath = Path.Combine(root, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = PortableWorkspaceArchive.ReadManifest(root);
                manifest.RecordOpened("arcgis_pro");
                // The opened state goes to the database before the manifest file is rewritten with
                // the same record.
                await ArcGisPortableWorkspaceService.RecordStateAsync(
                    workspaceId,
                    manifest,
                    projectFile,
                    ct);
                await File.WriteAllTextAsync(
                    manifestPath,
                    JsonSerializer.Serialize(manifest, PortableWorkspaceManifest.JsonOptions), ct)
                    .ConfigureAwait(true);
            }

            // When a different project was opened, the OnProjectOpened handler does this work
            // instead, so it is not repeated here.
            if (!projectChanged)
            {
                // Keep the shared main-pane document coherent when the requested
                // project is already current. Replacing a project intentionally
                // defers this to the main OnProjectOpened handler.
                ProjectWorkspaceContext.SetCurrentProject(projectFile);
                await RefreshAndSelectWorkspaceAsync(workspaceId).ConfigureAwait(true);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other failure becomes a message and a
            // false result.
            throw;
        }
        catch (Exception ex)
        {
            ShowMessage(
                Properties.Resources.Format("OpenWorkspaceFailed", ex.GetType().Name, ex.Message),
                Properties.Resources.ResourceString("OpenWorkspaceCaption"));
            return false;
        }
    }

    /// <summary>
    /// Makes sure the database folder and schema exist before the query. Each call uses its own
    /// context, so a reload after an import sees the new data.
    /// </summary>
    private static async Task<Emds.Core.Domain.Workspace?> LoadWorkspaceAsync(
        Guid workspaceId, CancellationToken ct)
    {
        WizardLauncher.EnsureDbDirectoryExists();
        using var ctx = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(
            WizardLauncher.ConnectionString, ct).ConfigureAwait(true);
        var repo = new WorkspaceRepository(ctx);
        return await repo.GetAsync(workspaceId, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Best-effort attempt to create a MapPane for the first map in the
    /// just-opened project and activate it. Failures are silently ignored
    /// &#8212; opening the project itself is what matters; the user can
    /// always open a pane manually.
    /// </summary>
    private static async Task TryOpenOrActivateFirstMapPaneAsync()
    {
        // Pick the first map project item in the now-open project.
        var firstMapItem = ProService.Current?
            .GetItems<MapProjectItem>()
            .FirstOrDefault();
        // A project with no maps still counts as opened; there is just no pane to activate.
        if (firstMapItem is null)
        {
            return;
        }

        try
        {
            var map = await QueuedTask.Run(() => firstMapItem.GetMap()).ConfigureAwait(true);
            var newPane = await ArcGIS.Desktop.Core.FrameworkExtender
                .CreateMapPaneAsync(FrameworkApplication.Panes, map, null, (TimeRange)null)
                .ConfigureAwait(true);

            if (newPane is ArcGIS.Desktop.Framework.Contracts.Pane pane)
            {
                pane.Activate();
            }
        }
        catch (Exception)
        {
            // Swallowed: opening the project is the essential operation.
        }
    }

    private static async Task RefreshAndSelectWorkspaceAsync(Guid workspaceId)
    {
        // Show runs first because Current can be null until the pane exists. If it is still null,
        // the refresh is skipped.
        EmdsMainViewModel.Show();
        var vm = EmdsMainViewModel.Current;
        if (vm is null) return;
        await vm.LoadAsync().ConfigureAwait(true);
        vm.SelectNode(WorkspaceTreeNodeKind.Workspace, workspaceId);
    }

    /// <summary>
    /// Modal MessageBox helper.
    /// </summary>
    private static void ShowMessage(string message, string caption)
    {
        MessageBox.Show(message, caption);
    }
}
