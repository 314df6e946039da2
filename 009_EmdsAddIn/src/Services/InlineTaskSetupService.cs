using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Applies an inline setup edit to the task's <c>task</c> step — and only that step
/// (constitution III).
/// </summary>
/// <remarks>
/// <para>
/// <b>It never touches an Analysis's shared workflow definition.</b> Patching the shared
/// definition would change the <c>spec_hash</c> of every task built on it (constitution IV):
/// the declared inputs, and the identity they feed.
/// </para>
/// <para>
/// <b>A task with its own definition (this change):</b> the edit lands in <i>that</i>
/// definition, and <c>EmdsTask.spec_hash</c> is recomputed — the change IS within the
/// task's declared inputs and SHOULD produce a new run identity (§8.8). Identity follows
/// DEFINITION content (revision L2-9): a <b>new</b> run reads the edited settings;
/// prior runs remain immutable.
/// </para>
/// </remarks>
internal static class InlineTaskSetupService
{
    /// <summary>
    /// Validation runs before any database work, so an invalid edit throws and nothing is opened or
    /// written.
    /// </summary>
    public static Task<InlineSetupSaveResult> SaveAsync(
        Func<EmdsDbContext> dbFactory, Guid taskId, Presentation.InlineTaskSetupEdit edit,
        Func<Guid, bool>? isOpenInBuilder = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        edit.Validate();
        // Role + chosen value, the task, and the field each role writes to — exactly
        // what a scientist needs to judge a change of calculations (spec 005-fe-5, I7.a).
        return SaveStepAsync(dbFactory, taskId, edit.Apply, "inline setup",
            isOpenInBuilder, edit.PortfolioProperty, ct,
            RoleLabel(edit.Role) + " set to " + edit.DisplayValue + " in the main pane",
            ActivityLog.Json(new
            {
                Role = edit.Role.ToString(),
                edit.Field,
                Number = edit.Number,
            }));
    }

    /// <summary>
    /// Every role not listed here, including any added later, is labelled "Overall budget".
    /// </summary>
    internal static string RoleLabel(Presentation.InlineSetupRole role) => role switch
    {
        Presentation.InlineSetupRole.PrimaryKey => "Primary key",
        Presentation.InlineSetupRole.DisplayField => "Display field",
        Presentation.InlineSetupRole.PortfolioCost => "Cost field",
        _ => "Overall budget",
    };

