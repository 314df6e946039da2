/*
 * Checks whether a workspace, found directly by its id or through a task that points to it,
 * belongs to the current project path before an action goes ahead. Each public method makes sure
 * the database directory exists and opens a new context with the shared connection string. It then
 * reads only the workspace's name and project file without tracking, and compares that file with
 * the current project path. A mismatch, a missing row or any error other than cancellation shows
 * one message through ShowBlocked and returns false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.Presentation;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

internal static class CurrentProjectWorkspaceGuard
{
    public static async Task<bool> RequireWorkspaceAsync(
        Guid workspaceId,
        CancellationToken ct = default)
    {
        try
        {
            WizardLauncher.EnsureDbDirectoryExists();
            // ConfigureAwait(true) resumes on the captured context, so ShowBlocked raises its
            // message box from the caller's context.
            await using var db = await EmdsDbContextFactory
                .CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString, ct)
                .ConfigureAwait(true);

            var workspace = await db.Workspaces
                .AsNoTracking()
                .Where(w => w.WorkspaceId == workspaceId)
                .Select(w => new { w.Name, w.ProjectFile })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(true);

            // A missing workspace and a path mismatch both lead to the blocked message. A missing
            // workspace passes a null name, so the generic label is shown.
            if (workspace is not null &&
                WorkspaceProjectAssociationResolver.SamePath(
                    workspace.ProjectFile,
                    ProjectWorkspaceContext.CurrentProjectPath))
            {
                return true;
            }

            ShowBlocked(workspace?.Name);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported, so callers can tell a cancelled check
            // apart from a refusal.
            throw;
        }
        catch
        {
            // Any other failure, such as a schema or query error, counts as not allowed and shows
            // the message with no workspace name.
            ShowBlocked(null);
            return false;
        }
    }

    public static async Task<bool> RequireTaskWorkspaceAsync(
        Guid taskId,
        CancellationToken ct = default)
    {
        try
        {
            WizardLauncher.EnsureDbDirectoryExists();
            await using var db = await EmdsDbContextFactory
                .CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString, ct)
                .ConfigureAwait(true);

            // This is an inner join. A task whose workspace row is absent gives null, just like an
            // unknown task id, and both end in the blocked message.
            var row = await db.Tasks
                .AsNoTracking()
                .Where(task => task.TaskId == taskId)
                .Join(
                    db.Workspaces.AsNoTracking(),
                    task => task.WorkspaceId,
                    workspace => workspace.WorkspaceId,
                    (task, workspace) => new { workspace.WorkspaceId, workspace.Name, workspace.ProjectFile })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(true);

            if (row is not null &&
                WorkspaceProjectAssociationResolver.SamePath(
                    row.ProjectFile,
                    ProjectWorkspaceContext.CurrentProjectPath))
            {
                return true;
            }

            ShowBlocked(row?.Name);
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            ShowBlocked(null);
            return false;
        }
    }

    private static void ShowBlocked(string? workspaceName)
    {
        // A null, empty or whitespace-only name falls back to the WorkspaceLayer resource text, so
        // the format string always gets a value.
        var name = string.IsNullOrWhiteSpace(workspaceName)
            ? Properties.Resources.ResourceString("WorkspaceLayer")
            : workspaceName;
        MessageBox.Show(
            Properties.Resources.Format(
                "WorkspaceActionRequiresOpenProjectFormat",
                name),
            Properties.Resources.ResourceString("WorkspaceActionRequiresOpenProjectCaption"));
    }
}
