/*
 * Checks a workflow definition payload without reading disk or the database, and returns issues
 * that each carry an English message, a code that maps to a screen text key, the step id and a
 * severity. Validate records pipeline-level issues first, then has a ValidationRun walk the step
 * tree depth first with a Scope. The Scope tracks which variables are certainly bound and whether
 * the previous-result slot holds a table; branches and loop bodies work on copies that are met
 * afterwards. The run keeps state across steps (seen ids, stored result names, variable names,
 * pending collections), so CheckCollections must run after the walk. Static helpers read step
 * config values as text, as JSON or as literal numbers.
 */
using System.Text.Json;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>
/// One finding of pipeline validation: the English message, the step it concerns (null for the pipeline
/// itself) and its severity ("error" or "warning"); <see cref="Code"/> names it, and
/// <see cref="ResourceKey"/> is the text key the screens show for it.
/// </summary>
public sealed record PipelineValidationIssue(string Message, string? StepId = null, string Severity = "error")
{
    /// <summary>
    /// Left at the enum's default value unless the creator sets it with an initializer, as every
    /// issue built in this class does.
    /// </summary>
    public PipelineValidationIssueCode Code { get; init; }

    /// <summary>
    /// Derived from the code's enum name, so PipelineNameRequired gives
    /// "MainPaneIssuePipelineNameRequired"; renaming an enum member changes the key the screens
    /// look up.
    /// </summary>
    public string ResourceKey => "MainPaneIssue" + Code;
}

/// <summary>Checks a pipeline (workflow definition) before it is saved or run.</summary>
public static class PipelineValidationService
{
    /// <summary>Every step, depth first: a step, then its children, then its else-children.</summary>
    public static IReadOnlyList<WorkflowDefinitionStep> Flatten(IEnumerable<WorkflowDefinitionStep> steps)
    {
        // Collected in visiting order by the local recursive Walk; disabled steps are included,
        // unlike in Validate.
        var list = new List<WorkflowDefinitionStep>();
        // Recursion depth follows the nesting of the definition; each level visits children before
        // else-children.
        void Walk(IEnumerable<WorkflowDefinitionStep> level)
        {
            foreach (var step in level)
            {
                // The parent is added before its subtree, so for A with child B (which has child
                // C) and else-child D the order is A, B, C, D.
                list.Add(step);
                Walk(step.Children);
                Walk(step.ElseChildren);
            }
        }
        Walk(steps);
        return list;
    }

    /// <summary>
    /// Every broken rule of the payload, one issue each, pipeline issues first and then step issues
    /// in step order. Disabled steps are skipped with their children, as the executor skips them.
    /// Nothing is read from disk or the database, so checks that need files, persisted results or
    /// design-time schemas are left to the callers that have them.
    /// </summary>
    public static IReadOnlyList<PipelineValidationIssue> Validate(WorkflowDefinitionPayload payload)
    {
        // A null payload is a caller error and throws rather than becoming an issue.
        ArgumentNullException.ThrowIfNull(payload);
        var issues = new List<PipelineValidationIssue>();
        // Pipeline-level checks run before the walk so their issues come first in the list.
        if (string.IsNullOrWhiteSpace(payload.Name))
            issues.Add(new("The pipeline needs a name.") { Code = PipelineValidationIssueCode.PipelineNameRequired });
        // An empty step list still goes through the walk below, which then adds nothing.
        if (payload.Steps.Count == 0)
            issues.Add(new("The pipeline needs at least one step.") { Code = PipelineValidationIssueCode.PipelineStepsRequired });

        // The run appends to the same list that is returned, so step issues land after the
        // pipeline issues.
        var run = new ValidationRun(issues);
        // Workflow inputs are scalar values visible to every step.
        var scope = new Scope();
        // Defined as non-tabular, so a named_result input that refers to a workflow input reports
        // NamedResultNotTabular rather than NamedResultMissing.
        foreach (var input in payload.Inputs.Keys)
            scope.Define(input, tabular: false);
        // Depth 0 is the top level; a null parentPrevious lets the previous-result slot flow on
        // from each top-level step to the next.
        run.Walk(payload.Steps, scope, depth: 0, parentPrevious: null);
        // Runs only after the whole walk, so a stored result or variable defined after the
        // collecting step still counts as a collision.
        run.CheckCollections();
        return issues;
    }

    /// <summary>
    /// Matched case-sensitively, so "Task" is not the same as "task".
    /// </summary>
    private static readonly HashSet<string> StepTypes = new(StringComparer.Ordinal)
        { "task", "set_variable", "for_loop", "if_else", "log", "try_catch" };

