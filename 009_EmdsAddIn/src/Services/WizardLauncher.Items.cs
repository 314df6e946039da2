using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Properties;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Views;
using Emds.Core.Comments;
using Emds.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.AddIn.Services;

/// <summary>
/// Openers for the pane's item actions (delete, rename, archive, comments) and its tool windows
/// (settings, logs, portable export): each takes what the pane has, the selected node's kind and id.
/// </summary>
public static partial class WizardLauncher
{
    /// <summary>Study areas, analyses and tasks are the nodes these actions apply to; any other kind gives null.</summary>
    internal static ArchivableKind? ItemKindOf(WorkspaceTreeNodeKind kind) => kind switch
    {
        WorkspaceTreeNodeKind.Study => ArchivableKind.Study,
        WorkspaceTreeNodeKind.Analysis => ArchivableKind.Analysis,
        WorkspaceTreeNodeKind.Task => ArchivableKind.Task,
        _ => null,
    };

    /// <summary>The pane's DeleteRequested: previews the cascade, asks in DeleteWindow, then deletes.</summary>
    public static Task<bool> DeleteItemAsync(WorkspaceTreeNodeKind kind, Guid id) =>
        ItemKindOf(kind) is ArchivableKind item
            ? DeleteItemAsync(item, id, (intro, lines, warning) => new DeleteWindow(intro, lines, warning).ShowDialog() == true)
            : Task.FromResult(false);

    /// <summary>
    /// Deletes after <paramref name="confirm"/> agrees to the preview's lines, then releases the
    /// item's layers and tables in the map. Datasets Pro refused are named in a message.
    /// </summary>
    internal static async Task<bool> DeleteItemAsync(ArchivableKind kind, Guid id,
        Func<string, IReadOnlyList<string>, string?, bool> confirm, CancellationToken ct = default)
    {
        DeletionPreview? preview;
        using (var ctx = NewContext())
            preview = await DeletionService.PreviewAsync(ctx, kind, id, ct).ConfigureAwait(true);
        if (preview is null)
            return false;
        var (intro, details, notRestorable) = DeletionService.Confirmation(preview);
        if (!confirm(intro, details, notRestorable))
            return false;
        using (var ctx = NewContext())
            if (!await DeletionService.ApplyAsync(ctx, preview, ct).ConfigureAwait(true))
                return false;
        var failed = await ArcGisDeletionCleanup.ApplyAsync(preview, preview.Fgdb).ConfigureAwait(true);
        if (failed.Count > 0)
            MessageBox.Show(string.Join(Environment.NewLine, failed), Resources.ResourceString("DeleteDatasetsFailedCaption"));
        return true;
    }

    /// <summary>The pane's RenameRequested: RenameWindow with the current name; each try goes through <see cref="RenameItemAsync(ArchivableKind, Guid, string, CancellationToken)"/>.</summary>
    public static async Task<bool> RenameItemAsync(WorkspaceTreeNodeKind kind, Guid id)
    {
        if (ItemKindOf(kind) is not ArchivableKind item)
            return false;
        string? current;
        using (var ctx = NewContext())
            current = await RenameService.CurrentNameAsync(ctx, item, id).ConfigureAwait(true);
        if (current is null)
            return false;
        return new RenameWindow(Resources.ResourceString("RenamePrompt"), current,
            name => RenameItemAsync(item, id, name)).ShowDialog() == true;
    }

    /// <summary>Renames in the database and the item's group layers in the map; returns the problem text, or null when done.</summary>
    internal static async Task<string?> RenameItemAsync(ArchivableKind kind, Guid id, string newName, CancellationToken ct = default)
    {
        RenameOutcome outcome;
        using (var ctx = NewContext())
            outcome = await RenameService.RenameAsync(ctx, kind, id, newName, ct).ConfigureAwait(true);
        if (outcome.ProblemKey is not null)
            return outcome.ProblemKey == "RenameNameTooLongFormat"
                ? Resources.Format(outcome.ProblemKey, RenameService.MaximumLength)
                : Resources.ResourceString(outcome.ProblemKey);
        await ArcGisGroupRenamer.ApplyAsync(outcome.Groups).ConfigureAwait(true);
        return null;
    }

