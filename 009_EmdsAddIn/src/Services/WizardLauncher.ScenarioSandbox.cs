/*
 * Opens the Scenario Sandbox dialog for a task once the project workspace guard accepts it. A
 * single no-tracking database context reads the task, its analysis name, its direct child count
 * and its model snapshot summary. For CDP or NetWeaver tasks it also searches the task's
 * descendants depth-first for the first snapshot of the other model kind. After that context is
 * disposed, a parent run is chosen, the view model and window are built, leverage loading starts
 * without being awaited, and the window is shown modally.
 */
using ArcGIS.Desktop.Framework.Dialogs;
using Emds.AddIn.ViewModels;
using Emds.AddIn.Views;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Emds.AddIn.Services
{
    public static partial class WizardLauncher
    {
        /// <summary>
        /// When preferredParentRunId is null, the latest completed baseline run for the task is
        /// looked up instead.
        /// </summary>
        public static async Task OpenTaskScenarioSandboxAsync(Guid taskId, Guid? preferredParentRunId = null)
        {
            // The guard's false result ends the method before any database access.
            if (!await CurrentProjectWorkspaceGuard.RequireTaskWorkspaceAsync(taskId)) return;

            var dbContextFactory = new WizardDbContextFactory();
            var pathExecutionService = new ScenarioPathExecutionService();
            string? historicalModelDataJson = null;
            string? historicalModelKind = null;
            Guid? historicalModelSourceTaskId = null;
            EmdsTask? task;
            string analysisLabel;
            int taskCount;
            string? modelDataJson;

            // The context is disposed before the run lookup and the dialog, so nothing below this
            // block depends on it.
            using (var effectDbContext = NewContext()) {
                task = await effectDbContext.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.TaskId == taskId);
                if (task == null) {
                    MessageBox.Show(Properties.Resources.ResourceString("TaskNotFoundInDatabase"), Properties.Resources.ScenarioBuilderTitle);
                    return;
                }

                var analysisName = await effectDbContext.Analyses.AsNoTracking()
                    .Where(a => a.AnalysisId == task.AnalysisId)
                    .Select(a => a.Name)
                    .FirstOrDefaultAsync();
                analysisLabel = analysisName ?? Properties.Resources.ResourceString("DefaultAnalysisLabel");

                // Only direct children are counted; grandchildren are not.
                taskCount = await effectDbContext.Tasks.AsNoTracking()
                    .CountAsync(t => t.ParentTaskId == taskId);

                var modelSnapshotId = task.ModelSnapshotId;
                modelDataJson = modelSnapshotId.HasValue
                    ? await effectDbContext.ModelSnapshots.AsNoTracking()
                        .Where(m => m.Id == modelSnapshotId.Value)
                        .Select(m => m.ModelSummaryJson)
                        .FirstOrDefaultAsync()
                    : null;

                // Resolve the selected task's model kind and search its descendants for one of
                // the opposite kind, so the Scenario dialog can reopen that model as well.
                var currentKind = ModelSnapshotService.NormalizeModelKind(task.EngineType);
                // Any kind other than "cdp" or "netweaver" yields null, which skips the descendant
                // search and leaves the historical fields null.
                var oppositeKind = currentKind == "cdp" ? "netweaver" : currentKind == "netweaver" ? "cdp" : null;
                if (oppositeKind != null) {
                    // The budget is decremented once per loop pass, so at most 200 parent tasks
                    // are popped and queried, however large the tree is.
                    var maxVisited = 200;
                    // The root is seeded as visited, and children already seen are skipped, so a
                    // task reached twice is neither matched nor expanded again.
                    var visited = new HashSet<Guid> { taskId };
                    var frontier = new Stack<Guid>();
                    frontier.Push(taskId);
                    var children = new List<EmdsTask>();
                    // The loop ends as soon as a match is found, when the stack empties or when
                    // the budget runs out.
                    while (frontier.Count > 0 && historicalModelDataJson == null && maxVisited-- > 0) {
                        var parentId = frontier.Pop();
                        children.Clear();
                        children.AddRange(await effectDbContext.Tasks.AsNoTracking()
                            .Where(t => t.ParentTaskId == parentId)
                            .OrderBy(t => t.CreatedAt)
                            .ToListAsync());
                        foreach (var child in children) {
                            if (!visited.Add(child.TaskId)) continue;
                            if (historicalModelDataJson == null && child.ModelSnapshotId.HasValue &&
                                ModelSnapshotService.NormalizeModelKind(child.EngineType) == oppositeKind) {
                                var childSnapshotId = child.ModelSnapshotId.Value;
                                var candidate = await effectDbContext.ModelSnapshots.AsNoTracking()
                                    .Where(m => m.Id == childSnapshotId)
                                    .Select(m => m.ModelSummaryJson)
                                    .FirstOrDefaultAsync();
                                // A snapshot id with no matching row gives null, and the search
                                // moves on to the next child.
                                if (candidate != null) {
                                    historicalModelDataJson = candidate;
                                    historicalModelKind = oppositeKind.ToUpperInvariant();
                                    historicalModelSourceTaskId = child.TaskId;
                                    break;
                                }
                            }
                        }
                        // Children are pushed in reverse so the earliest-created child is popped
                        // first; with A (older) and B, B is pushed, then A, so A's subtree is
                        // searched before B.
                        for (var i = children.Count - 1; i >= 0; i--) {
                            frontier.Push(children[i].TaskId);
                        }
                    }
                }
            }

            // A null result from the lookup leaves parentRunId null.
            var parentRunId = preferredParentRunId ??
                (await pathExecutionService.FindLatestCompletedBaselineRunForTaskAsync(dbContextFactory, taskId, default).ConfigureAwait(true))?.Id;

            var scenarioVm = new ScenarioSandboxViewModel(
                taskId,
                task.Name,
                task.EngineType,
                analysisLabel,
                taskCount,
                parentRunId,
                modelDataJson,
                historicalModelKind,
                historicalModelDataJson);

            var stagingStore = new StagingResultsStore(null, null);
            var scenarioWin = new ScenarioSandboxWindow(scenarioVm, stagingStore);

            // Fire-and-forget: load leverage without blocking the window from opening.
            ScenarioLeverageLoader.LoadAsync(scenarioVm, taskId, historicalModelSourceTaskId);

            // ShowDialog returns only when the window closes, while the leverage load started
            // above continues independently.
            scenarioWin.ShowDialog();
        }
    }
}
