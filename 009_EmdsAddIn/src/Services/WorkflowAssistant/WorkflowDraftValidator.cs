/*
 * Checks a JSON workflow-draft response against a strict shape, size limits and the catalog held
 * in the WorkflowAssistantContext, and also builds the JSON Schema string that describes that
 * shape. Validate first checks the envelope as a whole. It then walks the step tree with
 * ValidateSteps, which calls ValidateTask or ValidateControl for each step and tracks which
 * variable names are in scope. Finally it deserializes the workflow and adds the findings of
 * PipelineValidationService. A proposal is returned only when no issue blocks handoff; otherwise
 * the result carries a null proposal and the list of issues.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Emds.Core.Insight;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.WorkflowAssistant;

/// <summary>
/// Issue keys are resource names; issues built by the Issue helper are marked as blocking, so any
/// one of them withholds the proposal.
/// </summary>
internal static class WorkflowDraftValidator
{
    /// <summary>
    /// Names are 1 to 80 characters long, made of letters, digits, underscores and hyphens, and may
    /// not start with a hyphen; for example "step-1" matches but "-step" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Identifier = new("^[A-Za-z0-9_][A-Za-z0-9_-]{0,79}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "{{ name }}" placeholders, with optional whitespace inside the braces; group 1 holds
    /// the name, which follows the same pattern as Identifier.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VariableReference = new(@"\{\{\s*([A-Za-z0-9_][A-Za-z0-9_-]{0,79})\s*\}\}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The response root must have exactly these keys; ExactObject rejects any key that is missing
    /// or extra.
    /// </summary>
    private static readonly string[] EnvelopeKeys = ["explanation", "help_references", "questions", "workflow"];
    private static readonly string[] WorkflowKeys = ["id", "name", "description", "steps", "inputs"];
    private static readonly string[] StepKeys = ["id", "name", "description", "step_type", "enabled", "continue_on_error", "config", "children", "else_children"];
    /// <summary>
    /// TaskKeys and ControlKeys together form the config properties allowed by the schema, while
    /// KeysFor narrows what each step type may actually use.
    /// </summary>
    private static readonly string[] TaskKeys = ["engine_type", "model_path", "model_snapshot_id", "script_path", "input_source", "named_result_variable", "store_result_as", "collect_rows_into", "collect_stamp_variables", "field_mappings", "selected_topics", "mapping_lines", "portfolio_parameters", "primary_key", "display_field", "output_column_prefix"];
    private static readonly string[] ControlKeys = ["variable_name", "value", "scope", "loop_type", "start", "end", "step", "list_value", "index_variable_name", "operator", "expected_value", "second_value", "message", "error_variable"];
    /// <summary>
    /// Operator names are compared ordinally, so "Equals" is rejected.
    /// </summary>
    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal) { "equals", "not_equals", "less_than", "greater_than", "less_than_or_equals", "greater_than_or_equals", "is_empty", "is_not_empty", "is_truthy", "is_falsy", "contains", "in_list", "between" };

    public static IReadOnlyList<string> SupportedEngines { get; } = ["CDP", "NETWEAVER", "ZALLEVEX", "PORTFOLIO", "SMILE", "PYTHONSCRIPT", "PYTHON_SCRIPT"];
    public static IReadOnlyList<string> SupportedStepTypes { get; } = ["task", "set_variable", "for_loop", "if_else", "log", "try_catch"];
    public static IReadOnlyList<string> InputSources { get; } = ["assessment", "previous_result", "named_result"];
    /// <summary>
    /// The length is counted in characters of the raw response, before parsing.
    /// </summary>
    public const int MaximumResponseLength = 150_000;
    /// <summary>
    /// Counts steps across every nesting level together, not per level.
    /// </summary>
    public const int MaximumSteps = 64;
    public const int MaximumDepth = 8;

    public static WorkflowDraftValidation Validate(string? content, string? finishReason, WorkflowAssistantContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var issues = new List<WorkflowDraftIssue>();
        // Any finish reason other than "stop", including null, rejects the draft before the
        // content is examined.
        if (finishReason != "stop") return Reject("MainPaneAssistantInvalidResponse");
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaximumResponseLength)
            return Reject("MainPaneAssistantLimitExceeded");

        JsonDocument json;
        try
        {
            // MaxDepth bounds how deeply the JSON may nest, which also bounds the recursion in
            // ContainsOversizedText and ValidateVariableReferences.
            json = JsonDocument.Parse(
                content,
                new JsonDocumentOptions { MaxDepth = 40 });
        }
        catch (JsonException)
        {
            return Reject("MainPaneAssistantInvalidResponse");
        }

        using (json)
        {
            var root = json.RootElement;
            // The || chain short-circuits, so ExactObject confirms that every envelope key exists
            // before GetProperty is called; GetProperty throws on a missing key.
            if (!ExactObject(root, EnvelopeKeys) || !Text(root, "explanation", 4000) ||
                !StringArray(root.GetProperty("help_references"), 16, 80) ||
                !StringArray(root.GetProperty("questions"), 16, 600) ||
                !ValidateWorkflowShape(root.GetProperty("workflow")))
                return Reject("MainPaneAssistantInvalidResponse");
            // Screening runs over every string in the whole response, and a single finding rejects
            // it.
            if (InsightVerifier.ScreenPackStrings(root).Count > 0) return Reject("MainPaneAssistantUnsafeInput");
            // This is a second, broader limit that applies to all strings (over 8000 characters)
            // and all property names (over 200), including those inside step config.
            if (ContainsOversizedText(root)) return Reject("MainPaneAssistantLimitExceeded");

            var references = root.GetProperty("help_references").EnumerateArray().Select(item => item.GetString()).ToArray();
            // At least one help reference is required, and each one must match a help topic id in
            // the context exactly.
            if (references.Length == 0 || references.Any(id => !context.Help.Any(topic => topic.Id == id)))
                return Reject("MainPaneAssistantInvalidReference");

            var workflow = root.GetProperty("workflow");
            // Step ids must be unique across the whole tree, compared ordinally, so "Step1" and
            // "step1" count as different ids.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var stepCount = 0;
            // Tracks the variable names in scope, case-insensitively, starting with the workflow
            // inputs.
            var inputNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds the subset of in-scope names that carry a table result and so can feed a
            // named_result input source.
            var tabularResults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var input in workflow.GetProperty("inputs").EnumerateObject())
            {
                // An input with a bad name or a non-scalar value is reported and left out of
                // scope, so any later reference to it is reported as well.
                if (!Identifier.IsMatch(input.Name) || !Scalar(input.Value))
                    issues.Add(Issue("MainPaneAssistantInvalidBinding", input.Name));
                else inputNames.Add(input.Name);
            }

            ValidateSteps(workflow.GetProperty("steps"), 0, context, ids, inputNames, tabularResults, ref stepCount, issues);
            // A draft with no steps is accepted only when it asks at least one question.
            if (stepCount == 0 && root.GetProperty("questions").GetArrayLength() == 0)
                issues.Add(Issue("MainPaneAssistantInvalidResponse"));
            // Structural and binding issues are resolved before deserialization, so pipeline
            // validation only ever sees drafts that already passed these checks.
            if (issues.Any(issue => issue.BlocksHandoff))
                return new WorkflowDraftValidation(null, issues.AsReadOnly());

            WorkflowDefinitionPayload? workflowObject;
            // Deserializes from the raw text of the workflow element only; the envelope keys are
            // not part of the payload.
            try { workflowObject = WorkflowDefinitionJson.Deserialize(workflow.GetRawText()); }
            catch (JsonException) { return Reject("MainPaneAssistantInvalidResponse"); }
            if (workflowObject is null) return Reject("MainPaneAssistantInvalidResponse");

            // A draft made only of questions has no steps to check, so pipeline validation is
            // skipped.
            IReadOnlyList<PipelineValidationIssue> pipelineIssues = stepCount == 0
                ? Array.Empty<PipelineValidationIssue>()
                : PipelineValidationService.Validate(workflowObject);
            foreach (var issue in pipelineIssues)
            {
                // Warnings never block. Non-warning issues whose code IsIncomplete lists are kept
                // but flagged as incomplete configuration rather than blocking; for example,
                // severity "Error" with EngineTypeRequired gives blocks = false and
                // IsIncompleteConfiguration = true.
                var blocks = !string.Equals(issue.Severity, "warning", StringComparison.OrdinalIgnoreCase) && !IsIncomplete(issue.Code);
                issues.Add(new WorkflowDraftIssue(
                    issue.ResourceKey,
                    issue.StepId,
                    Array.Empty<object>(),
                    blocks) { IsIncompleteConfiguration = !string.Equals(issue.Severity, "warning", StringComparison.OrdinalIgnoreCase) && IsIncomplete(issue.Code) });
            }

            if (issues.Any(issue => issue.BlocksHandoff))
                return new WorkflowDraftValidation(null, issues.AsReadOnly());
            // Non-blocking issues, such as warnings and incomplete configuration, travel with the
            // proposal. The context fingerprint ties the proposal to the catalog it was checked
            // against.
            return new WorkflowDraftValidation(
                new WorkflowDraftProposal(
                    root.GetProperty("explanation").GetString()!,
                    Array.AsReadOnly(references.Select(value => value!).ToArray()),
                    Array.AsReadOnly(root.GetProperty("questions").EnumerateArray().Select(item => item.GetString()!).ToArray()),
                    workflowObject,
                    context.Fingerprint,
                    null),
                issues.AsReadOnly());
        }
    }

    /// <summary>
    /// Walks one array of steps. The ids set and count are shared by the whole tree, while
    /// variables and tabularResults are updated in place so that later siblings see names defined
    /// by earlier ones.
    /// </summary>
    private static void ValidateSteps(
        JsonElement steps,
        int depth,
        WorkflowAssistantContext context,
        HashSet<string> ids,
        HashSet<string> variables,
        HashSet<string> tabularResults,
        ref int count,
        List<WorkflowDraftIssue> issues)
    {
        // Top-level steps run at depth 0, so nine levels are allowed; an array at depth 9 is
        // reported without any of its steps being counted or checked.
        if (depth > MaximumDepth)
        {
            issues.Add(Issue("MainPaneAssistantLimitExceeded"));
            return;
        }

        foreach (var step in steps.EnumerateArray())
        {
            // Once the 65th step is reached, this level stops. Each enclosing level may then add
            // its own issue as it moves on to its next sibling.
            if (++count > MaximumSteps)
            {
                issues.Add(Issue("MainPaneAssistantLimitExceeded"));
                return;
            }
            // enabled must be exactly true and continue_on_error exactly false. Because the checks
            // short-circuit, GetProperty is only reached once ExactObject has confirmed that the
            // key exists.
            if (!ExactObject(step, StepKeys) || !Text(step, "id", 80) || !Text(step, "name", 200) ||
                !Text(step, "description", 1000) || !Text(step, "step_type", 30) ||
                step.GetProperty("enabled").ValueKind != JsonValueKind.True ||
                step.GetProperty("continue_on_error").ValueKind != JsonValueKind.False ||
                step.GetProperty("config").ValueKind != JsonValueKind.Object ||
                step.GetProperty("children").ValueKind != JsonValueKind.Array ||
                step.GetProperty("else_children").ValueKind != JsonValueKind.Array)
            {
                issues.Add(Issue("MainPaneAssistantInvalidResponse"));
                // A malformed step is skipped entirely, so its children are neither checked nor
                // counted.
                continue;
            }

            var id = step.GetProperty("id").GetString()!;
            // A bad or repeated id is reported, but the step is still checked further.
            if (!Identifier.IsMatch(id) || !ids.Add(id)) issues.Add(Issue("MainPaneAssistantDuplicateStepId", id));
            var kind = step.GetProperty("step_type").GetString()!;
            // An unsupported step type skips everything below it, children included, so KeysFor
            // never receives an unknown kind.
            if (!SupportedStepTypes.Contains(kind))
            {
                issues.Add(Issue("MainPaneAssistantUnsupportedStep", id));
                continue;
            }

            var config = step.GetProperty("config");
            // The parser keeps repeated property names, so duplicates have to be looked for
            // explicitly; otherwise TryGetProperty would see only one of them.
            if (HasDuplicateKeys(config)) issues.Add(Issue("MainPaneAssistantInvalidResponse", id));
            var allowedKeys = KeysFor(kind);
            foreach (var property in config.EnumerateObject())
            {
                if (!allowedKeys.Contains(property.Name)) issues.Add(Issue("MainPaneAssistantUnknownConfig", id));
                // Values of task steps are checked in ValidateTask instead; for other kinds, each
                // value's JSON type is checked per key by ValidControlValue.
                if (kind != "task" && !ValidControlValue(property.Name, property.Value))
                    issues.Add(Issue("MainPaneAssistantInvalidResponse", id));
            }
            var children = step.GetProperty("children");
            var elseChildren = step.GetProperty("else_children");
            // Leaf kinds may not nest steps, and a for_loop has no else branch; if_else and
            // try_catch may use both arrays.
            if ((kind is "task" or "set_variable" or "log") && (children.GetArrayLength() > 0 || elseChildren.GetArrayLength() > 0))
                issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
            if (kind == "for_loop" && elseChildren.GetArrayLength() > 0)
                issues.Add(Issue("MainPaneAssistantInvalidBinding", id));

            if (kind == "task") ValidateTask(config, id, context, variables, tabularResults, issues);
            else ValidateControl(config, kind, id, variables, issues);
            // References are checked against the scope before this step's own definitions are
            // added, so a set_variable cannot refer to the name it is about to define unless that
            // name was already in scope.
            foreach (var property in config.EnumerateObject()) ValidateVariableReferences(property.Value, variables, id, issues);

            // A try_catch without an error_variable uses "last_error".
            var errorVariableForChildren = ReadString(config, "error_variable");
            if (kind == "try_catch")
            {
                if (string.IsNullOrEmpty(errorVariableForChildren)) errorVariableForChildren = "last_error";
                // Removing the error name from the outer scope before the copies below are made
                // keeps it out of the try body. It is added back only to the else (catch) branch,
                // and after the step it stays out of scope even if it was defined earlier.
                variables.Remove(errorVariableForChildren);
                tabularResults.Remove(errorVariableForChildren);
            }

            // Body definitions go into copies so they cannot leak out; loop variables exist only
            // inside the body.
            var nestedVariables = new HashSet<string>(variables, StringComparer.OrdinalIgnoreCase);
            var nestedTabularResults = new HashSet<string>(tabularResults, StringComparer.OrdinalIgnoreCase);
            if (kind == "for_loop")
            {
                DefineScalar(ReadString(config, "variable_name"), nestedVariables, nestedTabularResults);
                // The index variable is defined only for "each" loops; a "range" loop, or a
                // missing loop_type, defines only variable_name.
                if (ReadString(config, "loop_type") == "each") DefineScalar(ReadString(config, "index_variable_name"), nestedVariables, nestedTabularResults);
            }
            ValidateSteps(children, depth + 1, context, ids, nestedVariables, nestedTabularResults, ref count, issues);
            var elseVariables = new HashSet<string>(variables, StringComparer.OrdinalIgnoreCase);
            var elseTabularResults = new HashSet<string>(tabularResults, StringComparer.OrdinalIgnoreCase);
            if (kind == "try_catch") DefineScalar(errorVariableForChildren, elseVariables, elseTabularResults);
            ValidateSteps(elseChildren, depth + 1, context, ids, elseVariables, elseTabularResults, ref count, issues);
            // For if_else, a name survives only if both branches define it: with `a` and `b` set
            // in children and only `a` in else_children, only `a` stays in scope. A for_loop has
            // an empty else branch, so nothing from its body survives.
            if (kind is "for_loop" or "if_else" or "try_catch")
            {
                // Names introduced by a potentially skipped body are not guaranteed later.
                tabularResults.IntersectWith(nestedTabularResults);
                tabularResults.IntersectWith(elseTabularResults);
                variables.IntersectWith(nestedVariables);
                variables.IntersectWith(elseVariables);
            }
            // Rebinding a name as a scalar also removes it from tabularResults, so a later
            // named_result cannot use it.
            if (kind == "set_variable")
                DefineScalar(ReadString(config, "variable_name"), variables, tabularResults);

            var storedResult = ReadString(config, "store_result_as");
            var rowsTarget = ReadString(config, "collect_rows_into");
            // ReadString returns empty when engine_type is absent, so the prefix test is false for
            // every non-task step.
            var isPythonTask = ReadString(config, "engine_type").StartsWith("PYTHON", StringComparison.Ordinal);
            if (!string.IsNullOrWhiteSpace(storedResult))
            {
                // A Python task's stored result is treated as a scalar; other engines store a
                // table that named_result inputs may then use.
                variables.Add(storedResult);
                if (isPythonTask)
                    tabularResults.Remove(storedResult);
                else
                    tabularResults.Add(storedResult);
            }
            // Collected rows are only recorded for non-Python engines.
            if (!string.IsNullOrWhiteSpace(rowsTarget) && !isPythonTask)
            {
                variables.Add(rowsTarget);
                tabularResults.Add(rowsTarget);
            }
            // Only later siblings, and steps nested after them, can use input_source
            // "previous_result"; inside a branch the name survives only if both branches contain a
            // task.
            if (kind == "task") variables.Add("$previous_result");
        }
    }

    /// <summary>
    /// Checks a task's config against the context catalog: engine, model, script, input binding,
    /// stamp variables, fields, topics, mapping lines and portfolio parameters.
    /// </summary>
    private static void ValidateTask(JsonElement config, string id, WorkflowAssistantContext context, HashSet<string> variables, HashSet<string> tabularResults, List<WorkflowDraftIssue> issues)
    {
        var engine = ReadString(config, "engine_type");
        // With an unknown engine, every other task check is skipped, so only this one issue is
        // reported for the step.
        if (!SupportedEngines.Contains(engine)) { issues.Add(Issue("MainPaneAssistantUnsupportedEngine", id)); return; }
        foreach (var property in config.EnumerateObject())
        {
            if (property.Name == "field_mappings")
            {
                if (property.Value.ValueKind != JsonValueKind.Object || HasDuplicateKeys(property.Value))
                    issues.Add(Issue("MainPaneAssistantInvalidResponse", id));
                continue;
            }
            if (property.Name is "selected_topics" or "mapping_lines")
            {
                // Topic and mapping-line arrays may hold up to 512 strings of up to 1000
                // characters each.
                if (!StringArray(property.Value, 512, 1000)) issues.Add(Issue("MainPaneAssistantInvalidResponse", id));
                continue;
            }
            // Every other task key must hold a string, since ReadString treats any other JSON type
            // as absent.
            if (property.Value.ValueKind != JsonValueKind.String)
                issues.Add(Issue("MainPaneAssistantInvalidResponse", id));
        }

        var modelPath = ReadString(config, "model_path");
        var snapshot = ReadString(config, "model_snapshot_id");
        // Picks the first model for the engine that matches the given path (ignoring case) and
        // snapshot (exactly); an empty path or snapshot matches any model. With neither given, the
        // first model of that engine is used, and model may still be null.
        var model = context.Models.FirstOrDefault(candidate => candidate.EngineType == engine &&
            (string.IsNullOrEmpty(modelPath) || string.Equals(candidate.ModelPath, modelPath, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(snapshot) || candidate.SnapshotId == snapshot));
        // A model is reported as unknown only when a path or snapshot was named and nothing
        // matched.
        if ((!string.IsNullOrEmpty(modelPath) || !string.IsNullOrEmpty(snapshot)) && model is null)
            issues.Add(Issue("MainPaneAssistantUnknownModel", id));
        var script = ReadString(config, "script_path");
        // A script is accepted only on a Python engine and only if its path appears in the
        // context, ignoring case.
        if (!string.IsNullOrEmpty(script) && (!engine.StartsWith("PYTHON", StringComparison.Ordinal) ||
            !context.Scripts.Any(candidate => string.Equals(candidate.ScriptPath, script, StringComparison.OrdinalIgnoreCase))))
            issues.Add(Issue("MainPaneAssistantUnknownScript", id));

        var source = ReadString(config, "input_source");
        // An empty input_source is allowed; any other value must be one of InputSources.
        if (source.Length > 0 && !InputSources.Contains(source)) issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        if (source == "previous_result" && !variables.Contains("$previous_result"))
            issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        var namedResult = ReadString(config, "named_result_variable");
        // An empty named_result_variable is not reported here.
        if (source == "named_result" && !string.IsNullOrEmpty(namedResult) && !tabularResults.Contains(namedResult))
            issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        var stamps = ReadString(config, "collect_stamp_variables");
        if (!string.IsNullOrEmpty(stamps))
        {
            // For example, "a, b,a" trims to three names with two distinct values and is reported;
            // "a,,b" yields an empty entry, which fails Identifier.
            var names = stamps.Split(',', StringSplitOptions.TrimEntries);
            // Each stamp name must already be in scope at this step.
            if (names.Any(name => !Identifier.IsMatch(name) || !variables.Contains(name)) ||
                names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
                issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        }
        foreach (var key in new[] { "primary_key", "display_field" })
        {
            var field = ReadString(config, key);
            // Key and display fields must name input fields from the context, ignoring case.
            if (!string.IsNullOrEmpty(field) && !context.InputFields.Contains(field, StringComparer.OrdinalIgnoreCase))
                issues.Add(Issue("MainPaneAssistantUnknownField", id));
        }
        foreach (var key in new[] { "store_result_as", "collect_rows_into", "named_result_variable", "output_column_prefix" })
        {
            var value = ReadString(config, key);
            if (!string.IsNullOrEmpty(value) && !Identifier.IsMatch(value)) issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        }

        // Each mapping must pair a field of the matched model (the key) with a context input field
        // (the value); when no model was matched, every mapping is reported.
        if (config.TryGetProperty("field_mappings", out var fieldMappingsElement) && fieldMappingsElement.ValueKind == JsonValueKind.Object)
            foreach (var mapping in fieldMappingsElement.EnumerateObject())
                if (mapping.Value.ValueKind != JsonValueKind.String || model is null || !model.ModelFields.Contains(mapping.Name, StringComparer.OrdinalIgnoreCase) ||
                    !context.InputFields.Contains(mapping.Value.GetString()!, StringComparer.OrdinalIgnoreCase))
                    issues.Add(Issue("MainPaneAssistantUnknownField", id));
        if (config.TryGetProperty("selected_topics", out var topicsElement) && topicsElement.ValueKind == JsonValueKind.Array)
            foreach (var topic in topicsElement.EnumerateArray())
                if (topic.ValueKind != JsonValueKind.String || model?.Topics?.Contains(topic.GetString()!, StringComparer.Ordinal) != true)
                    issues.Add(Issue("MainPaneAssistantUnknownField", id));
        if (config.TryGetProperty("mapping_lines", out var mappingLinesElement) && mappingLinesElement.ValueKind == JsonValueKind.Array)
            foreach (var line in mappingLinesElement.EnumerateArray())
                if (line.ValueKind != JsonValueKind.String || !context.ApprovedMappingLines.Contains(line.GetString()!, StringComparer.Ordinal))
                    issues.Add(Issue("MainPaneAssistantUnknownConfig", id));
        var parameters = ReadString(config, "portfolio_parameters");
        // The whole parameter string must equal one of the approved entries exactly.
        if (!string.IsNullOrEmpty(parameters) && !context.ApprovedPortfolioParameters.Contains(parameters, StringComparer.Ordinal))
            issues.Add(Issue("MainPaneAssistantUnknownConfig", id));
    }

    /// <summary>
    /// Applies the per-kind binding rules for non-task steps; the JSON types of the values were
    /// already checked by ValidControlValue.
    /// </summary>
    private static void ValidateControl(JsonElement config, string kind, string id, HashSet<string> variables, List<WorkflowDraftIssue> issues)
    {
        var variable = ReadString(config, "variable_name");
        if (!string.IsNullOrEmpty(variable) && !Identifier.IsMatch(variable)) issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        // Only if_else must refer to an existing name, because for_loop and set_variable define
        // their variable_name rather than read it.
        if (kind == "if_else" && !string.IsNullOrEmpty(variable) && !variables.Contains(variable)) issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        // If operator is present but is not a string, ReadString yields "", which is not in
        // Operators, so it is reported too.
        if (kind == "if_else" && config.TryGetProperty("operator", out _) && !Operators.Contains(ReadString(config, "operator")))
            issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        if (kind == "for_loop") { var loop = ReadString(config, "loop_type"); if (loop is not ("" or "range" or "each")) issues.Add(Issue("MainPaneAssistantInvalidBinding", id)); }
        if (kind == "set_variable") { var scope = ReadString(config, "scope"); if (scope is not ("" or "local")) issues.Add(Issue("MainPaneAssistantInvalidBinding", id)); }
        foreach (var key in new[] { "index_variable_name", "error_variable" })
        {
            var name = ReadString(config, key);
            if (!string.IsNullOrEmpty(name) && !Identifier.IsMatch(name)) issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        }
    }

    /// <summary>
    /// An empty name is ignored; otherwise the name becomes an in-scope scalar in the given sets.
    /// </summary>
    private static void DefineScalar(string? variable, HashSet<string> variables, HashSet<string> tabularResults)
    {
        if (string.IsNullOrEmpty(variable)) return;
        variables.Add(variable);
        tabularResults.Remove(variable);
    }

    /// <summary>
    /// Walks strings, objects and arrays recursively. Each unknown placeholder adds its own issue,
    /// and names are compared case-insensitively, so "{{ Score }}" matches "score".
    /// </summary>
    private static void ValidateVariableReferences(JsonElement value, HashSet<string> variables, string id, List<WorkflowDraftIssue> issues)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            foreach (Match match in VariableReference.Matches(value.GetString()!))
                if (!variables.Contains(match.Groups[1].Value))
                    issues.Add(Issue("MainPaneAssistantInvalidBinding", id));
        }
        else if (value.ValueKind == JsonValueKind.Object)
            foreach (var property in value.EnumerateObject()) ValidateVariableReferences(property.Value, variables, id, issues);
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) ValidateVariableReferences(item, variables, id, issues);
    }

    /// <summary>
    /// Gives the config keys allowed for each step kind; the empty default is unreachable from
    /// ValidateSteps, because unsupported kinds are skipped before this is called.
    /// </summary>
    private static string[] KeysFor(string kind) => kind switch
    {
        "task" => TaskKeys,
        "set_variable" => ["variable_name", "value", "scope"],
        "for_loop" => ["loop_type", "variable_name", "start", "end", "step", "list_value", "index_variable_name"],
        "if_else" => ["variable_name", "operator", "expected_value", "second_value"],
        "log" => ["message"],
        "try_catch" => ["error_variable"],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Lists the pipeline codes that mean a required value is still missing; such non-warning
    /// issues are surfaced without withholding the proposal.
    /// </summary>
    private static bool IsIncomplete(PipelineValidationIssueCode code) => code is
        PipelineValidationIssueCode.PipelineNameRequired or PipelineValidationIssueCode.VariableNameRequired or
        PipelineValidationIssueCode.EngineTypeRequired or PipelineValidationIssueCode.ScriptPathRequired or
        PipelineValidationIssueCode.ModelReferenceRequired or PipelineValidationIssueCode.PrimaryKeyRequired or
        PipelineValidationIssueCode.DisplayFieldRequired or PipelineValidationIssueCode.CriterionMappingsIncomplete or
        PipelineValidationIssueCode.CriterionMappingsRequired or PipelineValidationIssueCode.LoopVariableRequired or
        PipelineValidationIssueCode.LoopListRequired or PipelineValidationIssueCode.ConditionVariableRequired or
        PipelineValidationIssueCode.ConditionValueRequired or PipelineValidationIssueCode.ConditionUpperBoundRequired or
        PipelineValidationIssueCode.TaskConfigurationMissing or PipelineValidationIssueCode.PortfolioParametersRequired or
        PipelineValidationIssueCode.PortfolioCostFieldRequired or PipelineValidationIssueCode.PortfolioBudgetRequired;

    /// <summary>
    /// The workflow must have exactly the five keys, text within limits, a steps array, and an
    /// inputs object with no repeated names.
    /// </summary>
    private static bool ValidateWorkflowShape(JsonElement workflow) =>
        ExactObject(workflow, WorkflowKeys) && Text(workflow, "id", 80) && Text(workflow, "name", 200) && Text(workflow, "description", 2000) &&
        workflow.GetProperty("steps").ValueKind == JsonValueKind.Array && workflow.GetProperty("inputs").ValueKind == JsonValueKind.Object &&
        !HasDuplicateKeys(workflow.GetProperty("inputs"));
    /// <summary>
    /// No duplicates, an equal count and every name in the list together mean the object holds each
    /// listed key exactly once.
    /// </summary>
    private static bool ExactObject(JsonElement element, IReadOnlyCollection<string> keys) => element.ValueKind == JsonValueKind.Object && !HasDuplicateKeys(element) && element.EnumerateObject().Count() == keys.Count && element.EnumerateObject().All(property => keys.Contains(property.Name));
    /// <summary>
    /// Names are grouped ordinally, so "a" and "A" are different keys; callers must pass an object,
    /// since EnumerateObject throws for any other kind.
    /// </summary>
    private static bool HasDuplicateKeys(JsonElement element) => element.EnumerateObject().GroupBy(property => property.Name, StringComparer.Ordinal).Any(group => group.Count() > 1);
    /// <summary>
    /// A missing key, a non-string value or a string longer than the maximum all fail; length is
    /// counted in UTF-16 characters.
    /// </summary>
    private static bool Text(JsonElement element, string key, int maximum) => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= maximum;
    private static bool StringArray(JsonElement array, int maximum, int textMaximum) => array.ValueKind == JsonValueKind.Array && array.GetArrayLength() <= maximum && array.EnumerateArray().All(value => value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= textMaximum);
    /// <summary>
    /// A number counts as scalar only when TryGetDouble succeeds and the result is finite; objects
    /// and arrays are never scalar.
    /// </summary>
    private static bool Scalar(JsonElement value) => value.ValueKind is JsonValueKind.String or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null || (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number));
    private static bool ValidControlValue(string key, JsonElement value) => key switch
    {
        "value" or "start" or "end" or "step" or "expected_value" or "second_value" => Scalar(value),
        "list_value" => value.ValueKind == JsonValueKind.String || (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 128 && value.EnumerateArray().All(Scalar)),
        _ => value.ValueKind == JsonValueKind.String
    };

    /// <summary>
    /// Returns true as soon as any nested string or property name goes over its limit.
    /// </summary>
    private static bool ContainsOversizedText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!.Length > 8000,
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsOversizedText),
        JsonValueKind.Object => value.EnumerateObject().Any(property => property.Name.Length > 200 || ContainsOversizedText(property.Value)),
        _ => false
    };

    /// <summary>
    /// A missing key and a value of the wrong type both come back as the empty string, so callers
    /// treat "" as absent.
    /// </summary>
    private static string ReadString(JsonElement config, string name) => config.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
    private static WorkflowDraftIssue Issue(string resourceKey, string? stepId = null) => new(resourceKey, stepId, Array.Empty<object>(), true);
    /// <summary>
    /// Produces a result with no proposal and a single blocking issue.
    /// </summary>
    private static WorkflowDraftValidation Reject(string key) => new(null, [Issue(key)]);

    /// <summary>
    /// Builds a JSON Schema whose enums are filled from the context, so the allowed values follow
    /// the current catalog; Validate re-checks everything regardless.
    /// </summary>
    public static string ResponseSchema(WorkflowAssistantContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        static object? Enum(IEnumerable<string> values)
        {
            // Drops empty and repeated values; with nothing left it returns null, which callers
            // read as "offer this property not at all".
            var array = values.Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.Ordinal).ToArray();
            return array.Length == 0 ? null : new Dictionary<string, object?> { ["type"] = "string", ["enum"] = array };
        }
        static object ArrayOf(object item) => new Dictionary<string, object?> { ["type"] = "array", ["items"] = item };
        // Every object forbids extra properties and, unless a required list is passed, requires
        // all of its properties.
        static Dictionary<string, object?> Object(Dictionary<string, object?> properties, IEnumerable<string>? required = null) => new() { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties, ["required"] = (required ?? properties.Keys).ToArray() };

        var text = new Dictionary<string, object?> { ["type"] = "string" };
        var fieldValue = Enum(context.InputFields);
        var inputFieldRef = new Dictionary<string, object?> { ["$ref"] = "#/$defs/input_field" };
        var boolean = new Dictionary<string, object?> { ["type"] = "boolean" };
        var scalar = new Dictionary<string, object?> { ["type"] = new object[] { "string", "number", "boolean", "null" } };
        // The config schema is one union of task and control keys, all strings by default; KeysFor
        // in Validate enforces which keys each step kind may actually use.
        var taskProperties = Enumerable.Concat(TaskKeys, ControlKeys).Distinct().ToDictionary(key => key, _ => (object?)text);
        taskProperties["engine_type"] = Enum(SupportedEngines);
        taskProperties["input_source"] = Enum(InputSources);
        taskProperties["model_path"] = Enum(context.Models.Select(model => model.ModelPath));
        taskProperties["model_snapshot_id"] = Enum(context.Models.Select(model => model.SnapshotId));
        taskProperties["script_path"] = Enum(context.Scripts.Select(script => script.ScriptPath));
        taskProperties["primary_key"] = fieldValue is null ? null : inputFieldRef;
        taskProperties["display_field"] = fieldValue is null ? null : inputFieldRef;
        // Mappings are offered only when input fields exist and at least one model lists fields;
        // their keys are free text, and their values must be input fields.
        taskProperties["field_mappings"] = fieldValue is null || !context.Models.Any(model => model.ModelFields.Count > 0)
            ? null
            : new Dictionary<string, object?> { ["type"] = "object", ["additionalProperties"] = inputFieldRef };
        var topics = Enum(context.Models.SelectMany(model => model.Topics ?? Array.Empty<string>()));
        taskProperties["selected_topics"] = topics is null ? null : ArrayOf(topics);
        var mappingLines = Enum(context.ApprovedMappingLines);
        taskProperties["mapping_lines"] = mappingLines is null ? null : ArrayOf(mappingLines);
        taskProperties["portfolio_parameters"] = Enum(context.ApprovedPortfolioParameters);
        // Because extra properties are forbidden, removing a key whose catalog is empty (for
        // example model_path when there are no models) bans that key from config entirely.
        foreach (var key in taskProperties.Where(pair => pair.Value is null).Select(pair => pair.Key).ToArray()) taskProperties.Remove(key);
        // Value-like keys are set after the removal, so they stay present as scalars.
        foreach (var key in new[] { "value", "start", "end", "step", "expected_value", "second_value" }) taskProperties[key] = scalar;
        taskProperties["list_value"] = new Dictionary<string, object?> { ["anyOf"] = new object[] { text, ArrayOf(scalar) } };

        // Steps refer to the shared "step" definition, which lets children nest recursively.
        var step = new Dictionary<string, object?> { ["$ref"] = "#/$defs/step" };
        var stepSchema = Object(new Dictionary<string, object?>
        {
            ["id"] = text,
            ["name"] = text,
            ["description"] = text,
            ["step_type"] = new Dictionary<string, object?> { ["type"] = "string", ["enum"] = SupportedStepTypes },
            ["enabled"] = boolean,
            ["continue_on_error"] = boolean,
            ["config"] = Object(taskProperties, Array.Empty<string>()),
            ["children"] = ArrayOf(step),
            ["else_children"] = ArrayOf(step)
        });
        var workflowSchema = Object(new Dictionary<string, object?>
        {
            ["id"] = text,
            ["name"] = text,
            ["description"] = text,
            ["steps"] = ArrayOf(step),
            ["inputs"] = new Dictionary<string, object?> { ["type"] = "object", ["additionalProperties"] = scalar }
        });
        var helpIdValue = Enum(context.Help.Select(topic => topic.Id));
        // When help topics exist, at least one reference is demanded, mirroring the non-empty
        // check in Validate.
        var referenceSchema = helpIdValue is null
            ? ArrayOf(text)
            : new Dictionary<string, object?> { ["type"] = "array", ["items"] = helpIdValue, ["minItems"] = 1 };
        var root = Object(new Dictionary<string, object?>
        {
            ["explanation"] = text,
            ["help_references"] = referenceSchema,
            ["questions"] = ArrayOf(text),
            ["workflow"] = workflowSchema
        });
        root["$defs"] = new Dictionary<string, object?>
        {
            ["step"] = stepSchema
        };
        // The input_field definition is added only when fields exist; the $ref properties that
        // point to it are likewise set only in that case, so every reference resolves.
        if (fieldValue is not null) ((Dictionary<string, object?>)root["$defs"]!)["input_field"] = fieldValue;
        return System.Text.Json.JsonSerializer.Serialize(root);
    }
}
