using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Contracts;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.Services.Provenance;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.ViewModels;

/// <summary>
/// Background loads for the main pane: the model facts of the listed tasks, a task's
/// input-table fields, and the question about its recent settings changes.
/// </summary>
internal partial class EmdsMainViewModel : DockPane
{
    /// <summary>
    /// The engine, model file and compact summary of each listed task that has a model,
    /// keyed by task name; <see langword="null"/> when there is none or the read fails.
    /// </summary>
    private static async Task<Dictionary<string, object>?> BuildModelFactsAsync(
        IReadOnlyList<WorkspaceTreeNode> tasks, CancellationToken ct)
    {
        if (tasks.Count == 0)
        {
            return null;
        }

        // Cancellation still propagates to the caller; any other failure yields null instead of
        // partial facts.
        try
        {
            List<Guid> ids = tasks.Select(task => task.Id).ToList();
            await using EmdsDbContext db = new(
                EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));

            var rows = await db.Tasks.AsNoTracking()
                .Where(task => ids.Contains(task.TaskId))
                .Select(task => new
                {
                    task.TaskId,
                    task.Name,
                    task.EngineType,
                    task.ModelPath,
                    task.ModelSnapshotId
                })
                .ToListAsync(ct)
                .ConfigureAwait(true);

            // Snapshot ids are gathered first so all summaries load in one query rather than one
            // per task.
            List<Guid> snapshotIds = rows
                .Where(row => row.ModelSnapshotId.HasValue)
                .Select(row => row.ModelSnapshotId!.Value)
                .ToList();
            var summaries = await db.ModelSnapshots.AsNoTracking()
                .Where(snapshot => snapshotIds.Contains(snapshot.Id))
                .Select(snapshot => new { snapshot.Id, snapshot.ModelSummaryJson })
                .ToDictionaryAsync(snapshot => snapshot.Id, ct)
                .ConfigureAwait(true);

            Dictionary<string, object> facts = new();
            // Tasks with neither a model path nor a snapshot are left out, so a list without
            // models returns null.
            foreach (var row in rows.Where(row =>
                         !string.IsNullOrWhiteSpace(row.ModelPath) || row.ModelSnapshotId.HasValue))
            {
                Dictionary<string, object?> model = new()
                {
                    ["engine"] = row.EngineType
                };
                // Only the file name is kept, not the directory.
                model["model_file"] = string.IsNullOrWhiteSpace(row.ModelPath)
                    ? null
                    : Path.GetFileName(row.ModelPath);
                // A compact summary is preferred; when Compact gives null, the raw summary JSON is
                // clipped to MaximumModelSummaryChars instead.
                model["summary"] = row.ModelSnapshotId is Guid snapshotId &&
                    summaries.TryGetValue(snapshotId, out var summary)
                        ? (object?)AskEmdsModelFacts.Compact(summary.ModelSummaryJson) ??
                            Clip(summary.ModelSummaryJson, MaximumModelSummaryChars)
                        : null;
                // Tasks sharing a name keep only the last row read.
                facts[row.Name] = model;
            }

            return facts.Count == 0 ? null : facts;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the fields of the task's setup input table and, unless a newer load has
    /// started, stores them and refreshes the pane when that task is selected.
    /// </summary>
    private async Task LoadInputFieldsAsync(Guid taskId, int generation)
    {
        // A missing table or an empty field list leaves the lookup unavailable rather than known
        // and empty.
        InputFieldsLookup lookup = InputFieldsLookup.Unavailable;
        try
        {
            if (_mainPaneTasks.TryGetValue(taskId, out MainPaneTaskSnapshot? task) &&
                SetupInputTableName(task) is { Length: > 0 } tableName)
            {
                IReadOnlyList<InputFieldInfo>? fields = await InputFieldSchemaReader
                    .ReadAsync(tableName, WorkspaceGeodatabaseFor(taskId))
                    .ConfigureAwait(true);
                if (fields is { Count: > 0 })
                {
                    lookup = InputFieldsLookup.Known(fields);
                }
            }
        }
        catch (Exception)
        {
            // An unreadable schema leaves the fields unavailable.
        }

        // A newer load has started since this one, so its result is dropped rather than
        // overwriting the newer one. A failed read still reaches this point and is stored as
        // unavailable.
        if (generation != _inputFieldsGeneration)
        {
            return;
        }

        _inputFields[taskId] = lookup;
        if (SelectedNode?.Id == taskId)
        {
            NotifyMainPaneChanged();
        }
    }

    /// <summary>
    /// Compares the task's current settings with those its latest completed run used, from the
    /// database alone (it runs off the UI thread). Null when the task is gone or has no completed
    /// run to compare with.
    /// </summary>
    private static async Task<SettingsChangeReport?> SettingsChangeReportAsync(Guid taskId)
    {
        await using EmdsDbContext db = new(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));
        var task = await db.Tasks.AsNoTracking().FirstOrDefaultAsync(row => row.TaskId == taskId).ConfigureAwait(false);
        if (task is null)
        {
            return null;
        }

        // The task's step runs, newest first, bounded so a long-lived task stays quick to read.
        var stepRuns = await db.WorkflowStepRuns.AsNoTracking()
            .Where(step => step.TaskId == taskId)
            .OrderByDescending(step => step.StartTime)
            .Take(TaskSettingsHistoryLoader.MaximumRevisions)
            .Select(step => new { step.RunId, step.StartTime, step.ParametersJson })
            .ToListAsync().ConfigureAwait(false);
        List<Guid> runIds = stepRuns.Select(step => step.RunId).Distinct().ToList();
        var runs = await db.WorkflowRuns.AsNoTracking()
            .Where(run => runIds.Contains(run.Id))
            .Select(run => new { run.Id, run.Status, run.RunKind, run.StartTime, run.EndTime })
            .ToListAsync().ConfigureAwait(false);
        // The baseline is the newest completed run the task owns; scenario runs count only for a
        // scenario task, as in the tree.
        bool scenarioTask = WorkspaceTreeNode.ReadScenarioBaselineTaskId(task.TaskId, task.Metadata ?? string.Empty) is not null;
        var latest = runs
            .Where(run => WorkspaceTreeNode.IsOwnCompletedRun(scenarioTask, run.RunKind, run.Status))
            .OrderByDescending(run => run.EndTime ?? run.StartTime)
            .FirstOrDefault();
        if (latest is null)
        {
            return null;
        }
        DateTime sinceUtc = latest.EndTime ?? latest.StartTime;

        // The current settings are the authored step configuration the main pane evaluates.
        var analysis = await db.Analyses.AsNoTracking().Include(row => row.Tasks)
            .FirstOrDefaultAsync(row => row.AnalysisId == task.AnalysisId).ConfigureAwait(false);
        List<Guid> definitionIds = (analysis?.Tasks ?? [task])
            .Select(row => row.WorkflowDefinitionId)
            .Append(ShadowPipelineSyncService.ShadowDefinitionIdOf(analysis?.Metadata))
            .OfType<Guid>().Distinct().ToList();
        var definitions = await db.WorkflowDefinitions.AsNoTracking()
            .Where(definition => definitionIds.Contains(definition.WorkflowDefinitionId))
            .ToDictionaryAsync(definition => definition.WorkflowDefinitionId, definition => definition.Payload)
            .ConfigureAwait(false);
        IReadOnlyDictionary<string, object?> current = analysis is null
            ? new Dictionary<string, object?>()
            : MainPaneTaskReadinessEvaluator.EvaluateLoaded(new[] { analysis }, definitions, null)
                .GetValueOrDefault(taskId)?.Snapshot.AuthoredStepConfig?
                .ToDictionary(pair => pair.Key, pair => (object?)pair.Value)
              ?? new Dictionary<string, object?>();

        var observations = new List<SettingsObservation>();
        foreach (var step in stepRuns)
        {
            // A run recorded with no parameters observed an empty vector; that is a real baseline.
            observations.Add(new SettingsObservation(step.StartTime, ParseConfig(step.ParametersJson), FromRun: true));
        }
        if (task.WorkflowDefinitionId is Guid ownDefinitionId)
        {
            var revisions = await db.WorkflowDefinitionRevisions.AsNoTracking()
                .Where(revision => revision.WorkflowDefinitionId == ownDefinitionId)
                .OrderByDescending(revision => revision.RevisionNumber)
                .Take(TaskSettingsHistoryLoader.MaximumRevisions)
                .Select(revision => new { revision.CreatedAt, revision.Payload })
                .ToListAsync().ConfigureAwait(false);
            foreach (var revision in revisions)
            {
                if (RevisionTaskConfig(revision.Payload) is { } config)
                    observations.Add(new SettingsObservation(revision.CreatedAt, config, FromRun: false));
            }
        }

        var events = await db.ActivityEvents.AsNoTracking()
            .Where(item => item.TaskId == taskId && item.CreatedAt > sinceUtc)
            .OrderBy(item => item.CreatedAt)
            .Take(TaskSettingsHistoryLoader.MaximumRevisions)
            .Select(item => new { item.CreatedAt, item.Summary })
            .ToListAsync().ConfigureAwait(false);

        return TaskSettingsHistory.Compare(observations, current, sinceUtc,
            events.Select(item => (item.CreatedAt, item.Summary)).ToList());

        static IReadOnlyDictionary<string, object?> ParseConfig(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, object?>();
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(json)
                       ?? new Dictionary<string, object?>();
            }
            catch (System.Text.Json.JsonException)
            {
                return new Dictionary<string, object?>();
            }
        }

