/*
 * Prepares and records "scenario" reruns of a recorded workflow run. A draft is built either from
 * explicit ids or from a baseline provenance summary. The draft lists every step from the chosen
 * starting step onward, with nested steps in depth-first order, and says whether the run can start
 * at that step. CreateExecutablePayload returns a JSON-cloned copy of the definition and drops
 * top-level steps before the start step, unless that step reads earlier results.
 * StartScenarioRunAsync records a "scenario" run linked to its baseline, and PromoteScenarioAsync,
 * only after explicit confirmation, records a new "baseline" run linked back to the scenario run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Emds.AddIn.Properties;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

public sealed class ScenarioRunService
{
    /// <summary>
    /// Used for both serializing and deserializing in ClonePayload, so the round trip uses one
    /// consistent set of options.
    /// </summary>
    private static readonly JsonSerializerOptions CloneJsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// The impacted steps search nested steps, but CanRunSelectedAndDownstream only looks at
    /// top-level steps, so a nested starting step yields false. A blank starting id is stored as
    /// null, and a blank name falls back to BuildDraftName.
    /// </summary>
    public ScenarioDraft CreateDraft(
        Guid parentWorkflowRunId,
        Guid workflowDefinitionId,
        Guid? workflowDefinitionRevisionId,
        WorkflowDefinitionPayload payload,
        string? startingStepId,
        Guid? parentWorkflowStepRunId = null,
        string? name = null)
    {
        var impactedSteps = FindImpactedSteps(payload, startingStepId);
        return new ScenarioDraft(
            Id: Guid.NewGuid(),
            ParentWorkflowRunId: parentWorkflowRunId,
            WorkflowDefinitionId: workflowDefinitionId,
            WorkflowDefinitionRevisionId: workflowDefinitionRevisionId,
            StartingStepId: string.IsNullOrWhiteSpace(startingStepId) ? null : startingStepId,
            ParentWorkflowStepRunId: parentWorkflowStepRunId,
            Name: string.IsNullOrWhiteSpace(name) ? BuildDraftName(payload) : name,
            Status: "draft",
            CanRunSelectedAndDownstream: CanCreateRootDownstreamPayload(payload, startingStepId),
            ImpactedSteps: impactedSteps);
    }

    /// <summary>
    /// Throws when the baseline lacks a run id or a definition id. The step id and step run id pass
    /// through as they are, so a baseline with no step id produces a draft covering every step.
    /// </summary>
    public ScenarioDraft CreateDraftFromBaseline(
        ProvenanceSummary baseline,
        WorkflowDefinitionPayload payload,
        string? name = null)
    {
        if (baseline.WorkflowRunId is not { } parentWorkflowRunId)
        {
            throw new InvalidOperationException("The selected result does not have a parent workflow run.");
        }

        if (baseline.WorkflowDefinitionId is not { } workflowDefinitionId)
        {
            throw new InvalidOperationException("The selected result does not have a workflow definition id.");
        }

        return CreateDraft(
            parentWorkflowRunId: parentWorkflowRunId,
            workflowDefinitionId: workflowDefinitionId,
            workflowDefinitionRevisionId: baseline.WorkflowDefinitionRevisionId,
            payload: payload,
            startingStepId: baseline.WorkflowStepId,
            parentWorkflowStepRunId: baseline.WorkflowStepRunId,
            name: name);
    }

    /// <summary>
    /// Returns an empty list for a definition with no steps. A blank or unknown starting id starts
    /// at index 0, so every step is listed. Example: top-level steps A (Children A1, ElseChildren
    /// A2) and B, with start "a1", flatten to A, A1, A2, B. The result is A1 (StepIndex 1,
    /// starting), A2 (2) and B (3). StepIndex is the position in this flattened order, not the
    /// top-level index.
    /// </summary>
    public IReadOnlyList<ImpactedStepSummary> FindImpactedSteps(WorkflowDefinitionPayload payload, string? startingStepId)
    {
        var flattened = Flatten(payload.Steps).ToList();
        if (flattened.Count == 0)
        {
            return [];
        }

        var startIndex = 0;
        if (!string.IsNullOrWhiteSpace(startingStepId))
        {
            // Matching ignores case, and if ids repeat, the first one in flattened order wins.
            var idx = flattened.FindIndex(s => string.Equals(s.Step.Id, startingStepId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                startIndex = idx;
            }
        }

        return flattened
            .Skip(startIndex)
            .Select((entry, offset) => new ImpactedStepSummary(
                WorkflowStepId: entry.Step.Id,
                StepIndex: startIndex + offset,
                Name: string.IsNullOrWhiteSpace(entry.Step.Name) ? entry.Step.StepType : entry.Step.Name,
                EngineType: ResolveEngineType(entry.Step),
                IsStartingStep: offset == 0))
            .ToList();
    }

    /// <summary>
    /// Always works on a clone, so the caller's payload is never changed. Only top-level steps are
    /// searched. A nested or unknown id, or a start step that needs prior state, returns the full
    /// clone with its original Id and Name. Example: steps [S1, S2, S3] with start "s2" yield [S2,
    /// S3] under a new Id and the name "&lt;name&gt; - Scenario".
    /// </summary>
    public WorkflowDefinitionPayload CreateExecutablePayload(WorkflowDefinitionPayload payload, string? startingStepId)
    {
        var clone = ClonePayload(payload);
        if (string.IsNullOrWhiteSpace(startingStepId))
        {
            return clone;
        }

        var index = clone.Steps.ToList().FindIndex(s => string.Equals(s.Id, startingStepId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return clone;
        }

        // A task reading "previous_result" or "named_result" depends on output from earlier steps,
        // so those steps are kept.
        if (RequiresPriorWorkflowState(clone.Steps[index]))
        {
            return clone;
        }

        // The suffix is materialized before Clear because Skip enumerates lazily over the same
        // collection; clearing first would leave nothing to copy back.
        var suffix = clone.Steps.Skip(index).ToList();
        clone.Steps.Clear();
        foreach (var step in suffix)
        {
            clone.Steps.Add(step);
        }

        // A trimmed definition gets a fresh Id so it is not confused with the full source
        // definition.
        clone.Id = Guid.NewGuid().ToString();
        clone.Name = string.IsNullOrWhiteSpace(payload.Name) ? "Scenario" : payload.Name + " - Scenario";
        return clone;
    }

    /// <summary>
    /// Edits the given payload in place, not a clone, and finds the step at any nesting depth;
    /// throws if no step matches. Each key is added or overwritten, and a null value is stored as
    /// null rather than removing the key. Returns the steps impacted from the edited step onward.
    /// </summary>
    public IReadOnlyList<ImpactedStepSummary> ApplyStepConfigEdits(
        WorkflowDefinitionPayload payload,
        string stepId,
        IReadOnlyDictionary<string, object?> edits)
    {
        var target = FindStep(payload.Steps, stepId)
            ?? throw new InvalidOperationException($"Workflow step '{stepId}' was not found.");

        foreach (var edit in edits)
        {
            target.Config[edit.Key] = edit.Value;
        }

        return FindImpactedSteps(payload, stepId);
    }

    /// <summary>
    /// The five ids are checked in order, and the first missing one throws synchronously, before
    /// any task exists; the revision id is optional. A blank label becomes "Scenario". The new run
    /// points at the baseline through PriorWorkflowRunId.
    /// </summary>
    public Task<WorkflowRunContext> StartScenarioRunAsync(
        IWorkflowRunRecorder recorder,
        ProvenanceSummary baseline,
        string label,
        string? notes = null,
        CancellationToken ct = default)
    {
        if (baseline.WorkspaceId is not { } workspaceId)
        {
            throw new InvalidOperationException("The baseline run does not include a workspace id.");
        }

        if (baseline.StudyId is not { } studyId)
        {
            throw new InvalidOperationException("The baseline run does not include a study id.");
        }

        if (baseline.AnalysisId is not { } analysisId)
        {
            throw new InvalidOperationException("The baseline run does not include an analysis id.");
        }

        if (baseline.WorkflowDefinitionId is not { } workflowDefinitionId)
        {
            throw new InvalidOperationException("The baseline run does not include a workflow definition id.");
        }

        if (baseline.WorkflowRunId is not { } workflowRunId)
        {
            throw new InvalidOperationException("The baseline run does not include a workflow run id.");
        }

        return recorder.StartRunAsync(new StartWorkflowRunRequest(
            WorkspaceId: workspaceId,
            StudyId: studyId,
            AnalysisId: analysisId,
            WorkflowDefinitionId: workflowDefinitionId,
            WorkflowDefinitionRevisionId: baseline.WorkflowDefinitionRevisionId,
            RunKind: "scenario",
            PriorWorkflowRunId: workflowRunId,
            Label: string.IsNullOrWhiteSpace(label) ? "Scenario" : label,
            Notes: notes),
            ct);
    }

    /// <summary>
    /// Takes its ids straight from the live run context and does not check the run kind. A blank
    /// label uses the resource label, and only a null note uses the resource notes, so an empty
    /// string is kept.
    /// </summary>
    public Task<WorkflowRunContext> PromoteScenarioAsync(
        IWorkflowRunRecorder recorder,
        WorkflowRunContext scenarioRun,
        string label,
        bool confirmed,
        string? notes = null,
        CancellationToken ct = default)
    {
        if (!confirmed)
        {
            throw new InvalidOperationException("Promoting a scenario requires explicit user confirmation.");
        }

        return recorder.StartRunAsync(new StartWorkflowRunRequest(
            WorkspaceId: scenarioRun.WorkspaceId,
            StudyId: scenarioRun.StudyId,
            AnalysisId: scenarioRun.AnalysisId,
            WorkflowDefinitionId: scenarioRun.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId: scenarioRun.WorkflowDefinitionRevisionId,
            RunKind: "baseline",
            PriorWorkflowRunId: scenarioRun.RunId,
            Label: string.IsNullOrWhiteSpace(label) ? Properties.Resources.ScenarioBuilderPromotedScenarioLabel : label,
            Notes: notes ?? Properties.Resources.PipelineBuilderPromotedScenarioNotes),
            ct);
    }

    /// <summary>
    /// Unlike the context overload, this one rejects any summary whose RunKind is not "scenario"
    /// (case-insensitive) and any summary missing an id. The revision id is optional.
    /// </summary>
    public Task<WorkflowRunContext> PromoteScenarioAsync(
        IWorkflowRunRecorder recorder,
        ProvenanceSummary scenario,
        string label,
        bool confirmed,
        string? notes = null,
        CancellationToken ct = default)
    {
        if (!confirmed)
        {
            throw new InvalidOperationException("Promoting a scenario requires explicit user confirmation.");
        }

        if (!string.Equals(scenario.RunKind, "scenario", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only scenario runs can be promoted.");
        }

        if (scenario.WorkflowRunId is not { } scenarioWorkflowRunId)
        {
            throw new InvalidOperationException("The scenario run does not include a workflow run id.");
        }

        if (scenario.WorkspaceId is not { } workspaceId)
        {
            throw new InvalidOperationException("The scenario run does not include a workspace id.");
        }

        if (scenario.StudyId is not { } studyId)
        {
            throw new InvalidOperationException("The scenario run does not include a study id.");
        }

        if (scenario.AnalysisId is not { } analysisId)
        {
            throw new InvalidOperationException("The scenario run does not include an analysis id.");
        }

        if (scenario.WorkflowDefinitionId is not { } workflowDefinitionId)
        {
            throw new InvalidOperationException("The scenario run does not include a workflow definition id.");
        }

        return recorder.StartRunAsync(new StartWorkflowRunRequest(
            WorkspaceId: workspaceId,
            StudyId: studyId,
            AnalysisId: analysisId,
            WorkflowDefinitionId: workflowDefinitionId,
            WorkflowDefinitionRevisionId: scenario.WorkflowDefinitionRevisionId,
            RunKind: "baseline",
            PriorWorkflowRunId: scenarioWorkflowRunId,
            Label: string.IsNullOrWhiteSpace(label) ? Properties.Resources.ScenarioBuilderPromotedScenarioLabel : label,
            Notes: notes ?? Properties.Resources.PipelineBuilderPromotedScenarioNotes),
            ct);
    }
    /// <summary>
    /// Mirrors the trimming test in CreateExecutablePayload: the first top-level case-insensitive
    /// match must exist and must not need prior state. So true means the executable payload will
    /// really start at that step.
    /// </summary>
    private static bool CanCreateRootDownstreamPayload(WorkflowDefinitionPayload payload, string? startingStepId)
    {
        if (string.IsNullOrWhiteSpace(startingStepId))
        {
            return false;
        }

        var step = payload.Steps.FirstOrDefault(s => string.Equals(s.Id, startingStepId, StringComparison.OrdinalIgnoreCase));
        return step is not null && !RequiresPriorWorkflowState(step);
    }

    /// <summary>
    /// Only steps of type "task" can depend on earlier results; every other step type returns
    /// false.
    /// </summary>
    private static bool RequiresPriorWorkflowState(WorkflowDefinitionStep step)
    {
        if (!string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var inputSource = ExtractString(step, "input_source");
        return string.Equals(inputSource, "previous_result", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(inputSource, "named_result", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The JSON round trip gives a deep copy, so trimming or editing the clone leaves the source
    /// untouched. Config values of type object come back as JsonElement, which ExtractString
    /// handles. If the JSON deserializes to null, a bare payload with only the name is returned.
    /// </summary>
    private static WorkflowDefinitionPayload ClonePayload(WorkflowDefinitionPayload payload)
    {
        var json = JsonSerializer.Serialize(payload, CloneJsonOptions);
        return JsonSerializer.Deserialize<WorkflowDefinitionPayload>(json, CloneJsonOptions) ?? new WorkflowDefinitionPayload { Name = payload.Name };
    }

    /// <summary>
    /// Lazy pre-order walk: each step comes first, then its Children subtree, then its ElseChildren
    /// subtree. FindImpactedSteps relies on this order for its StepIndex values.
    /// </summary>
    private static IEnumerable<FlatStep> Flatten(System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> steps)
    {
        foreach (var step in steps)
        {
            yield return new FlatStep(step);
            foreach (var child in Flatten(step.Children))
            {
                yield return child;
            }

            foreach (var child in Flatten(step.ElseChildren))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Searches in the same order as Flatten and returns the first match, or null when nothing
    /// matches at any depth.
    /// </summary>
    private static WorkflowDefinitionStep? FindStep(
        System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> steps,
        string id)
    {
        foreach (var step in steps)
        {
            if (string.Equals(step.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return step;
            }

            var childMatch = FindStep(step.Children, id);
            if (childMatch is not null)
            {
                return childMatch;
            }

            childMatch = FindStep(step.ElseChildren, id);
            if (childMatch is not null)
            {
                return childMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// A config "engine_type" value wins; otherwise the step type is upper-cased, so "task" gives
    /// "TASK". "STEP" is used only when both are absent.
    /// </summary>
    private static string ResolveEngineType(WorkflowDefinitionStep step)
    {
        return ExtractString(step, "engine_type") ?? step.StepType?.ToUpperInvariant() ?? "STEP";
    }

    /// <summary>
    /// A missing key or null value gives null. Strings are returned as they are; a JsonElement
    /// string gives its text, and other JSON kinds give their raw text, so the number 5 becomes
    /// "5".
    /// </summary>
    private static string? ExtractString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        if (value is string str)
        {
            return str;
        }

        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                _ => value.ToString()
            };
        }

        return value.ToString();
    }

    /// <summary>
    /// Uses the same naming rule as a trimmed payload in CreateExecutablePayload.
    /// </summary>
    private static string BuildDraftName(WorkflowDefinitionPayload payload)
    {
        return string.IsNullOrWhiteSpace(payload.Name) ? "Scenario" : payload.Name + " - Scenario";
    }
    /// <summary>
    /// Wraps a step yielded by Flatten.
    /// </summary>
    private sealed record FlatStep(WorkflowDefinitionStep Step);
}

/// <summary>
/// Carries one sandbox test outcome, with its output table and input row count; ErrorMessage stays
/// null unless given.
/// </summary>
public sealed record ScenarioSandboxTestResult(
    string ExecutionId,
    Guid SourceTaskId,
    bool Success,
    string Message,
    DataTable OutputTable,
    int InputRowCount,
    string? ErrorMessage = null);
