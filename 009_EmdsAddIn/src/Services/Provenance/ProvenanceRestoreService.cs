using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Restores the workflow / model / parameter configuration from an existing
/// provenance run back into the working <see cref="EmdsTask"/> +
/// <see cref="WorkflowDefinition"/> rows.
///
/// The restore does not execute the task; it just rewires the draft so
/// the next Run uses the same model + parameters + field mappings.
/// </summary>
public sealed class ProvenanceRestoreService
{
    private readonly DbContextOptions<EmdsDbContext>? _options;

    public ProvenanceRestoreService()
    {
    }

    public ProvenanceRestoreService(DbContextOptions<EmdsDbContext> options)
    {
        _options = options;
    }


    /// <summary>
    /// Replays the requested provenance run's configuration onto the
    /// existing EmdsTask + WorkflowDefinition. Mutates the workflow
    /// definition's payload to set the named step's parameters / model
    /// snapshot / field mappings back to the recorded values.
    /// </summary>
    public async Task RestoreTaskAsync(ProvenanceSummary summary)
    {
        // Both IDs are checked before any database context is opened.
        if (summary.TaskId is not { } taskId)
            throw new ArgumentException("The provenance summary does not contain a Task ID.", nameof(summary));
        if (summary.WorkflowDefinitionId is not { } workflowDefinitionId)
            throw new ArgumentException("The provenance summary does not contain a Workflow Definition ID.", nameof(summary));

        // The parameterless constructor leaves _options null, so the connection string from
        // WizardLauncher is used.
        await using var ctx = _options != null
            ? new EmdsDbContext(_options)
            : new EmdsDbContext(EmdsDbContextFactory.CreateOptions(WizardLauncher.ConnectionString));
        var task = await ctx.Tasks.Include(t => t.WorkflowDefinition)
                          .FirstOrDefaultAsync(t => t.TaskId == taskId)
                   ?? throw new InvalidOperationException($"Task {taskId} was not found.");

        // The task's own linked workflow definition takes precedence. The summary's workflow ID is
        // only used when the task has none.
        var wfDef = task.WorkflowDefinition
                  ?? await ctx.WorkflowDefinitions.FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowDefinitionId)
                  ?? throw new InvalidOperationException($"Workflow definition {workflowDefinitionId} was not found.");

        // Deserialise the workflow definition payload, find the target step,
        // and overwrite its parameters + model snapshot pointer.
        WorkflowDefinitionPayload payload;
        // An unreadable or null payload is replaced by an empty one carrying only the name, and
        // that replacement is what gets saved.
        try
        {
            payload = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(wfDef.Payload)
                      ?? new WorkflowDefinitionPayload { Name = wfDef.Name };
        }
        catch
        {
            payload = new WorkflowDefinitionPayload { Name = wfDef.Name };
        }

        // Step choice falls through in order: the recorded step ID (searched at every depth), then
        // the first top-level step of type "task", then the first top-level step.
        var step = !string.IsNullOrWhiteSpace(summary.WorkflowStepId)
            ? FindStep(payload.Steps, summary.WorkflowStepId!)
            : null;
        step ??= payload.Steps.FirstOrDefault(s =>
                     string.Equals(s.StepType, "task", StringComparison.OrdinalIgnoreCase))
                 ?? payload.Steps.FirstOrDefault();
        if (step == null)
        {
            throw new InvalidOperationException(
                "No step was found in the workflow payload to restore.");
        }

        // Restore the model snapshot pointer captured on the recorded run: the task is pointed at
        // it when its row exists, so the next run binds it, and at none when the run recorded none.
        var bag = summary.ModelSnapshotId is { } snapshotId
            ? await ctx.ModelSnapshots.FirstOrDefaultAsync(m => m.Id == snapshotId)
            : null;
        if (bag != null || summary.ModelSnapshotId is null)
            task.ModelSnapshotId = bag?.Id;
        // Align the task's model path with the snapshot's SourcePath.
        // A null SourcePath keeps the current ModelPath.
        if (!string.IsNullOrWhiteSpace(bag?.SourcePath))
            task.ModelPath = bag.SourcePath;
        RestoreStep(step.Config, summary, bag?.SourcePath);

