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
