using System;
using System.Collections.Generic;
using System.Text.Json;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.WorkflowAssistant;

/// <summary>
/// Copies a reverified model answer into a new unsaved builder payload while
/// making the current editor identity and every model-local step identity
/// explicit.
/// </summary>
internal static class WorkflowDraftApplication
{
    public static WorkflowDefinitionPayload PreparePayload(
        WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext,
        string boundWorkflowId)
    {
        ArgumentNullException.ThrowIfNull(validation);
        ArgumentNullException.ThrowIfNull(currentContext);
        if (!validation.CanOpenBuilder || validation.Proposal == null)
            throw new InvalidOperationException("Only a validated workflow draft may reach the builder.");
        // Ordinal comparison, so any difference, including case, rejects the draft.
        if (!string.Equals(validation.Proposal.ContextFingerprint, currentContext.Fingerprint, StringComparison.Ordinal))
            throw new InvalidOperationException("The workflow draft context changed; generate a new proposal.");
        if (string.IsNullOrWhiteSpace(boundWorkflowId))
            throw new ArgumentException("The builder's bound workflow identity is required.", nameof(boundWorkflowId));

        // Serialize complete verdicts, not just the payload.  The final check
        // re-verifies the same submission against the current context with the
        // proposal's named models before any editor mutation begins.
        var verdictJson = JsonSerializer.Serialize(new {
            explanation = validation.Proposal.Explanation,
            help_references = validation.Proposal.HelpReferences,
            questions = validation.Proposal.Questions,
            workflow = validation.Proposal.Payload
        });
        var modelContext = WorkflowAssistantContextBuilder.WithModels(
            currentContext,
            validation.Proposal.NamedModels ?? System.Array.Empty<WorkflowAssistantModel>());
        // This runs before the copy or any id assignment, so a draft that now fails throws before
        // anything is changed.
        var finalCheck = WorkflowDraftValidator.Validate(verdictJson, "stop", modelContext);
        if (!finalCheck.CanOpenBuilder)
            throw new InvalidOperationException("The workflow draft changed after verification.");

        // The serialize/deserialize round trip makes a separate copy, so the id and config writes
        // below leave the verified proposal's payload untouched.
        var payload = WorkflowDefinitionJson.Deserialize(WorkflowDefinitionJson.Serialize(validation.Proposal.Payload))
            ?? throw new InvalidOperationException("The verified workflow draft could not be copied.");

        // Whatever id the model proposed is replaced by the editor's bound identity.
        payload.Id = boundWorkflowId;
        foreach (var step in PipelineValidationService.Flatten(payload.Steps))
        {
            // Model-supplied step ids are never kept; every flattened step gets a new hyphenated
            // GUID.
            step.Id = Guid.NewGuid().ToString("D");
            if (string.Equals(step.StepType, "task", StringComparison.Ordinal))
            {
                // Pin the action-derived fields to the current editor scope so
                // the model cannot smuggle in a different workspace/study/
                // analysis identity for a standard task.
                var config = (Dictionary<string, object>)step.Config;
                // The indexer overwrites any model-supplied value for these keys and adds them
                // when absent.
                config["workspace_id"] = currentContext.Scope.WorkspaceId.ToString("D");
                config["study_area_id"] = currentContext.Scope.StudyId.ToString("D");
                config["analysis_id"] = currentContext.Scope.AnalysisId.ToString("D");
            }
        }
        return payload;
    }
}