    /// <summary>
    /// The one edit path the inline tree shares with dependency maintenance (RC-1): it
    /// mutates the task's EDITABLE <c>task</c> step, recomputes and persists its spec_hash,
    /// re-inflates the step shells, and records the activity — or reports why it refused.
    /// </summary>
    /// <param name="changeSummary">What the revision documents — exactly what the scientist
    /// sees, human language (constitution VIII); never raw ids.</param>
    /// <param name="portfolioProperty">When set, mirrors the value into
    /// <c>metadata.parameters</c> — "the analysis editor and the pipeline view read the
    /// same values" (spec 005-fe-1, I1). Only setup controls pass it: a dependency
    /// <i>name</i> is not a parameter, and <c>RenameDependency</c> already makes the task
    /// row agree with the node.</param>
    public static async Task<InlineSetupSaveResult> SaveStepAsync(
        Func<EmdsDbContext> dbFactory, Guid taskId, Action<IDictionary<string, object?>> mutate,
        string changeSummary, Func<Guid, bool>? isOpenInBuilder = null,
        (string Property, JsonNode? Value)? portfolioProperty = null,
        CancellationToken ct = default,
        string? activitySummary = null, string? activityAfter = null)
    {
        ArgumentNullException.ThrowIfNull(dbFactory);
        ArgumentNullException.ThrowIfNull(mutate);

        await using var db = dbFactory();
        var task = await db.Tasks.FirstOrDefaultAsync(row => row.TaskId == taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return InlineSetupSaveResult.TaskNotFound;
        }

        // The analysis is fetched up-front: its pipeline id decides which views own the
        // open-guard — and therefore whether this deterministic write may proceed at all.
        var analysis = await db.Analyses.AsNoTracking()
            .FirstOrDefaultAsync(row => row.AnalysisId == task.AnalysisId, ct).ConfigureAwait(false);
        // Null when the analysis row is missing or its metadata names no pipeline; then only the
        // task's own definition can be edited.
        var pipelineId = ShadowPipelineSyncService.ShadowDefinitionIdOf(analysis?.Metadata);

        // A definition whose EDITOR is open must never be written behind that editor's
        // back (L3-c): the sync's last settings write is the state the user is shown.
        if (isOpenInBuilder is not null
            && ((pipelineId is Guid pipelineView && isOpenInBuilder(pipelineView))
            || (task.WorkflowDefinitionId is Guid ownView && isOpenInBuilder(ownView))))
        {
            return InlineSetupSaveResult.OpenInBuilder;
        }

        // Every definition changed: a task may own none of its steps (its function's
        // default is then the contract), the pipeline (RC-41a), or both — and a pipeline
        // created for the *previous* function may not even carry the newly assigned id.
        var changed = new List<WorkflowDefinition>();

        // The task's OWN definition (this change): the scientist's edit is the task's
        // content, and a definition shared with another task is never patched.
        if (task.WorkflowDefinitionId is Guid ownDefinitionId
            && ownDefinitionId != pipelineId)
        {
            // Reached only when the own definition is not also the pipeline; otherwise that one
            // row is edited once, below, as the pipeline copy.
            var ownRow = await db.WorkflowDefinitions
                .FirstOrDefaultAsync(row => row.WorkflowDefinitionId == ownDefinitionId, ct).ConfigureAwait(false);
            if (ownRow is not null)
            {
                // A definition CLONED from another task still names that task all over —
                // names, ids, commands (spec 003 §7). Editing a cloned function and saving
                // gave the function the OTHER task's identity, so the Tasks grid showed the
                // original's name while the cloned task's stale Name also survived the
                // recompute (the tree derives its name from the definition). Identity
                // follows the task: a cloned definition gets its own.
                if (await db.Tasks.AnyAsync(
                        row => row.TaskId != taskId && row.WorkflowDefinitionId == ownDefinitionId, ct).ConfigureAwait(false))
                {
                    // For definition "Base" and task "Site A" the name becomes "Base (Site A)"; if
                    // taken in the workspace, the first 8 hex digits of the task id are appended,
                    // e.g. "Base (Site A) 1a2b3c4d".
                    var cloneName = ownRow.Name + " (" + task.Name + ")";
                    if (await db.WorkflowDefinitions.AnyAsync(
                            row => row.WorkspaceId == ownRow.WorkspaceId && row.Name == cloneName, ct).ConfigureAwait(false))
                    {
                        cloneName = cloneName + " " + taskId.ToString("N")[..8];
                    }
                    // The original row is left as it was, so the other tasks that point at it keep
                    // its content and spec_hash.
                    ownRow = new WorkflowDefinition
                    {
                        WorkflowDefinitionId = Guid.NewGuid(),
                        WorkspaceId = ownRow.WorkspaceId,
                        Name = cloneName,
                        Description = ownRow.Description,
                        Payload = ownRow.Payload,
                        FailureMode = ownRow.FailureMode,
                    };
                    db.WorkflowDefinitions.Add(ownRow);
                    // The repoint and the new row are persisted by the single SaveChangesAsync
                    // below, together with the edit.
                    task.WorkflowDefinitionId = ownRow.WorkflowDefinitionId;
                }

                // ownsSingleStep lets this definition's lone task step be claimed even when it
                // carries another task's id or none.
                if (EditPayload(ownRow, taskId, mutate, ownsSingleStep: true))
                {
                    changed.Add(ownRow);
                }
            }
        }

        // The pipeline's copy (RC-41a): lifted onto a function that has none of its own
        // (a script's main pane missed its progress→note edit — spec 005-fe-4), and the
        // one whose open-guard ran at the top.
        if (pipelineId is Guid pipelineDefinitionId)
        {
            var pipelineRow = await db.WorkflowDefinitions
                .FirstOrDefaultAsync(row => row.WorkflowDefinitionId == pipelineDefinitionId, ct).ConfigureAwait(false);
            // A pipeline holds steps for many tasks, so only steps already carrying this task's id
            // are edited; no fallback claim.
            if (pipelineRow is not null && EditPayload(pipelineRow, taskId, mutate, ownsSingleStep: false))
            {
                changed.Add(pipelineRow);
            }
        }

        // Returning here skips SaveChangesAsync, so nothing is persisted, not even a clone added
        // above.
        if (changed.Count == 0)
        {
            return InlineSetupSaveResult.NoStep;
        }

        // The mirror is written only after at least one step changed, so metadata never disagrees
        // with an unchanged definition.
        if (portfolioProperty is { } mirrored)
        {
            task.Metadata = MirrorPortfolioParameter(task.Metadata, mirrored.Property, mirrored.Value);
        }

        task.UpdatedAt = DateTime.UtcNow;
        // One save covers payloads, any clone, the task repoint and the mirrored metadata;
        // revisions come after so they read the saved payload.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // A change is a revision of its DEFINITION (L1, L2-9); two definitions changed =
        // two revisions, each append-only and each with its own lineage.
        var revisions = new WorkflowRevisionService(new ProvenanceRepository(db));
        // One revision per changed definition: editing both the own and the pipeline definition
        // yields two.
        foreach (var changedRow in changed)
        {
            await revisions.EnsureRevisionAsync(changedRow, changeSummary, ct).ConfigureAwait(false);
        }

        await ActivityLog.TryRecordAsync(db, new ActivityEvent
        {
            WorkspaceId = task.WorkspaceId,
            StudyId = task.StudyId,
            AnalysisId = task.AnalysisId,
            TaskId = task.TaskId,
            Kind = "settings_edited",
            Summary = activitySummary ?? $"Settings of '{task.Name}' changed ({changeSummary})",
            AfterJson = activityAfter,
        }, ct).ConfigureAwait(false);
        return InlineSetupSaveResult.Saved;
    }

