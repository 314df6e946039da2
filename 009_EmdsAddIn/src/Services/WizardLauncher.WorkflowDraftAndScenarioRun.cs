/*
 * Implements two launcher flows: placing an assistant-produced workflow draft into the pipeline
 * builder of a selected task, and running a task's scenario sandbox. The draft flow checks the
 * current selection and re-reads the task and its definition without tracking. It then obtains a
 * handoff approval, finds or loads a builder, and re-checks the assistant context for governance
 * changes. Only then does it apply the draft and show the builder. The scenario flow resolves a
 * parent run and clones the task path, then prepares and executes a plan, refreshes the main view
 * model and syncs shadow pipelines, reporting progress at each stage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Emds.AddIn.Commands;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.AddIn.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

public static partial class WizardLauncher
{
    /// <summary>
    /// Returns false when no approval is produced or no builder can be obtained. Throws
    /// InvalidOperationException when the selection, bound task or definition no longer match the
    /// current scope.
    /// </summary>
    internal static async Task<bool> OpenWorkflowDraftForTaskAsync(
        Guid taskId,
        WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext,
        Func<Task<WorkflowAssistantContext>> recheckContext,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(currentContext);
        ArgumentNullException.ThrowIfNull(recheckContext);
        var batchId = Guid.NewGuid();
        // The payload is prepared with a fresh batch id before the scope check, so this call runs
        // even when the check below then throws.
        WorkflowDraftApplication.PreparePayload(validation, currentContext, batchId.ToString("D"));

        // The scope kind is compared ordinally and case-sensitively, and the selected id must be
        // exactly this task.
        if (currentContext.Scope.SelectionKind != "Pipeline" || currentContext.Scope.SelectedId != taskId)
        {
            throw new InvalidOperationException("Draft replacement requires the selected authored workflow task.");
        }

        Guid definitionId;
        using (var ctx = NewContext())
        {
            var boundTask = await ctx.Tasks.AsNoTracking()
                .FirstOrDefaultAsync(candidate => candidate.TaskId == taskId, ct);
            // The task counts only if its engine type is WORKFLOW, ignoring case, and it has a
            // non-empty definition id. Its workspace, study and analysis ids must also all equal
            // the current scope; otherwise the result is null.
            var boundId = boundTask is not null
                          && string.Equals(boundTask.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase)
                          && boundTask.WorkflowDefinitionId is { } wid
                          && wid != Guid.Empty
                          && boundTask.WorkspaceId == currentContext.Scope.WorkspaceId
                          && boundTask.StudyId == currentContext.Scope.StudyId
                          && boundTask.AnalysisId == currentContext.Scope.AnalysisId
                          ? wid
                          : (Guid?)null;

            if (boundId is not { } boundDefinitionId)
            {
                throw new InvalidOperationException("The selected workflow task or definition changed before draft replacement.");
            }
            // The definition must also exist in the scope's workspace. Both failures use the same
            // message, so callers cannot tell them apart.
            var definitionExists = await ctx.WorkflowDefinitions.AsNoTracking()
                .AnyAsync(row => row.WorkflowDefinitionId == boundDefinitionId
                                 && row.WorkspaceId == currentContext.Scope.WorkspaceId, ct);
            if (!definitionExists)
            {
                throw new InvalidOperationException("The selected workflow task or definition changed before draft replacement.");
            }
            definitionId = boundDefinitionId;
        }

        // Approval is obtained before any builder is opened; a null result ends the flow without
        // applying anything.
        var approval = await ShowPipelineBuilderButton.PrepareDraftHandoffAsync(definitionId, ct);
        if (approval is null)
        {
            return false;
        }

        // An already open builder for the definition is preferred over loading the task's
        // pipeline.
        var builder = ShowPipelineBuilderButton.GetOpenBuilderFor(definitionId)
                      ?? await LoadPipelineForTaskAsync(taskId, null, ct);
        if (builder is null)
        {
            return false;
        }

        // The open builder is re-read after each await, since one for this definition may have
        // been opened meanwhile; the earlier builder is the fallback.
        builder = ShowPipelineBuilderButton.GetOpenBuilderFor(definitionId) ?? builder;

        // The context is re-checked just before applying, so a governance change throws here and
        // the draft is never applied. The latest context replaces the old one.
        currentContext = await RecheckWorkflowDraftContextAsync(validation, currentContext, recheckContext);
        builder = ShowPipelineBuilderButton.GetOpenBuilderFor(definitionId) ?? builder;
        ct.ThrowIfCancellationRequested();
        ApplyAssistantDraft(builder, validation, currentContext);

        return await ShowPipelineBuilderButton.ShowDraftBuilderAsync(builder, approval, ct);
    }

    /// <summary>
    /// Invokes the delegate once, compares the draft's governance against old and new contexts, and
    /// returns the new context.
    /// </summary>
    private static async Task<WorkflowAssistantContext> RecheckWorkflowDraftContextAsync(
        WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext,
        Func<Task<WorkflowAssistantContext>> recheckContext)
    {
        var latestContext = await recheckContext();
        WorkflowDraftGovernance.ThrowIfGovernanceChanged(validation, currentContext, latestContext);
        return latestContext;
    }

    public static async Task<ScenarioPathRunResult?> RunTaskScenarioSandboxAsync(
        ScenarioSandboxExecutionRequest request,
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        // Test mode is rejected because it has a separate entry point.
        if (request.IsTest)
        {
            throw new ArgumentException("Use RunTaskScenarioSandboxTestAsync for test mode.", nameof(request));
        }

        var factory = new WizardDbContextFactory();
        var service = new ScenarioPathExecutionService();

        // An explicit parent run wins; otherwise the latest completed baseline run for the source
        // task is used, or null when none is found.
        var parentRunId = request.ParentRunId ?? (await service
            .FindLatestCompletedBaselineRunForTaskAsync(factory, request.SourceTaskId, ct)
            .ConfigureAwait(true))?.Id;
        var scenarioName = request.ScenarioName;
        // The preview suffix is added only when the name does not already end with it, ignoring
        // case, so rerunning a preview does not stack suffixes.
        if (request.IsPreview &&
            !scenarioName.EndsWith(Properties.Resources.ResourceString("ScenarioPreviewNameSuffix"),
                StringComparison.OrdinalIgnoreCase))
        {
            scenarioName += Properties.Resources.ResourceString("ScenarioPreviewNameSuffix");
        }
        // A preview never replaces the visible path: ReplaceVisiblePath becomes
        // SelectedTaskAndDescendants, and every other mode is kept.
        var cloneMode = request.IsPreview &&
                        request.CloneMode == ScenarioTaskCloneMode.ReplaceVisiblePath
            ? ScenarioTaskCloneMode.SelectedTaskAndDescendants
            : request.CloneMode;
        var title = request.IsPreview
            ? Properties.Resources.ResourceString("ProgressPrefixPreviewScenario")
            : Properties.Resources.ResourceString("ProgressPrefixScenario");

        progress?.Invoke(Properties.Resources.Format("ScenarioCloningTaskPathFormat", title));
        // ConfigureAwait(true) keeps continuations on the captured context, which the view model
        // calls after execution rely on.
        var clone = await new ScenarioTaskCloneService()
            .CloneAsync(factory, new ScenarioTaskCloneRequest(
                SourceTaskId: request.SourceTaskId,
                NewTaskName: scenarioName,
                Mode: cloneMode,
                ParentRunId: parentRunId,
                FreezeBaseline: true), ct)
            .ConfigureAwait(true);

        progress?.Invoke(Properties.Resources.Format("ScenarioPreparingPipelineFormat", title));
        var plan = await service.PrepareAsync(
                factory,
                clone,
                scenarioName,
                parentRunId,
                request.ModelEdits,
                request.TaskSettingsOverride,
                request.PreviewLimit,
                ct)
            .ConfigureAwait(true);

        progress?.Invoke(Properties.Resources.Format("ScenarioRunningFormat", title));
        var result = await service.ExecuteAsync(
                factory,
                BuildEngineRoutingRunner(),
                plan,
                ct)
            .ConfigureAwait(true);

        // When a main view model exists, it is reloaded and the scenario's root task is selected.
        var main = EmdsMainViewModel.Current;
        if (main is not null)
        {
            await main.LoadAsync(ct).ConfigureAwait(true);
            main.SelectNode(WorkspaceTreeNodeKind.Task, plan.ScenarioRootTaskId);
        }

        using (var syncCtx = NewContext())
        {
            // The task is looked up by the source task id to get its analysis; shadow sync is
            // skipped if that task is missing.
            var clonedTask = await syncCtx.Tasks.AsNoTracking()
                .FirstOrDefaultAsync(t => t.TaskId == request.SourceTaskId, ct).ConfigureAwait(true);
            if (clonedTask is not null)
            {
                await ShadowPipelineSyncService
                    .TrySyncForAnalysisAsync(syncCtx, clonedTask.AnalysisId, ct).ConfigureAwait(true);
            }
        }

        // A failed execution is only reported through progress; the result is still returned
        // rather than thrown.
        progress?.Invoke(result.ExecutionResult.Success
            ? Properties.Resources.Format("ScenarioRunCompletedFormat", title)
            : Properties.Resources.Format("ScenarioRunFailedFormat", title));
        return result;
    }
}