        // Runs are cut from the analysis's pipeline, so its steps of this task get the same edit
        // (as InlineTaskSetupService edits both).
        var pipelineId = ShadowPipelineSyncService.ShadowDefinitionIdOf(await ctx.Analyses
            .Where(a => a.AnalysisId == task.AnalysisId).Select(a => a.Metadata).FirstOrDefaultAsync());
        var pipeline = pipelineId is { } id && id != wfDef.WorkflowDefinitionId
            ? await ctx.WorkflowDefinitions.FirstOrDefaultAsync(w => w.WorkflowDefinitionId == id)
            : null;
        if (pipeline != null && !InlineTaskSetupService.EditPayload(
                pipeline, taskId, config => RestoreStep(config, summary, bag?.SourcePath), ownsSingleStep: false))
            pipeline = null;

        // Persist the mutated payload.
        var newPayload = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
        wfDef.Payload = newPayload;
        wfDef.UpdatedAt = DateTime.UtcNow;
        task.UpdatedAt = DateTime.UtcNow;

        // The payload is saved before the revision is recorded. If recording the revision fails,
        // the restored configuration is already persisted.
        await ctx.SaveChangesAsync();

        // Record a new workflow revision for the restored configuration.
        var rev = new WorkflowRevisionService(
            new Emds.Data.Repositories.ProvenanceRepository(ctx));
        var label = string.IsNullOrWhiteSpace(summary.RunLabel)
            ? "previous run" : summary.RunLabel;
        await rev.EnsureRevisionAsync(wfDef, $"Restored config to state of {label}");
        if (pipeline != null)
            await rev.EnsureRevisionAsync(pipeline, $"Restored config to state of {label}");
    }

    /// <summary>
    /// The restore's step edit: the recorded snapshot pointer (and the snapshot's model path), the
    /// parameters, the field mappings and the input references of the recorded run.
    /// </summary>
    private static void RestoreStep(IDictionary<string, object?> config, ProvenanceSummary summary, string? snapshotModelPath)
    {
        // The snapshot ID is written to the step even when no snapshot row exists; a run with no
        // recorded snapshot clears it.
        if (summary.ModelSnapshotId is { } snapshotId)
            config["model_snapshot_id"] = snapshotId.ToString();
        else
            config.Remove("model_snapshot_id");
        if (!string.IsNullOrWhiteSpace(snapshotModelPath))
            config["model_path"] = snapshotModelPath;

        // Restore each recorded parameter key as a Config entry.
        if (!string.IsNullOrWhiteSpace(summary.ParametersJson))
        {
            try
            {
                // Parameters are merged key by key into Config. Existing keys not in the recorded
                // set stay. Malformed JSON is skipped silently, leaving the step's parameters as
                // they were.
                var values =
                    JsonSerializer.Deserialize<Dictionary<string, object?>>(summary.ParametersJson!);
                if (values != null)
                {
                    foreach (var kv in values)
                        config[kv.Key] = kv.Value;
                }
            }
            catch { /* ignore */ }
        }

        if (!string.IsNullOrWhiteSpace(summary.FieldMappingsJson))
        {
            try
            {
                // Mappings replace the whole "field_mappings" entry. A JSON null or unparsable
                // text leaves the current entry in place. Blank text removes it.
                var mappings = JsonSerializer.Deserialize<object?>(summary.FieldMappingsJson!);
                if (mappings != null)
                    config["field_mappings"] = mappings;
            }
            catch { /* ignore */ }
        }
        else
        {
            config.Remove("field_mappings");
        }

        // Restore input references.
        if (!string.IsNullOrWhiteSpace(summary.InputRefsJson))
        {
            try
            {
                // Inputs go into the same Config as parameters and are applied last, so an input
                // key with a parameter's name overwrites it.
                var refs = JsonSerializer.Deserialize<Dictionary<string, object?>>(summary.InputRefsJson!);
                if (refs != null)
                {
                    foreach (var kv in refs)
                        config[kv.Key] = kv.Value;
                }
            }
            catch { /* ignore */ }
        }
    }

    private static WorkflowDefinitionStep? FindStep(System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> steps, string id)
    {
        foreach (var s in steps)
        {
            if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                return s;
            // The search is depth-first: Children, then ElseChildren, under each step. The first
            // case-insensitive ID match wins.
            var inner = FindStep(s.Children, id);
            if (inner != null) return inner;
            inner = FindStep(s.ElseChildren, id);
            if (inner != null) return inner;
        }
        return null;
    }
}