    /// <summary>
    /// Case-insensitive, though ValidateTask upper-cases the engine before looking it up; both
    /// Python spellings are accepted.
    /// </summary>
    private static readonly HashSet<string> Engines = new(StringComparer.OrdinalIgnoreCase)
        { "CDP", "NETWEAVER", "ZALLEVEX", "PORTFOLIO", "SMILE", "PYTHONSCRIPT", "PYTHON_SCRIPT" };

    /// <summary>Operators that compare against expected_value; the other four test the variable alone.</summary>
    private static readonly HashSet<string> ValueOperators = new(StringComparer.Ordinal)
    {
        IfOperators.Equals, IfOperators.NotEquals, IfOperators.LessThan, IfOperators.GreaterThan,
        IfOperators.LessThanOrEquals, IfOperators.GreaterThanOrEquals, IfOperators.Contains,
        IfOperators.InList, IfOperators.Between,
    };

    /// <summary>
    /// These four operators need no expected_value; ValidateCondition treats any operator in
    /// neither set as unknown.
    /// </summary>
    private static readonly HashSet<string> UnaryOperators = new(StringComparer.Ordinal)
        { IfOperators.IsEmpty, IfOperators.IsNotEmpty, IfOperators.IsTruthy, IfOperators.IsFalsy };

    /// <summary>
    /// What the "previous result" slot can hold at a point of the walk: nothing yet, only the
    /// non-tabular result of a Python task, or a table.
    /// </summary>
    private enum Previous { None, NotTabular, Tabular }

    /// <summary>
    /// The variables certainly bound at a point of the walk (name → holds a table) and the state of
    /// the previous-result slot. Branches work on copies that are met afterwards, because a body
    /// may not run.
    /// </summary>
    private sealed class Scope
    {
        /// <summary>
        /// Case-insensitive, so "Result" and "result" are one variable; the private init lets only
        /// Copy replace the dictionary.
        /// </summary>
        public Dictionary<string, bool> Names { get; private init; } = new(StringComparer.OrdinalIgnoreCase);
        public Previous Previous { get; set; }

        /// <summary>
        /// Blank names are ignored and others are trimmed; defining a name again overwrites its
        /// tabular flag, so a later scalar assignment hides an earlier table.
        /// </summary>
        public void Define(string? name, bool tabular)
        {
            if (!string.IsNullOrWhiteSpace(name))
                Names[name.Trim()] = tabular;
        }

        /// <summary>
        /// The copy gets its own dictionary, so a branch can add or remove names without changing
        /// the scope it came from.
        /// </summary>
        public Scope Copy() => new() { Names = new(Names, StringComparer.OrdinalIgnoreCase), Previous = Previous };

        /// <summary>Keeps what both paths guarantee: shared names, tabular only when tabular in both.</summary>
        public void Meet(Scope first, Scope second)
        {
            // Clearing first is safe even when this scope is one of the arguments, because the
            // for_loop case passes a fresh copy of it instead of itself.
            Names.Clear();
            // Only names present in both paths survive; for example first {a: table, b: scalar}
            // and second {a: scalar} give {a: scalar}.
            foreach (var (name, tabular) in first.Names)
                if (second.Names.TryGetValue(name, out var other))
                    Names[name] = tabular && other;
            // The enum order None < NotTabular < Tabular makes the minimum the weaker guarantee,
            // so Tabular on one path and None on the other gives None.
            Previous = (Previous)Math.Min((int)first.Previous, (int)second.Previous);
        }
    }

    /// <summary>
    /// Holds the cross-step state of one Validate call and writes into the issue list passed from
    /// there; it is built fresh for each call.
    /// </summary>
    private sealed class ValidationRun(List<PipelineValidationIssue> issues)
    {
        /// <summary>
        /// Ids seen so far in walk order; the first step with an id keeps it, and each later one is
        /// reported.
        /// </summary>
        private readonly HashSet<string> _ids = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps each store_result_as name to the id of the first step that stores it, across all
        /// branches, whether or not they can both run.
        /// </summary>
        private readonly Dictionary<string, string> _storedBy = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names set by set_variable steps, kept apart from the scope because the scope forgets
        /// names that only one branch defines.
        /// </summary>
        private readonly HashSet<string> _scalarNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Collection targets with their steps, checked only once the walk has filled _storedBy and
        /// _scalarNames.
        /// </summary>
        private readonly List<(string Name, WorkflowDefinitionStep Step)> _collections = new();
        /// <summary>
        /// Keeps the nesting-depth issue to a single report however many steps lie too deep.
        /// </summary>
        private bool _depthReported;

