/*
 * Decides whether each task in a set of analyses shows in the main pane as ready, needing setup or
 * blocked. It parses the task's saved workflow definition JSON and checks its structure, engines
 * and inputs. EvaluateLoaded picks each task's effective definition (the shadow pipeline payload
 * or the task's own durable one) and resolves the parent task's current output table. It then
 * calls Evaluate and adds an engine asset availability key built from the engines the evaluated
 * workflow references. Evaluate either checks the whole authored payload or cuts out the task's
 * own subtree as a run payload and checks that, and it returns the parse and build errors it
 * catches as failure snapshots.
 */
using System.Text.Json;
using Emds.AddIn.Presentation;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

internal static class MainPaneTaskReadinessEvaluator
{
    /// <summary>
    /// Returns one entry per distinct task id. When the same id appears in several analyses, the
    /// first occurrence wins both as the parent lookup target (TryAdd) and as the evaluated result
    /// (the ContainsKey skip below).
    /// </summary>
    public static Dictionary<Guid, MainPaneLoadedTask> EvaluateLoaded(
        IEnumerable<Analysis> analyses, IReadOnlyDictionary<Guid, string> definitionPayloads, string? enginesRoot)
    {
        ArgumentNullException.ThrowIfNull(analyses);
        ArgumentNullException.ThrowIfNull(definitionPayloads);
        var analysisRows = analyses.ToList();
        var tasksById = new Dictionary<Guid, EmdsTask>();
        // Tasks are indexed across all analyses, so a parent in a different analysis can still
        // supply its output table.
        foreach (var task in analysisRows.SelectMany(analysis => analysis.Tasks))
        {
            tasksById.TryAdd(task.TaskId, task);
        }

        var result = new Dictionary<Guid, MainPaneLoadedTask>();
        foreach (var analysis in analysisRows)
        {
            // A missing shadow definition id or a missing payload for it leaves shadowPayload
            // null, and that null is passed on to the index builder and the resolver.
            var shadowPayload = ShadowPipelineSyncService.ShadowDefinitionIdOf(analysis.Metadata) is { } shadowDefinitionId
                ? definitionPayloads.GetValueOrDefault(shadowDefinitionId)
                : null;
            var pipelineIndex = AnalysisPipelineIndex.Build(shadowPayload);
            var shadowMembers = ShadowPipelineMembership.Members(analysis.Tasks).Select(task => task.TaskId).ToHashSet();
            foreach (var task in analysis.Tasks)
            {
                if (result.ContainsKey(task.TaskId)) continue;
                var durablePayload = task.WorkflowDefinitionId is { } definitionId
                    ? definitionPayloads.GetValueOrDefault(definitionId) : null;
                // Membership in the shadow pipeline decides, inside the resolver, whether the
                // shadow payload or the task's durable payload is used.
                var configPayload = TaskEffectiveDefinition
                    .Resolve(task, shadowMembers.Contains(task.TaskId), shadowPayload, pipelineIndex, durablePayload)
                    .PayloadJson;
                // If the parent is not among the loaded tasks, parentOutput is null and Evaluate
                // treats the task as having no parent result.
                string? parentOutput = task.ParentTaskId is { } parentTaskId
                    && tasksById.TryGetValue(parentTaskId, out var parent)
                    ? TaskOutputResolver.ResolveCurrentOutputTable(parent) : null;
                var snapshot = Evaluate(task, configPayload, parentOutput);
                // The run payload (the task subtree with rewritten inputs) is preferred over the
                // authored workflow; failure snapshots carry neither, so referencedEngines stays
                // null.
                var inputWorkflow = snapshot.RunPayload ?? snapshot.Workflow;
                // A task step with no engine_type, or a null one, contributes an empty string
                // rather than being dropped.
                var referencedEngines = inputWorkflow is null
                    ? null
                    : PipelineValidationService.Flatten(inputWorkflow.Steps)
                        .Where(step => string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
                        .Select(step => step.Config.TryGetValue("engine_type", out var value) ? value?.ToString() ?? string.Empty : string.Empty);
                // A null effective payload is stored as an empty string next to the snapshot.
                result[task.TaskId] = new MainPaneLoadedTask(snapshot with
                {
                    AvailabilityResourceKey = MainPaneEngineAssetAvailability.Evaluate(
                        task.EngineType, enginesRoot, referencedEngines, null),
                }, configPayload ?? string.Empty);
            }
        }
        return result;
    }

    /// <summary>
    /// Checks run in order and the first failure returns. A blank payload gives
    /// Unknown/TaskConfigurationMissing, unparsable JSON gives Blocked/InvalidDefinitionJson, and
    /// missing steps or a structure failing HasBoundedStructure give Blocked/InvalidDefinition.
    /// </summary>
    public static MainPaneTaskSnapshot Evaluate(
        EmdsTask task, string? persistedPayloadJson, string? parentOutputTable = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (string.IsNullOrWhiteSpace(persistedPayloadJson))
            return Failure(MainPaneSetupState.Unknown, PipelineValidationIssueCode.TaskConfigurationMissing);

        WorkflowDefinitionPayload? document;
        try
        {
            document = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(persistedPayloadJson);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return Failure(MainPaneSetupState.Blocked, PipelineValidationIssueCode.InvalidDefinitionJson, exception.Message);
        }
        if (document?.Steps is null)
            return Failure(MainPaneSetupState.Blocked, PipelineValidationIssueCode.InvalidDefinition);
        // Flatten and the subtree builder below run only on definitions that passed this walk.
        if (!HasBoundedStructure(document))
            return Failure(MainPaneSetupState.Blocked, PipelineValidationIssueCode.InvalidDefinition, "The saved definition has invalid nodes or exceeds the main-screen traversal limit.");

        // WORKFLOW tasks are judged on the whole payload with no selected step, so their snapshot
        // has InputSource "unknown" and no run payload.
        if (string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase))
        {
            return Snapshot(
                document,
                EvaluateAuthoredPayload(document),
                selectedStep: null);
        }

        IReadOnlyDictionary<string, object?>? authoredConfig = null;
        WorkflowDefinitionPayload runPayload;
        WorkflowDefinitionStep? taskStep;
        try
        {
            // "D" gives the hyphenated form, and the case-insensitive comparison also matches
            // task_id values stored in upper case.
            var taskId = task.TaskId.ToString("D");
            taskStep = PipelineValidationService.Flatten(document.Steps)
                .FirstOrDefault(step => string.Equals(ReadString(step, "task_id"), taskId, StringComparison.OrdinalIgnoreCase));
            authoredConfig = taskStep?.Config;
            if (taskStep is not null)
            {
                var subtree = TaskSubtreePayloadBuilder.Build(document, task.TaskId, parentOutputTable);
                if (subtree.Refusal != TaskSubtreeRefusal.None)
                {
                    // Any refusal not listed maps to MissingTaskStep.
                    var issue = subtree.Refusal switch
                    {
                        TaskSubtreeRefusal.ParentHasNoResult => PipelineValidationIssueCode.ParentOutputRequired,
                        TaskSubtreeRefusal.InsideControlFlow => PipelineValidationIssueCode.TaskInsideControlFlow,
                        TaskSubtreeRefusal.DownstreamInsideControlFlow => PipelineValidationIssueCode.DownstreamInsideControlFlow,
                        _ => PipelineValidationIssueCode.MissingTaskStep,
                    };
                    return Failure(MainPaneSetupState.Blocked, issue);
                }
                runPayload = subtree.Payload!;
                // The task's own step is taken as the first top-level step of the built subtree.
                taskStep = runPayload.Steps.FirstOrDefault();
            }
            else if (document.Steps.Count == 1
                && string.Equals(document.Steps[0].StepType, "task", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(ReadString(document.Steps[0], "task_id")))
            {
                // A definition whose only step is a task step without task_id is treated as this
                // task's step. authoredConfig keeps the document's config, while taskStep points
                // into the round-tripped runPayload.
                authoredConfig = document.Steps[0].Config;
                var serialized = WorkflowDefinitionJson.Serialize(document);
                runPayload = WorkflowDefinitionJson.Deserialize(serialized);
                taskStep = runPayload.Steps[0];
            }
            else if (string.Equals(task.EngineType, "CLASSIC_MCDA", StringComparison.OrdinalIgnoreCase))
            {
                // CLASSIC_MCDA tasks with no matching step fall back to whole-payload evaluation,
                // as WORKFLOW tasks do.
                return Snapshot(
                    document,
                    EvaluateAuthoredPayload(document),
                    selectedStep: null);
            }
            else
            {
                return Failure(MainPaneSetupState.Unknown, PipelineValidationIssueCode.MissingTaskStep);
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            // Errors from flattening, subtree building or the JSON round trip become a Blocked
            // snapshot carrying the exception message.
            return Failure(MainPaneSetupState.Blocked, PipelineValidationIssueCode.InvalidDefinition, exception.Message);
        }
        if (taskStep?.Config is null)
            return Failure(MainPaneSetupState.Blocked, PipelineValidationIssueCode.InvalidDefinition);

        var issues = UnsupportedEngineIssues(runPayload).ToList();
        var taskStepId = taskStep.Id;
        var engine = ReadString(taskStep, "engine_type");
        // A blank engine_type skips the mismatch check, and the two Python spellings count as the
        // same engine.
        if (!string.IsNullOrWhiteSpace(engine) && !SameEngine(engine, task.EngineType))
            issues.Add(Issue(PipelineValidationIssueCode.EngineMismatch, taskStep.Id));
        var inputSource = ReadString(taskStep, "input_source");
        inputSource = string.IsNullOrWhiteSpace(inputSource) ? "assessment" : inputSource;
        // effectiveInputSource keeps the authored value, for example "previous_result", for
        // display even after the config is rewritten below.
        var effectiveInputSource = inputSource;
        // Example: a child task with input_source "previous_result" and parent output "t_out" gets
        // input_source "assessment" and input_table_name "t_out", so the assessment-input check
        // below passes. With no parent output, ParentOutputRequired is added instead.
        if (task.ParentTaskId is not null && inputSource.Equals("previous_result", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(parentOutputTable))
                issues.Add(Issue(PipelineValidationIssueCode.ParentOutputRequired, taskStep.Id));
            else
            {
                taskStep.Config["input_source"] = "assessment";
                taskStep.Config["input_table_name"] = parentOutputTable;
                inputSource = "assessment";
            }
        }
        // Non-Python steps reading the assessment need an input table name, an input_table_json
        // entry or artifact_inputs.
        if (!IsPython(engine) && inputSource.Equals("assessment", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(ReadString(taskStep, "input_table_name"))
            && !taskStep.Config.ContainsKey("input_table_json")
            && !taskStep.Config.ContainsKey("artifact_inputs"))
            issues.Add(Issue(PipelineValidationIssueCode.AssessmentInputRequired, taskStep.Id));
        var readiness = PipelineReadinessEvaluator.Evaluate(runPayload, int.MaxValue);
        issues.AddRange(readiness.Issues);
        // The task-specific issues and the pipeline issues are judged together, with the default
        // cap on how many are reported.
        var baseSnapshot = Snapshot(document, PipelineReadinessEvaluator.EvaluateIssues(issues, PipelineReadinessEvaluator.DefaultMaximumReportedIssues), taskStep);
        // OwnIssueResourceKeys keeps only issues whose StepId matches the task step id exactly,
        // without repeats.
        return baseSnapshot with
        {
            InputSource = effectiveInputSource,
            RunPayload = runPayload,
            AuthoredStepConfig = authoredConfig,
            OwnIssueResourceKeys = issues
                .Where(issue => string.Equals(issue.StepId, taskStepId, StringComparison.Ordinal))
                .Select(issue => issue.ResourceKey)
                .Distinct()
                .ToArray(),
        };
    }

    /// <summary>
    /// Applies the same unsupported-engine and pipeline checks as the task path, with no
    /// task-specific input or engine-mismatch checks.
    /// </summary>
    private static PipelineReadinessEvaluation EvaluateAuthoredPayload(WorkflowDefinitionPayload payload)
        => PipelineReadinessEvaluator.EvaluateIssues(UnsupportedEngineIssues(payload)
            .Concat(PipelineReadinessEvaluator.Evaluate(payload, int.MaxValue).Issues)
            .ToArray(), PipelineReadinessEvaluator.DefaultMaximumReportedIssues);

    /// <summary>
    /// Task steps with a blank engine_type are not flagged here.
    /// </summary>
    private static IEnumerable<PipelineValidationIssue> UnsupportedEngineIssues(WorkflowDefinitionPayload payload)
        => PipelineValidationService.Flatten(payload.Steps)
            .Where(step => string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            .Where(step => !string.IsNullOrWhiteSpace(ReadString(step, "engine_type"))
                && !SupportedEngine(ReadString(step, "engine_type")))
            .Select(step => Issue(PipelineValidationIssueCode.UnsupportedEngine, step.Id));
    private static MainPaneTaskSnapshot Snapshot(
        WorkflowDefinitionPayload payload, PipelineReadinessEvaluation evaluation, WorkflowDefinitionStep? selectedStep)
    {
        // Invalid maps to Blocked and Ready maps to Ready; every other readiness state becomes
        // NeedsSetup.
        var state = evaluation.State == PipelineReadinessState.Invalid
            ? MainPaneSetupState.Blocked
            : evaluation.State == PipelineReadinessState.Ready
                ? MainPaneSetupState.Ready
                : MainPaneSetupState.NeedsSetup;
        // DiagnosticDetail leaves out messages equal to the code name, which is what issues built
        // by Issue carry, so only messages with extra text appear.
        return new MainPaneTaskSnapshot
        {
            SetupState = state,
            IssueResourceKeys = evaluation.Issues.Select(issue => issue.ResourceKey).Distinct().ToArray(),
            DiagnosticDetail = string.Join(Environment.NewLine, evaluation.Issues
                .Where(issue => issue.Message != issue.Code.ToString()).Select(issue => issue.Message)),
            InputSource = selectedStep is null ? "unknown" : NonEmpty(ReadString(selectedStep, "input_source")) ?? "assessment",
            InputTableName = selectedStep is null ? string.Empty : ReadString(selectedStep, "input_table_name"),
            NamedResultVariable = selectedStep is null ? string.Empty : ReadString(selectedStep, "named_result_variable"),
            Workflow = payload,
        };
    }

    /// <summary>
    /// The single resource key is "MainPaneIssue" followed by the code name, and no workflow is
    /// attached.
    /// </summary>
    private static MainPaneTaskSnapshot Failure(MainPaneSetupState state, PipelineValidationIssueCode code, string diagnostic = "")
        => new()
        {
            SetupState = state,
            IssueResourceKeys = [$"MainPaneIssue{code}"],
            DiagnosticDetail = diagnostic,
            InputSource = "unknown",
        };

    /// <summary>
    /// The message is the code name itself, which keeps these issues out of DiagnosticDetail.
    /// </summary>
    private static PipelineValidationIssue Issue(PipelineValidationIssueCode code, string stepId)
        => new(code.ToString(), stepId, "error") { Code = code };

    private static bool SupportedEngine(string engine)
    {
        // Upper-casing makes the match case-insensitive.
        return engine.ToUpperInvariant() is "CDP" or "ZALLEVEX" or "NETWEAVER" or "PORTFOLIO" or "SMILE" or "PYTHONSCRIPT" or "PYTHON_SCRIPT";
    }

    private static bool IsPython(string engine)
    {
        var normalized = engine.Trim().ToUpperInvariant();
        return normalized is "PYTHONSCRIPT" or "PYTHON_SCRIPT";
    }

    /// <summary>
    /// Example: "PythonScript" and " python_script" are treated as the same engine.
    /// </summary>
    private static bool SameEngine(string first, string second)
        => string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase)
            || (IsPython(first) && IsPython(second));

    private static string? NonEmpty(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Iterative depth-first walk that fails on a null step, config or child list, on depth 64 or
    /// more (top-level steps are depth 0), on more than 10000 visited steps, or on any step reached
    /// twice by reference.
    /// </summary>
    private static bool HasBoundedStructure(WorkflowDefinitionPayload payload)
    {
        var pending = new Stack<(WorkflowDefinitionStep Step, int Depth)>(
            payload.Steps.Select(step => (step, 0)));
        var visited = new HashSet<WorkflowDefinitionStep>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            var (step, depth) = pending.Pop();
            if (step is null || step.Config is null || step.Children is null || step.ElseChildren is null
                || depth >= 64 || visited.Count >= 10000
                || !visited.Add(step))
                return false;
            foreach (var child in step.Children) pending.Push((child, depth + 1));
            foreach (var child in step.ElseChildren) pending.Push((child, depth + 1));
        }
        return true;
    }

    /// <summary>
    /// Missing keys and null values read as empty. JSON string elements are unwrapped, and other
    /// JSON kinds return their raw text.
    /// </summary>
    private static string ReadString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var value)) return string.Empty;
        if (value is null) return string.Empty;
        return value switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => value.ToString() ?? string.Empty,
        };
    }
}
