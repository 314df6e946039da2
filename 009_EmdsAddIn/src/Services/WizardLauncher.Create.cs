using ArcGIS.Desktop.Core.Geoprocessing;
using Emds.AddIn.Properties;
using Emds.AddIn.ViewModels.Wizards;
using Emds.AddIn.Views;
using Emds.Core;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;

namespace Emds.AddIn.Services;

/// <summary>
/// The pane's create actions that had no opener: a new workspace (its ArcGIS project, data.gdb and
/// row) and a new analysis of a study.
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>
    /// "Create workspace": asks for the parent folder, then for the name (the name window stays open
    /// with the problem when creating fails). Returns the new workspace's id, or null when cancelled.
    /// </summary>
    public static Task<Guid?> ShowCreateWorkspaceAsync()
    {
        var folderDialog = new SelectOutputDirectoryDialog { Header = Resources.ResourceString("CreateWorkspaceFolderCaption") };
        if (folderDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(folderDialog.SelectedDirectory))
            return Task.FromResult<Guid?>(null);

        Workspace? created = null;
        var nameWindow = new RenameWindow(Resources.ResourceString("CreateWorkspaceNamePrompt"), string.Empty, async name =>
        {
            try
            {
                created = await CreateWorkspaceAsync(name, folderDialog.SelectedDirectory.Trim()).ConfigureAwait(true);
                return null;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }) { Header = Resources.ResourceString("CreateWorkspaceCaption") };
        return Task.FromResult(nameWindow.ShowDialog() == true ? created?.WorkspaceId : null);
    }

    /// <summary>
    /// Creates the workspace <paramref name="name"/> in its own folder under <paramref name="parentFolder"/>:
    /// the ArcGIS project (<c>name.aprx</c>, opened), its <c>data.gdb</c> as the project's default
    /// geodatabase, and the workspace row in the master database.
    /// </summary>
    internal static async Task<Workspace> CreateWorkspaceAsync(string name, string parentFolder, CancellationToken ct = default)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || trimmed is "." or "..")
            throw new ArgumentException(Resources.ResourceString("CreateWorkspaceNameInvalid"), nameof(name));
        var folder = Path.Combine(parentFolder, trimmed);
        if (File.Exists(Path.Combine(folder, trimmed + ".aprx")) || Directory.Exists(Path.Combine(folder, AppPaths.WorkspaceGeodatabaseName)))
            throw new IOException(Resources.Format("CreateWorkspaceExistsFormat", folder));

        var projects = new ArcGisProjectFileCreator();
        // ArcGIS Pro makes the project's own folder (named as the project) inside the location.
        var projectFile = await projects.CreateProjectAsync(trimmed, parentFolder, ct).ConfigureAwait(true)
            ?? throw new InvalidOperationException(Resources.Format("CreateWorkspaceProjectFailedFormat", folder));
        folder = Path.GetDirectoryName(projectFile)!;
        var gdb = await Geoprocessing.ExecuteToolAsync("management.CreateFileGDB",
            Geoprocessing.MakeValueArray(folder, AppPaths.WorkspaceGeodatabaseName)).ConfigureAwait(true);
        if (gdb.IsFailed)
            throw new IOException(Resources.Format("CreateWorkspaceGeodatabaseFailedFormat", string.Join("; ", gdb.Messages.Select(m => m.Text))));
        await projects.SetDefaultGeodatabaseAsync(Path.Combine(folder, AppPaths.WorkspaceGeodatabaseName), ct).ConfigureAwait(true);

        EnsureDbDirectoryExists();
        using var ctx = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(ConnectionString, ct).ConfigureAwait(true);
        return await new WorkspaceCreationService(new WorkspaceRepository(ctx))
            .CreateAsync(new WorkspaceCreationRequest(trimmed, null, projectFile), ct).ConfigureAwait(true);
    }

    /// <summary>
    /// "Create analysis" of a study: the analysis window over <see cref="CreateAnalysisViewModel"/>.
    /// Returns the new analysis's id, or null when cancelled or the study is gone.
    /// </summary>
    public static async Task<Guid?> ShowCreateAnalysisAsync(Guid studyId)
    {
        using var ctx = NewContext();
        var study = await new StudyRepository(ctx).GetAsync(studyId).ConfigureAwait(true);
        if (study == null)
        {
            ShowMessage(Resources.ResourceString("CreateTaskStudyNotFound"), Resources.ResourceString("CreateAnalysisTitle"));
            return null;
        }
        var window = new CreateAnalysisWindow(new CreateAnalysisViewModel(
            new AnalysisCreationService(new AnalysisRepository(ctx), new StudyRepository(ctx)), study));
        return window.ShowDialog() == true ? window.CreatedAnalysisId : null;
    }
}