        // The configuration of the first task step of a revision's payload; null when unreadable.
        static IReadOnlyDictionary<string, object?>? RevisionTaskConfig(string payload)
        {
            try
            {
                var document = Emds.Workflow.Steps.WorkflowDefinitionJson.Deserialize(payload);
                return document is null
                    ? null
                    : PipelineValidationService.Flatten(document.Steps)
                        .FirstOrDefault(step => string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))?.Config;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Builds the question about the task's recent settings changes and, unless a newer
    /// load has started, stores it and refreshes the pane when that task is selected.
    /// </summary>
    private async Task LoadRecordsQuestionAsync(Guid taskId, int generation)
    {
        MainPaneAskQuestion? question = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the fields below are
            // updated there.
            SettingsChangeReport? report = await Task.Run(() => SettingsChangeReportAsync(taskId))
                .ConfigureAwait(true);
            if (report is not null)
            {
                question = Question(report.SinceUtc,
                    TaskSettingsHistory.Describe(report, Emds.AddIn.Properties.Resources.ResourceString));
            }
        }
        catch (Exception)
        {
            // Without a readable history there is no question to offer.
        }

        // A null question is never stored, so a failed or empty history leaves any earlier
        // question for the task in place.
        if (generation != _recordsGeneration || question is null)
        {
            return;
        }

        _recordsQuestions[taskId] = question;
        if (SelectedNode?.Id == taskId)
        {
            NotifyMainPaneChanged();
        }
    }
}