    /// <summary>
    /// Edits the EDITABLE steps of one definition that belong to this task, in place —
    /// the OLD and the NEW definitions of a rename (spec 003 §5) are both edited from the
    /// same value. Returns whether anything changed.
    /// </summary>
    internal static bool EditPayload(WorkflowDefinition row, Guid taskId,
        Action<IDictionary<string, object?>> mutate, bool ownsSingleStep)
    {
        // An unreadable payload counts as no change; the row is not touched.
        WorkflowDefinitionPayload? payload;
        try
        {
            payload = WorkflowDefinitionJson.Deserialize(row.Payload);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return false;
        }

        if (payload?.Steps is null)
        {
            return false;
        }

        // Hyphenated form; the match below ignores case and TaskIdOf trims, so " 1A2B…-… " still
        // matches.
        var id = taskId.ToString("D");
        var taskSteps = PipelineValidationService.Flatten(payload.Steps)
            .Where(step => string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var owned = taskSteps.Where(step => string.Equals(TaskIdOf(step), id, StringComparison.OrdinalIgnoreCase)).ToList();

        // A definition reaching its owner through declined Adopt, a swap's rebinding, or
        // the pipeline copy has a task step carrying ANOTHER task's id (or none): the lone
        // step is NAMED for the saving task — paired three ways (id here;
        // ReconnectDefinition; RunDefinitionStore.Ensure).
        if (owned.Count == 0 & ownsSingleStep && taskSteps.Count == 1)
        {
            owned.Add(taskSteps[0]);
            // Writing the id into the step lets later saves find it by id instead of relying on it
            // being the only task step.
            taskSteps[0].Config["task_id"] = id;
        }

        if (owned.Count == 0)
        {
            return false;
        }

        // A definition can hold several steps for the same task; each one gets the same edit.
        foreach (var step in owned)
        {
            mutate(step.Config);
        }

        row.Payload = WorkflowDefinitionJson.Serialize(payload);
        row.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Mirrors one edited value into <c>metadata.parameters</c> — the copy the pipeline
    /// derivation publishes and the analysis editor's Parameters tab reads. Properties
    /// absent upstream carry no mirror: the definition step is the value's whole truth.
    /// </summary>
    internal static string? MirrorPortfolioParameter(string? metadata, string property, JsonNode? value)
    {
        // Blank metadata, or metadata without a "parameters" object, is returned unchanged; the
        // mirror never creates the object.
        if (string.IsNullOrWhiteSpace(metadata))
        {
            return metadata;
        }

        try
        {
            if (JsonNode.Parse(metadata) is not JsonObject root
                || root["parameters"] is not JsonObject parameters)
            {
                return metadata;
            }

            // A JsonNode can have only one parent, so a clone is attached and the caller's node
            // stays free. A null value stores JSON null rather than removing the key.
            parameters[property] = value?.DeepClone();
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // Malformed metadata is kept as it was instead of being replaced.
            return metadata;
        }
    }

    /// <summary>
    /// The value is a string when written by EditPayload, a JsonElement when it came from
    /// deserialization; anything else falls back to ToString.
    /// </summary>
    private static string? TaskIdOf(WorkflowDefinitionStep step)
    {
        return step.Config.TryGetValue("task_id", out var value) && value is not null
            ? (value as string
                ?? (value is JsonElement element && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : value.ToString()))?.Trim()
            : null;
    }
}