        /// <summary>
        /// Prefixes the message with the step's label, giving for example "Step 'Load parcels':
        /// enter the message to log.", and attaches the step id.
        /// </summary>
        private void Add(WorkflowDefinitionStep step, PipelineValidationIssueCode code, string message, string severity = "error")
            => issues.Add(new($"Step '{Label(step)}': {message}", step.Id, severity) { Code = code });

        /// <summary>
        /// Validates each step, then updates the given scope in place with what the step certainly
        /// binds, so later siblings see it.
        /// </summary>
        public void Walk(IEnumerable<WorkflowDefinitionStep> steps, Scope scope, int depth, Previous? parentPrevious)
        {
            foreach (var step in steps)
            {
                // A null entry has no id or type, so it is reported at pipeline level and skipped.
                if (step is null)
                {
                    issues.Add(new("The pipeline contains an empty step entry.") { Code = PipelineValidationIssueCode.InvalidDefinition });
                    continue;
                }
                // The executor refuses a child list nested deeper than its limit.
                if (depth > WorkflowDefinitionExecutor.MaxNestingDepth && !_depthReported)
                {
                    _depthReported = true;
                    Add(step, PipelineValidationIssueCode.InvalidDefinition,
                        $"steps are nested more than {WorkflowDefinitionExecutor.MaxNestingDepth} levels deep.");
                }
                // Ids name steps in run records, checkpoints and resume, so they must be unique.
                if (string.IsNullOrWhiteSpace(step.Id))
                    Add(step, PipelineValidationIssueCode.InvalidDefinition, "the step has no id.");
                else if (!_ids.Add(step.Id))
                    Add(step, PipelineValidationIssueCode.InvalidDefinition, $"the step id '{step.Id}' is used by another step.");
                // Disabled steps still have their ids checked, but their config and children are
                // not, and their children's ids are not recorded.
                if (!step.Enabled)
                    continue;
                // A task's children each start from the task's own output.
                if (parentPrevious is { } restored)
                    scope.Previous = restored;

                switch (step.StepType)
                {
                    case "task":
                        ValidateTask(step, scope);
                        DefineTaskResults(step, scope);
                        // The children share the task's scope rather than a copy, so names they
                        // define stay visible to the steps after the task.
                        Walk(step.Children, scope, depth + 1, scope.Previous);
                        break;
                    case "set_variable":
                        // A missing variable name is reported, and Define below then ignores the
                        // blank name.
                        if (IsBlank(Text(step, "variable_name")))
                            Add(step, PipelineValidationIssueCode.VariableNameRequired, "enter the name of the variable to set.");
                        // Recorded for CheckCollections, trimmed as Define trims it.
                        if (!IsBlank(Text(step, "variable_name")))
                            _scalarNames.Add(Text(step, "variable_name").Trim());
                        scope.Define(Text(step, "variable_name"), tabular: false);
                        break;
                    case "log":
                        // A log step binds nothing, so the scope is unchanged.
                        if (IsBlank(Text(step, "message")))
                            Add(step, PipelineValidationIssueCode.LogMessageRequired, "enter the message to log.");
                        break;
                    case "for_loop":
                        ValidateLoop(step);
                        // The body works on a copy because the loop may run zero times.
                        var body = scope.Copy();
                        // The executor falls back to loop_index when no loop variable is configured.
                        body.Define(step.Config.ContainsKey("variable_name") ? Text(step, "variable_name") : "loop_index", tabular: false);
                        // Compared exactly, so only lower-case "each" adds the index variable.
                        if (Text(step, "loop_type") == "each")
                            body.Define(Text(step, "index_variable_name"), tabular: false);
                        // A null parentPrevious lets the previous-result slot flow through the
                        // body from step to step.
                        Walk(step.Children, body, depth + 1, null);
                        // Meeting with a copy of the pre-loop scope keeps only names bound before
                        // the loop and lowers tabular flags or the previous slot if the body
                        // weakens them.
                        scope.Meet(scope.Copy(), body);
                        break;
                    case "if_else":
                        // Conditions are checked against the scope before either branch runs.
                        ValidateCondition(step, scope);
                        var then = scope.Copy();
                        var otherwise = scope.Copy();
                        Walk(step.Children, then, depth + 1, null);
                        Walk(step.ElseChildren, otherwise, depth + 1, null);
                        // A name survives only if both branches bind it; an if_else with an empty
                        // else-branch therefore adds no names.
                        scope.Meet(then, otherwise);
                        break;
                    case "try_catch":
                        // Only an empty try body is an issue; an empty handler is allowed.
                        if (step.Children.Count == 0)
                            Add(step, PipelineValidationIssueCode.TryBodyRequired, "add the steps to try.");
                        // Falls back to last_error when no error variable is configured.
                        var errorVariable = IsBlank(Text(step, "error_variable")) ? "last_error" : Text(step, "error_variable").Trim();
                        // The executor clears the error variable before the body runs.
                        scope.Names.Remove(errorVariable);
                        var tried = scope.Copy();
                        var handler = scope.Copy();
                        handler.Define(errorVariable, tabular: false);
                        Walk(step.Children, tried, depth + 1, null);
                        Walk(step.ElseChildren, handler, depth + 1, null);
                        // The error variable survives the meet only if the try body also binds it.
                        scope.Meet(tried, handler);
                        break;
                    default:
                        // Unknown types are reported but walked no further; their children are not
                        // checked.
                        Add(step, PipelineValidationIssueCode.UnsupportedStepType,
                            $"the step type '{step.StepType}' is not supported in ArcGIS Pro pipelines.");
                        break;
                }
            }
        }