    /// <summary>ArchiveItem: archives the item, or restores it when it is archived (shown with ShowArchived on).</summary>
    public static async Task<bool> ToggleArchivedAsync(WorkspaceTreeNodeKind kind, Guid id, bool isArchived, CancellationToken ct = default)
    {
        if (ItemKindOf(kind) is not ArchivableKind item)
            return false;
        using var ctx = NewContext();
        return isArchived
            ? await ArchiveService.RestoreAsync(ctx, item, id, ct).ConfigureAwait(true)
            : await ArchiveService.ArchiveAsync(ctx, item, id, ct).ConfigureAwait(true);
    }

    /// <summary>Edit comments: CommentsEditorWindow over the item's stored comments, saved back on Save.</summary>
    public static async Task<bool> EditCommentsAsync(WorkspaceTreeNodeKind kind, Guid id)
    {
        var comments = await ReadCommentsAsync(kind, id).ConfigureAwait(true);
        if (comments is null)
            return false;
        var window = new CommentsEditorWindow(Resources.ResourceString("CommentsEditorTitle"), comments.Value.Plain, null, comments.Value.Html);
        return window.ShowDialog() == true
            && await SaveCommentsAsync(kind, id, window.PlainText, window.Html).ConfigureAwait(true);
    }

    /// <summary>
    /// A study area keeps its plain comments in Comments, a workspace in Description; the plain and
    /// rich pair also sits in every item's Metadata (CommentFormats). Null when the item is gone.
    /// </summary>
    internal static async Task<(string Plain, string? Html)?> ReadCommentsAsync(WorkspaceTreeNodeKind kind, Guid id, CancellationToken ct = default)
    {
        using var ctx = NewContext();
        (string? Plain, string? Metadata)? row = kind switch
        {
            WorkspaceTreeNodeKind.Workspace => await ctx.Workspaces.AsNoTracking().Where(w => w.WorkspaceId == id)
                .Select(w => (ValueTuple<string?, string?>?)new ValueTuple<string?, string?>(w.Description, w.Metadata)).FirstOrDefaultAsync(ct).ConfigureAwait(true),
            WorkspaceTreeNodeKind.Study => await ctx.Studies.AsNoTracking().Where(s => s.StudyId == id)
                .Select(s => (ValueTuple<string?, string?>?)new ValueTuple<string?, string?>(s.Comments, s.Metadata)).FirstOrDefaultAsync(ct).ConfigureAwait(true),
            WorkspaceTreeNodeKind.Analysis => await ctx.Analyses.AsNoTracking().Where(a => a.AnalysisId == id)
                .Select(a => (ValueTuple<string?, string?>?)new ValueTuple<string?, string?>(null, a.Metadata)).FirstOrDefaultAsync(ct).ConfigureAwait(true),
            WorkspaceTreeNodeKind.Task => await ctx.Tasks.AsNoTracking().Where(t => t.TaskId == id)
                .Select(t => (ValueTuple<string?, string?>?)new ValueTuple<string?, string?>(null, t.Metadata)).FirstOrDefaultAsync(ct).ConfigureAwait(true),
            _ => null,
        };
        if (row is null)
            return null;
        JsonObject? metadata = null;
        try { metadata = string.IsNullOrWhiteSpace(row.Value.Metadata) ? null : JsonNode.Parse(row.Value.Metadata) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        string? Read(string key) => metadata?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        return (Read(CommentFormats.PlainKey) ?? row.Value.Plain ?? string.Empty, Read(CommentFormats.HtmlKey));
    }

    /// <summary>Writes the comments where <see cref="ReadCommentsAsync"/> reads them; false when the item is gone.</summary>
    internal static async Task<bool> SaveCommentsAsync(WorkspaceTreeNodeKind kind, Guid id, string plain, string? html, CancellationToken ct = default)
    {
        using var ctx = NewContext();
        var now = DateTime.UtcNow;
        switch (kind)
        {
            case WorkspaceTreeNodeKind.Workspace when await ctx.Workspaces.FirstOrDefaultAsync(w => w.WorkspaceId == id, ct).ConfigureAwait(true) is { } workspace:
                workspace.Description = plain;
                workspace.Metadata = CommentFormats.WithDescription(workspace.Metadata, plain, html ?? string.Empty);
                workspace.UpdatedAt = now;
                break;
            case WorkspaceTreeNodeKind.Study when await ctx.Studies.FirstOrDefaultAsync(s => s.StudyId == id, ct).ConfigureAwait(true) is { } study:
                study.Comments = plain;
                study.Metadata = CommentFormats.WithDescription(study.Metadata, plain, html ?? string.Empty);
                study.UpdatedAt = now;
                break;
            case WorkspaceTreeNodeKind.Analysis when await ctx.Analyses.FirstOrDefaultAsync(a => a.AnalysisId == id, ct).ConfigureAwait(true) is { } analysis:
                analysis.Metadata = CommentFormats.WithDescription(analysis.Metadata, plain, html ?? string.Empty);
                analysis.UpdatedAt = now;
                break;
            case WorkspaceTreeNodeKind.Task when await ctx.Tasks.FirstOrDefaultAsync(t => t.TaskId == id, ct).ConfigureAwait(true) is { } task:
                task.Metadata = CommentFormats.WithDescription(task.Metadata, plain, html ?? string.Empty);
                task.UpdatedAt = now;
                break;
            default:
                return false;
        }
        await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
        return true;
    }

    /// <summary>The pane's LocalAiSettingsRequested (and the hotlink windows' settings link): the settings window.</summary>
    public static void ShowSettings() => new SettingsWindow().ShowDialog();

    /// <summary>View logs: ViewLogsView in a plain window.</summary>
    public static void ShowLogs() => new System.Windows.Window
    {
        Title = Resources.ResourceString("ViewLogsTitle"),
        Content = new ViewLogsView(),
        Width = 900,
        Height = 600,
    }.ShowDialog();

    /// <summary>Export a workspace as a portable package: the options, the output folder, then the export.</summary>
    public static async Task<string?> ExportPortableWorkspaceAsync(Guid workspaceId)
    {
        var options = new PortableExportOptionsWindow();
        if (options.ShowDialog() != true)
            return null;
        var folder = new SelectOutputDirectoryDialog();
        if (folder.ShowDialog() != true || string.IsNullOrWhiteSpace(folder.SelectedDirectory))
            return null;
        try
        {
            var package = await PortablePackagePathAsync(workspaceId, folder.SelectedDirectory).ConfigureAwait(true);
            await new ArcGisPortableWorkspaceService().ExportAsync(workspaceId, package,
                CancellationToken.None, options.IncludeActivityHistory).ConfigureAwait(true);
            return package;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.LogException("Portable export", ex);
            MessageBox.Show(ex.Message, Resources.ResourceString("PortableExportFailedCaption"));
            return null;
        }
    }

    /// <summary>The package a portable export writes in <paramref name="folder"/>: <c>&lt;workspace name&gt;.emdsworkspace</c>.</summary>
    internal static async Task<string> PortablePackagePathAsync(Guid workspaceId, string folder)
    {
        using var ctx = NewContext();
        var name = await ctx.Workspaces.AsNoTracking().Where(w => w.WorkspaceId == workspaceId).Select(w => w.Name).FirstOrDefaultAsync().ConfigureAwait(true);
        return System.IO.Path.Combine(folder, name + ".emdsworkspace");
    }
}
