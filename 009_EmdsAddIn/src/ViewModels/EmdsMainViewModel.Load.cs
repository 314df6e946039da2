/*
 * Reloads the workspace tree from the local database, serialized through a gate so only one load
 * runs at a time. Workspaces with their studies, analyses, tasks and results are read with
 * workflow runs, lineages, committed checkpoints and definitions, and all are read-only. Per-task
 * readiness snapshots and definition hashes are rebuilt, and the tree is repopulated. The
 * selection is then restored from the project association or from the previous breadcrumb path. On
 * failure the tree is emptied and an error status is shown.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.Views;
using Emds.Core;
using Emds.Core.Domain;
using Emds.Core.Portability;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.ViewModels;

internal partial class EmdsMainViewModel : DockPane
{
    internal async Task LoadAsync(
        CancellationToken ct = default,
        bool selectAssociationAfterLoad = false)
    {
        // The wait sits outside the try, so a cancellation while waiting never reaches the finally
        // block and never releases a gate it did not acquire.
        await _loadGate.WaitAsync(ct);

        // Breadcrumb keys are captured before the tree is cleared, so navigation can be restored
        // against the rebuilt nodes afterwards.
        var reloadSnapshot = MainPane.Breadcrumbs
            .Select(item => item.Key)
            .ToArray();
        // The pending flag is read before it is reset further down, so a request made before this
        // load still selects the association.
        var selectAssociation = _selectAssociationAfterLoad;

        try {
            IsLoading = true;
            HasLoadError = false;
            StatusMessage = Properties.Resources.LoadingWorkspaces;
            WizardLauncher.EnsureDbDirectoryExists();
            using var db = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(
                WizardLauncher.ConnectionString, ct);

            // The static flag limits the abandoned-run repair to the first load in the process,
            // and any repair failure is swallowed so it cannot block loading.
            if (!s_abandonedWizardRunRepairDone) {
                s_abandonedWizardRunRepairDone = true;
                try { await SingleStepRunLifecycle.RepairAbandonedWizardRunsAsync(db, ct); } catch { }
            }

            var workspaces = await db.Workspaces
                .AsNoTracking()
                .Include(w => w.Studies)
                .ThenInclude(s => s.Analyses)
                .ThenInclude(a => a.Tasks)
                .ThenInclude(t => t.Results)
                .OrderBy(w => w.Name)
                .ToListAsync(ct);
            var workflowRuns = await db.WorkflowRuns
                .AsNoTracking()
                .Include(r => r.StepRuns)
                .ToListAsync(ct);
            var lineages = await db.ResultLineages
                .AsNoTracking()
                .ToListAsync(ct);
            // Checkpoints are queried only when the checkpoint schema migration reports the table
            // as available. Otherwise an empty list keeps the later steps uniform.
            var checkpoints = (db.CheckpointSchemaMigrationResult?.IsAvailable ?? false)
                ? await db.WorkflowIterationCheckpoints
                    .AsNoTracking()
                    .Where(checkpoint => checkpoint.Status == "committed")
                    .ToListAsync(ct)
                : new List<WorkflowIterationCheckpoint>();
            // Artifact ids from all committed checkpoints are merged and de-duplicated so the
            // artifact lookup below runs as one query.
            var checkpointArtifactIds = checkpoints
                .SelectMany(checkpoint => SafeArtifactIds(checkpoint.RequiredOutputArtifactIdsJson))
                .Distinct()
                .ToList();
            // An empty id list skips the database round trip entirely.
            Dictionary<Guid, WorkflowArtifact> checkpointArtifacts = checkpointArtifactIds.Count == 0
                ? new Dictionary<Guid, WorkflowArtifact>()
                : await db.WorkflowArtifacts
                    .AsNoTracking()
                    .Where(artifact => checkpointArtifactIds.Contains(artifact.Id))
                    .ToDictionaryAsync(artifact => artifact.Id, ct);
            var definitionRevisions = await db.WorkflowDefinitionRevisions
                .AsNoTracking()
                .ToDictionaryAsync(revision => revision.Id, ct);
            var checkpointTreeStates = BuildCheckpointTreeStates(
                workflowRuns, checkpoints, checkpointArtifacts,
                definitionRevisions, DateTime.UtcNow);
            var definitions = await db.WorkflowDefinitions
                .AsNoTracking()
                .Select(w => new { w.WorkflowDefinitionId, w.Payload })
                .ToDictionaryAsync(w => w.WorkflowDefinitionId, ct);

            // Both per-task caches are cleared before re-evaluation, so tasks deleted since the
            // last load do not linger.
            _mainPaneTasks.Clear();
            _mainPaneDefinitionFingerprints.Clear();
            ResetInputFields();
            ResetRecordsQuestions();
            ResetOverlayFields();
            foreach (var (taskId, loadedTask) in MainPaneTaskReadinessEvaluator.EvaluateLoaded(
                         workspaces.SelectMany(w => w.Studies).SelectMany(s => s.Analyses),
                         definitions.ToDictionary(pair => pair.Key, pair => pair.Value.Payload),
                         WizardLauncher.EnginesRoot)) {
                _mainPaneTasks[taskId] = loadedTask.Snapshot;
                _mainPaneDefinitionFingerprints[taskId] =
                    WorkflowAssistantContextBuilder.Hash(loadedTask.PayloadJson);
            }

            // Only workspaces with an ArcGIS project file or a portable package appear in the
            // tree. They are ordered by most recent activity, and ties are ordered by name
            // ignoring case, so "alpha" comes before "Beta".
            var treeWorkspaces = workspaces
                .Where(w => AppPaths.IsArcGisProject(w.ProjectFile)
                    || PortableWorkspaceCatalog.HasPortablePackage(w.Metadata))
                .Select(w => new { Workspace = w, LastActivityUtc = WorkspaceTreeNode.ComputeLastActivityUtc(w) })
                .OrderByDescending(w => w.LastActivityUtc)
                .ThenBy(w => w.Workspace.Name, StringComparer.OrdinalIgnoreCase)
                .Select(w => w.Workspace)
                .ToList();

            // The tree and the id-to-project-file map are rebuilt together so they stay in step.
            Workspaces.Clear();
            _workspaceProjectFilesById.Clear();

            foreach (var workspace in treeWorkspaces) {
                _workspaceProjectFilesById[workspace.WorkspaceId] = workspace.ProjectFile;
                RememberOverlayNames(workspace);
                Workspaces.Add(WorkspaceTreeNode.FromWorkspace(
                    workspace,
                    workflowRuns,
                    lineages,
                    checkpointTreeStates,
                    ShowArchived));
            }

            ApplyPaneStatus();
            HasWorkspaces = Workspaces.Count > 0;
            HasLoaded = true;
            // With one workspace the count is paired with the singular word; with zero the
            // no-workspaces message is shown instead.
            StatusMessage = HasWorkspaces
                ? Properties.Resources.Format(
                    "LoadedWorkspacesFormat",
                    Workspaces.Count,
                    Workspaces.Count == 1
                        ? Properties.Resources.WorkspaceSingular
                        : Properties.Resources.WorkspacePlural)
                : Properties.Resources.NoWorkspaces;

            var association = WorkspaceProjectAssociationResolver.Resolve(
                ProjectWorkspaceContext.CurrentProjectPath,
                treeWorkspaces.Select(w => new Emds.AddIn.Presentation.WorkspaceProjectCandidate(
                    w.WorkspaceId,
                    w.Name,
                    w.ProjectFile)));
            // The returned flag reports whether the association changed, which drives the
            // selection choice below.
            var associationUpdated = ApplyProjectAssociation(association);
            _selectAssociationAfterLoad = false;

            // A requested or changed association wins over the saved breadcrumb path. It selects
            // the active workspace if there is one, and otherwise clears the selection.
            if (selectAssociation || associationUpdated) {
                if (ActiveWorkspaceId is { } activeWorkspaceId)
                    SelectAndExpand(activeWorkspaceId);
                else if (selectAssociation || associationUpdated)
                    SelectedNode = null;
            } else if (reloadSnapshot.Length != 0) {
                // Breadcrumb keys from before the reload are mapped back onto the new nodes by the
                // navigation policy.
                NavigateMainPane(MainPaneNavigationPolicy.Restore(Workspaces, reloadSnapshot));
            } else {
                // No association, no selection, no prior breadcrumb: clear the selection.
                SelectedNode = null;
            }

            // The overlay probe and map targets run last because they depend on the rebuilt tree.
            StartStudyOverlayProbe(treeWorkspaces);
            RebuildMapTargets();
        } catch (Exception ex) {
            // On any failure the tree, the project-file map and the selection are emptied.
            // Resolving the association with no candidates keeps the association state consistent
            // with the empty tree.
            Workspaces.Clear();
            _workspaceProjectFilesById.Clear();
            HasWorkspaces = false;
            SelectedNode = null;
            ApplyProjectAssociation(WorkspaceProjectAssociationResolver.Resolve(
                ProjectWorkspaceContext.CurrentProjectPath,
                Array.Empty<Emds.AddIn.Presentation.WorkspaceProjectCandidate>()));
            HasLoaded = true;
            HasLoadError = true;
            StatusMessage = Properties.Resources.Format(
                "CouldNotLoadWorkspacesFormat",
                ex.Message);
        } finally {
            // The loading flag is cleared and the gate released whether the load succeeded or
            // failed.
            IsLoading = false;
            _loadGate.Release();
        }
    }
}