        private void ValidateTask(WorkflowDefinitionStep step, Scope scope)
        {
            // An empty config returns early, since every other check would fail too and bury this
            // one.
            if (step.Config.Count == 0)
            {
                Add(step, PipelineValidationIssueCode.TaskConfigurationMissing, "the task has not been set up yet.");
                return;
            }
            // Upper-cased once, so the comparisons below use upper-case literals.
            var engine = Text(step, "engine_type").Trim().ToUpperInvariant();
            var python = IsPython(engine);
            // A blank engine and an unknown engine are separate issues; neither stops the
            // remaining checks.
            if (engine.Length == 0)
                Add(step, PipelineValidationIssueCode.EngineTypeRequired, "choose the engine that runs this task.");
            else if (!Engines.Contains(engine))
                Add(step, PipelineValidationIssueCode.UnsupportedEngine, $"the engine '{engine}' is not supported.");

            // Model and script references.
            if (python)
            {
                // Python tasks need a script path; model references are not checked for them.
                var script = Text(step, "script_path");
                if (IsBlank(script))
                    Add(step, PipelineValidationIssueCode.ScriptPathRequired, "choose the Python script to run.");
                else if (!NamesFile(script))
                    Add(step, PipelineValidationIssueCode.ScriptFileMissing, $"'{script}' does not name a script file.");
            }
            else if (engine is "CDP" or "NETWEAVER" or "ZALLEVEX" or "SMILE")
            {
                var model = Text(step, "model_path");
                // A snapshot id can stand in for a model path; a given path must still name a
                // file.
                if (IsBlank(model) && IsBlank(Text(step, "model_snapshot_id")))
                    Add(step, PipelineValidationIssueCode.ModelReferenceRequired, "choose the model this task runs.");
                else if (!IsBlank(model) && !NamesFile(model))
                    Add(step, PipelineValidationIssueCode.ModelFileMissing, $"'{model}' does not name a model file.");
            }

            // Engine settings.
            if (engine == "CDP")
            {
                // CDP needs both fields and criterion mappings.
                if (IsBlank(Text(step, "primary_key")))
                    Add(step, PipelineValidationIssueCode.PrimaryKeyRequired, "choose the field that identifies each record.");
                if (IsBlank(Text(step, "display_field")))
                    Add(step, PipelineValidationIssueCode.DisplayFieldRequired, "choose the field shown for each record.");
                // Field mappings may be a JSON object or array, or a string holding JSON.
                ValidateMappings(step, Json(step, "field_mappings"), "map the model's criteria to input fields.");
            }
            else if (engine == "ZALLEVEX")
                ValidateMappings(step, Json(step, "mapping_lines") ?? TextAsJson(step, "mapping_lines"), "enter the mapping of model questions to input fields.");
            else if (engine == "PORTFOLIO")
                ValidatePortfolio(step);
            // These override settings only warn, because on other engines they are ignored rather
            // than failing.
            if (step.Config.ContainsKey("cdp_weight_overrides") && engine != "CDP")
                Add(step, PipelineValidationIssueCode.CdpOverridesIgnored, "CDP weight overrides apply only to CDP tasks and are ignored here.", "warning");
            if (step.Config.ContainsKey("netweaver_ignore_overrides") && engine != "NETWEAVER")
                Add(step, PipelineValidationIssueCode.NetWeaverOverridesIgnored, "NetWeaver ignore overrides apply only to NetWeaver tasks and are ignored here.", "warning");

            // The input, artifact and result checks run for every configured task, whatever engine
            // it uses.
            ValidateInput(step, scope);
            ValidateArtifacts(step, python);
            ValidateResults(step, python);
        }

        private void ValidateMappings(WorkflowDefinitionStep step, JsonElement? mappings, string requiredMessage)
        {
            // An object contributes its property values and an array its items; anything else,
            // including null or a non-JSON Undefined element, gives no entries.
            var entries = mappings switch
            {
                { ValueKind: JsonValueKind.Object } map => map.EnumerateObject().Select(property => property.Value).ToList(),
                { ValueKind: JsonValueKind.Array } list => list.EnumerateArray().ToList(),
                _ => new List<JsonElement>(),
            };
            // No entries means no mapping at all; otherwise any entry that is not a non-blank
            // string, for example {"a":"Field1","b":""}, makes the set incomplete.
            if (entries.Count == 0)
                Add(step, PipelineValidationIssueCode.CriterionMappingsRequired, requiredMessage);
            else if (entries.Any(entry => entry.ValueKind != JsonValueKind.String || IsBlank(entry.GetString())))
                Add(step, PipelineValidationIssueCode.CriterionMappingsIncomplete, "some mappings have no input field.");
        }

        /// <summary>
        /// Checks the cost field and the overall budget inside the portfolio_parameters object.
        /// </summary>
        private void ValidatePortfolio(WorkflowDefinitionStep step)
        {
            // Without parameters the cost field and the budget are missing too, so their setup rows show.
            if (Json(step, "portfolio_parameters") is not { ValueKind: JsonValueKind.Object } parameters)
            {
                // An empty object stands in for the missing parameters so that the cost and budget
                // issues below are reported too.
                Add(step, PipelineValidationIssueCode.PortfolioParametersRequired, "set up the portfolio parameters.");
                parameters = JsonSerializer.SerializeToElement(new { });
            }
            // The cost field must be a non-blank JSON string; a number there is reported.
            if (!parameters.TryGetProperty("CostField", out var cost) || cost.ValueKind != JsonValueKind.String || IsBlank(cost.GetString()))
                Add(step, PipelineValidationIssueCode.PortfolioCostFieldRequired, "choose the field that holds each item's cost.");
            // The budget must be a finite, positive number.
            if (!parameters.TryGetProperty("OverallBudget", out var budget) || budget.ValueKind != JsonValueKind.Number
                || !budget.TryGetDouble(out var amount) || !double.IsFinite(amount) || amount <= 0)
                Add(step, PipelineValidationIssueCode.PortfolioBudgetRequired, "enter an overall budget greater than zero.");
        }

        /// <summary>
        /// Checks the task's input source against the scope: the previous-result slot or a named
        /// variable that must hold a table.
        /// </summary>
        private void ValidateInput(WorkflowDefinitionStep step, Scope scope)
        {
            // The runner reads an input table written into the step before any input source.
            if (!IsBlank(Text(step, "input_table_json")))
                return;
            // Lower-cased, so "Previous_Result" matches the case below.
            var source = Text(step, "input_source").Trim().ToLowerInvariant();
            switch (source)
            {
                // A blank source is accepted here together with assessment input.
                case "" or "assessment":
                    break;
                case "previous_result":
                    // None means no task ran on every path to this step; NotTabular means only a
                    // Python task did.
                    if (scope.Previous == Previous.None)
                        Add(step, PipelineValidationIssueCode.PreviousResultMissing, "no earlier task produces a result for this task to read.");
                    else if (scope.Previous == Previous.NotTabular)
                        Add(step, PipelineValidationIssueCode.PreviousResultNotTabular, "the earlier task's result is not a table.");
                    break;
                // The named result must be certainly bound at this point; a name set in only one
                // branch of an if_else counts as missing.
                case "named_result":
                    var name = Text(step, "named_result_variable").Trim();
                    if (name.Length == 0)
                        Add(step, PipelineValidationIssueCode.NamedResultVariableRequired, "choose the named result this task reads.");
                    else if (!scope.Names.TryGetValue(name, out var tabular))
                        Add(step, PipelineValidationIssueCode.NamedResultMissing, $"no earlier step is sure to store a result named '{name}'.");
                    else if (!tabular)
                        Add(step, PipelineValidationIssueCode.NamedResultNotTabular, $"'{name}' does not hold a table.");
                    break;
                default:
                    // The lower-cased source text is shown in the message.
                    Add(step, PipelineValidationIssueCode.InvalidDefinition, $"the input source '{source}' is not known.");
                    break;
            }
        }

        /// <summary>
        /// Checks artifact input bindings, the version 2 Python contract and the persistence mode
        /// of each declared output.
        /// </summary>
        private void ValidateArtifacts(WorkflowDefinitionStep step, bool python)
        {
            // Any value that is not an object, such as an array or non-JSON text, fails the whole
            // binding check.
            if (Json(step, "artifact_inputs") is { } inputs)
            {
                // Each port names the variable whose artifact it reads, as a string or {"from": …}.
                var bindings = inputs.ValueKind == JsonValueKind.Object ? inputs.EnumerateObject().ToList() : null;
                // For example {"t":"parcels"} and {"t":{"from":"parcels"}} pass, while {"t":5} or
                // {"t":{"from":""}} fail; one failing binding gives a single issue.
                if (bindings is null || bindings.Any(binding => IsBlank(binding.Value.ValueKind switch
                    {
                        JsonValueKind.String => binding.Value.GetString(),
                        JsonValueKind.Object when binding.Value.TryGetProperty("from", out var from) && from.ValueKind == JsonValueKind.String => from.GetString(),
                        _ => null,
                    })))
                    Add(step, PipelineValidationIssueCode.ArtifactInputRequired, "every artifact input must name the result it reads.");
            }
            // Only Python tasks with the v2 contract get the stricter checks.
            var v2 = python && IsPythonV2(step);
            var outputs = Json(step, "artifact_outputs");
            if (v2)
            {
                // Version 2 tasks exchange keyed tables, so rows need a stable key and the task
                // must declare what it writes.
                if (IsBlank(Text(step, "primary_key")))
                    Add(step, PipelineValidationIssueCode.ArtifactStableKeyRequired, "choose the key field that identifies rows across runs.");
                // An absent, non-object or empty artifact_outputs is reported for v2 tasks.
                if (outputs is not { ValueKind: JsonValueKind.Object } declared || !declared.EnumerateObject().Any())
                    Add(step, PipelineValidationIssueCode.ArtifactOutputRequired, "declare at least one output table.");
            }
            // Non-v2 tasks with no object of outputs have nothing more to check.
            if (outputs is not { ValueKind: JsonValueKind.Object } ports)
                return;
            foreach (var port in ports.EnumerateObject())
            {
                // A port that is not an object or has no persistence property counts as
                // "required"; a non-string persistence gives its raw text, such as "true", which
                // matches neither mode.
                var persistence = port.Value.ValueKind == JsonValueKind.Object && port.Value.TryGetProperty("persistence", out var value)
                    ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString()
                    : "required";
                // next_input feeds the following step or iteration, so it cannot be optional.
                var allowed = string.Equals(port.Name, "next_input", StringComparison.OrdinalIgnoreCase)
                    ? persistence.Equals("required", StringComparison.OrdinalIgnoreCase)
                    : persistence.Equals("required", StringComparison.OrdinalIgnoreCase) || persistence.Equals("optional", StringComparison.OrdinalIgnoreCase);
                // For example {"next_input":{"persistence":"optional"}} is reported, while the
                // same mode on another port passes.
                if (!allowed)
                    Add(step, PipelineValidationIssueCode.ArtifactPersistenceRequired,
                        $"output '{port.Name}' must be persisted as 'required'{(string.Equals(port.Name, "next_input", StringComparison.OrdinalIgnoreCase) ? "" : " or 'optional'")}.");
            }
        }

        /// <summary>
        /// Records stored result names and collection targets for the cross-step checks.
        /// </summary>
        private void ValidateResults(WorkflowDefinitionStep step, bool python)
        {
            // Trimmed but compared case-insensitively through _storedBy.
            var stored = Text(step, "store_result_as").Trim();
            if (stored.Length > 0)
            {
                // The first step to claim a name keeps it; a later step with a different id that
                // uses it is reported and does not take it over.
                if (_storedBy.TryGetValue(stored, out var owner) && owner != step.Id)
                    Add(step, PipelineValidationIssueCode.DuplicateResultVariable, $"another step already stores its result as '{stored}'.");
                else
                    _storedBy[stored] = step.Id;
            }
            var target = Text(step, "collect_rows_into").Trim();
            if (target.Length > 0)
            {
                // Python collections are reported but still recorded, so a name collision on them
                // is reported as well.
                if (python)
                    Add(step, PipelineValidationIssueCode.PythonCollectionNotTabular, "Python task results are not tables, so their rows cannot be collected.");
                // Collisions cannot be judged yet because later steps may still store or set the
                // same name.
                _collections.Add((target, step));
            }
            else if (!IsBlank(Text(step, "collect_stamp_variables")))
                Add(step, PipelineValidationIssueCode.CollectTargetMissing, "stamp variables are set but no collection is named, so nothing is collected.", "warning");
        }

        /// <summary>A collection shares its name with a stored result or a variable, which would overwrite one with the other.</summary>
        public void CheckCollections()
        {
            // Each collection is checked against the stored results and set_variable names of the
            // whole pipeline, whichever comes first.
            foreach (var (name, step) in _collections)
                if (_storedBy.ContainsKey(name) || _scalarNames.Contains(name))
                    Add(step, PipelineValidationIssueCode.ResultCollectionCollision, $"the collection '{name}' has the same name as a stored result or variable.");
        }

        /// <summary>
        /// Updates the scope after a task: the names it binds and what its output leaves in the
        /// previous-result slot.
        /// </summary>
        private static void DefineTaskResults(WorkflowDefinitionStep step, Scope scope)
        {
            // A task with no engine set counts as non-Python here, so it still binds its names as
            // tables.
            var python = IsPython(Text(step, "engine_type").Trim().ToUpperInvariant());
            // A Python task's stored result is bound but marked non-tabular.
            scope.Define(Text(step, "store_result_as"), tabular: !python);
            // Python tasks do not add their collection target, so reading it later counts as
            // missing.
            if (!python)
                scope.Define(Text(step, "collect_rows_into"), tabular: true);
            // A version 2 Python task's next_input output is a table that the executor passes on as
            // the previous result; any other Python result never replaces a table already there.
            var nextInput = python && IsPythonV2(step) && Json(step, "artifact_outputs") is { ValueKind: JsonValueKind.Object } outputs
                && outputs.EnumerateObject().Any(port => string.Equals(port.Name, "next_input", StringComparison.OrdinalIgnoreCase));
            // A Python result without next_input raises None to NotTabular but leaves Tabular as
            // it is; every other task sets Tabular.
            scope.Previous = python && !nextInput ? (Previous)Math.Max((int)scope.Previous, (int)Previous.NotTabular) : Previous.Tabular;
        }

        /// <summary>
        /// Checks the loop variable, the body, and for range loops the literal bounds and step.
        /// </summary>
        private void ValidateLoop(WorkflowDefinitionStep step)
        {
            // Only a present but blank variable_name is an issue; an absent one falls back to
            // loop_index.
            if (step.Config.ContainsKey("variable_name") && IsBlank(Text(step, "variable_name")))
                Add(step, PipelineValidationIssueCode.LoopVariableRequired, "enter the name of the loop variable.");
            // An empty body only warns, since the loop still runs.
            if (step.Children.Count == 0)
                Add(step, PipelineValidationIssueCode.LoopBodyEmpty, "the loop has no steps to repeat.", "warning");
            // A blank loop type counts as range.
            var loopType = IsBlank(Text(step, "loop_type")) ? "range" : Text(step, "loop_type");
            if (loopType == "each")
            {
                var list = Json(step, "list_value");
                // A blank list or an empty JSON array is reported.
                if (IsBlank(Text(step, "list_value")) || list is { ValueKind: JsonValueKind.Array } items && items.GetArrayLength() == 0)
                    Add(step, PipelineValidationIssueCode.LoopListRequired, "enter the list of values to loop over.");
                // Each loops have no bounds to check.
                return;
            }
            if (loopType != "range")
            {
                Add(step, PipelineValidationIssueCode.InvalidDefinition, $"the loop type '{loopType}' is not known.");
                return;
            }
            // Bounds that use {{ variables }} are only known at run time.
            if (!Literal(step, "start", out var start) || !Literal(step, "end", out var end) || !Literal(step, "step", out var increment))
                return;
            // The executor truncates the step to a whole number, so 0.5 counts as 0.
            if ((int)increment == 0)
                Add(step, PipelineValidationIssueCode.LoopStepZero, "the loop step cannot be 0.");
            else if ((int)start != (int)end && ((int)end > (int)start) != ((int)increment > 0))
                Add(step, PipelineValidationIssueCode.LoopDirectionInvalid, "the step goes away from the end value, so the loop never runs.");
        }

        /// <summary>
        /// Checks the tested variable, the operator and the values that operator needs.
        /// </summary>
        private void ValidateCondition(WorkflowDefinitionStep step, Scope scope)
        {
            var variable = Text(step, "variable_name").Trim();
            // A missing variable is reported, but the operator is still checked.
            if (variable.Length == 0)
                Add(step, PipelineValidationIssueCode.ConditionVariableRequired, "choose the variable the condition tests.");
            // A blank operator counts as equals, so it also needs expected_value.
            var op = IsBlank(Text(step, "operator")) ? IfOperators.Equals : Text(step, "operator").Trim();
            // An unknown operator stops the check, because which values it needs cannot be known.
            if (!ValueOperators.Contains(op) && !UnaryOperators.Contains(op))
            {
                Add(step, PipelineValidationIssueCode.InvalidDefinition, $"the operator '{op}' is not known.");
                return;
            }
            // Only comparison operators need expected_value; the four unary ones test the variable
            // alone.
            if (ValueOperators.Contains(op) && IsBlank(Text(step, "expected_value")))
                Add(step, PipelineValidationIssueCode.ConditionValueRequired, "enter the value to compare with.");
            // Between needs a second value as the upper bound besides expected_value.
            if (op == IfOperators.Between && IsBlank(Text(step, "second_value")))
                Add(step, PipelineValidationIssueCode.ConditionUpperBoundRequired, "enter the upper bound of the range.");
        }
    }

    /// <summary>
    /// Falls back to the step type when the step has no name, giving for example "Step 'log': …".
    /// </summary>
    private static string Label(WorkflowDefinitionStep step) =>
        string.IsNullOrWhiteSpace(step.Name) ? step.StepType : step.Name;

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Expects an engine that is already upper-cased and trimmed, as both callers pass it.
    /// </summary>
    private static bool IsPython(string engine) => engine is "PYTHONSCRIPT" or "PYTHON_SCRIPT";

    /// <summary>
    /// The contract string is compared trimmed and case-insensitively.
    /// </summary>
    private static bool IsPythonV2(WorkflowDefinitionStep step) =>
        string.Equals(Text(step, "python_contract").Trim(), "emds.python_task/v2", StringComparison.OrdinalIgnoreCase);

    /// <summary>A JSON string is unwrapped; other values give their text, so the number 5 reads as "5".</summary>
    private static string Text(WorkflowDefinitionStep step, string key) =>
        step.Config.TryGetValue(key, out var value) ? value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => string.Empty,
            JsonElement element => element.GetRawText(),
            _ => value.ToString() ?? string.Empty,
        } : string.Empty;

    /// <summary>
    /// The value as JSON: null when absent or blank, the parsed text when it is a string, and a
    /// default element (ValueKind Undefined) when the text is not JSON.
    /// </summary>
    private static JsonElement? Json(WorkflowDefinitionStep step, string key)
    {
        // An absent key or a null value means nothing is configured.
        if (!step.Config.TryGetValue(key, out var raw) || raw is null)
            return null;
        try
        {
            // Non-JsonElement values, such as dictionaries or lists, are serialised into an
            // element first.
            var element = raw is JsonElement json ? json : JsonSerializer.SerializeToElement(raw);
            // A string is parsed as JSON text, so "{\"a\":1}" gives an object and "abc" throws and
            // ends in the catch below.
            if (element.ValueKind == JsonValueKind.String)
                return IsBlank(element.GetString()) ? null : JsonSerializer.Deserialize<JsonElement>(element.GetString()!);
            return element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : element;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // A default JsonElement has ValueKind Undefined, which callers treat as neither object
            // nor array.
            return default(JsonElement);
        }
    }

    /// <summary>Plain (non-JSON) text read as a one-item list, so "a;b" counts as one line.</summary>
    private static JsonElement? TextAsJson(WorkflowDefinitionStep step, string key) =>
        IsBlank(Text(step, key)) ? null : JsonSerializer.SerializeToElement(new[] { Text(step, key) });

    /// <summary>A number written in the step itself, not a {{ variable }}; absent counts as 0, as in the executor.</summary>
    private static bool Literal(WorkflowDefinitionStep step, string key, out double value)
    {
        // The value is set even when false is returned, but callers then use none of the values.
        var text = Text(step, key);
        // Templated text is still coerced here, although the result is discarded below.
        value = OperatorEvaluator.CoerceFloat(text);
        return !text.Contains("{{", StringComparison.Ordinal);
    }

    /// <summary>Whether a path names a file at all; whether the file exists is checked where files can be read.</summary>
    private static bool NamesFile(string path)
    {
        // A templated path is only known at run time, so it is accepted as it stands.
        if (path.Contains("{{", StringComparison.Ordinal))
            return true;
        var trimmed = path.Trim();
        // For example "models/site.xml" passes, while "models/" or "C:\models\" have no file name
        // and text with invalid path characters also fails.
        return trimmed.IndexOfAny(Path.GetInvalidPathChars()) < 0
            && !trimmed.EndsWith('/') && !trimmed.EndsWith('\\')
            && Path.GetFileName(trimmed).Length > 0;
    }
}
