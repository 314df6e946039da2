/*
 * Computes, before any run, the table schema each enabled task in a workflow reads and produces,
 * starting from the assessment table. ResolveAsync walks the step tree depth first in authored
 * order. It carries a mutable ResolutionState holding the current previous-result schema, the
 * published named results, and the step records and diagnostics gathered so far. Each task takes
 * its input from that state, asks the schema service to describe its output, then updates the
 * state for later steps. Branches and loops run on cloned scopes whose traces are appended back
 * and whose outputs are reconciled by fingerprint.
 */
using System.Text.Json;
using Emds.Engines.Contracts;
using Emds.Engines.Schema;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>
/// End-to-end output schema for one authored step. Rows are design-time field
/// names, not workflow tokens and not runtime result rows.
/// </summary>
public sealed record PipelineStepSchemaResolution(
    string StepId,
    string StepName,
    string InputSource,
    EngineTableSchema Input,
    EngineTableSchema Output,
    IReadOnlyList<EngineSchemaDiagnostic> Diagnostics);

/// <summary>
/// Immutable design-time schema contract for a whole workflow.
/// </summary>
public sealed record PipelineSchemaResolution(
    IReadOnlyList<PipelineStepSchemaResolution> Steps,
    IReadOnlyDictionary<string, EngineTableSchema> NamedResults,
    IReadOnlyList<EngineSchemaDiagnostic> Diagnostics)
{
    /// <summary>
    /// Matches the step id ordinally and returns null when no step has it; with repeated ids the
    /// first one in walk order wins.
    /// </summary>
    public PipelineStepSchemaResolution? ForStep(string stepId) =>
        Steps.FirstOrDefault(s => string.Equals(s.StepId, stepId, StringComparison.Ordinal));
}

/// <summary>
/// Joins every tabular task's Input and Output schema across the complete
/// workflow graph. The resolver is intentionally engine-agnostic: it infers
/// contracts from authored workflow configuration and asks registered engines
/// to describe their output.
/// </summary>
public sealed class PipelineDesignTimeSchemaResolver
{
    private readonly IEngineTableSchemaService _schemas;

    /// <summary>
    /// A null service falls back to a default EngineTableSchemaService, so callers only pass one to
    /// substitute engine descriptions.
    /// </summary>
    public PipelineDesignTimeSchemaResolver(IEngineTableSchemaService? schemas = null)
    {
        _schemas = schemas ?? new EngineTableSchemaService();
    }

    public async Task<PipelineSchemaResolution> ResolveAsync(
        WorkflowDefinitionPayload payload,
        EngineTableSchema assessmentSchema,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(assessmentSchema);

        // Each call starts a fresh state, so nothing carries over between workflows; named results
        // are copied into a new case-insensitive dictionary, while steps and diagnostics keep the
        // order they were recorded in.
        var state = new ResolutionState(assessmentSchema);
        await WalkAsync(payload.Steps, state, ct).ConfigureAwait(false);
        return new PipelineSchemaResolution(
            state.Steps,
            new Dictionary<string, EngineTableSchema>(state.NamedResults, StringComparer.OrdinalIgnoreCase),
            state.Diagnostics);
    }

    private async Task WalkAsync(
        IEnumerable<WorkflowDefinitionStep> steps,
        ResolutionState state,
        CancellationToken ct)
    {
        foreach (var step in steps)
        {
            ct.ThrowIfCancellationRequested();
            // A disabled step is skipped together with all its children and else children.
            if (!step.Enabled) continue;

            var type = (step.StepType ?? string.Empty).Trim().ToLowerInvariant();
            if (type == "task")
            {
                await ResolveTaskAsync(step, state, ct).ConfigureAwait(false);
                // Children of a task are walked after it in the same scope, so they see its output
                // as previous result and can read the names it publishes.
                if (step.Children.Count > 0)
                    await WalkAsync(step.Children, state, ct).ConfigureAwait(false);
                continue;
            }

            if (type is "if_else" or "try_catch")
            {
                await WalkBranchesAsync(step, state, ct).ConfigureAwait(false);
                continue;
            }

            if (type == "for_loop")
            {
                // The loop body is walked once on a cloned scope; because the clone starts with
                // the parent's previous schema, an empty body leaves that value unchanged.
                var loopState = state.CloneScope();
                await WalkAsync(step.Children, loopState, ct).ConfigureAwait(false);
                state.AbsorbTrace(loopState);
                if (loopState.Previous is not null)
                {
                    state.Previous = loopState.Previous;
                    if (loopState.Previous.Confidence == EngineTableSchemaConfidence.Parameterized)
                    {
                        state.Diagnostics.Add(new EngineSchemaDiagnostic(
                            "LOOP_SCHEMA_PARAMETERIZED",
                            $"Loop '{DisplayName(step)}' produces a runtime-parameterized table; downstream mappings must be revalidated when loop output names change.",
                            "warning"));
                    }
                }
                // Passing loopState as both sides makes every key match itself by reference, so
                // all names visible after the body, including ones first published inside it, are
                // copied to the outer scope.
                MergeNamedResults(state, loopState, loopState);
                continue;
            }

            // Positional container types such as legacy Root are transparent with
            // respect to table schema.
            if (step.Children.Count > 0)
                await WalkAsync(step.Children, state, ct).ConfigureAwait(false);
            // Both child lists of such containers run in sequence on the outer state, unlike
            // if_else where each list gets its own scope.
            if (step.ElseChildren.Count > 0)
                await WalkAsync(step.ElseChildren, state, ct).ConfigureAwait(false);
        }
    }

    private async Task ResolveTaskAsync(WorkflowDefinitionStep step, ResolutionState state, CancellationToken ct)
    {
        var source = ReadString(step, "input_source");
        // A missing or blank input_source defaults to the assessment table; matching trims and
        // ignores case, but the untrimmed text is what the step record keeps.
        if (string.IsNullOrWhiteSpace(source)) source = "assessment";

        var localDiagnostics = new List<EngineSchemaDiagnostic>();
        var input = source.Trim().ToLowerInvariant() switch
        {
            "assessment" => state.Assessment,
            "previous_result" => state.Previous ?? UnknownInput(
                "PREVIOUS_RESULT_UNRESOLVED",
                $"Task '{DisplayName(step)}' requests Previous Result, but no earlier tabular task is available."),
            "named_result" => ResolveNamedInput(step, state),
            _ => UnknownInput("INPUT_SOURCE_UNKNOWN", $"Task '{DisplayName(step)}' uses unsupported input source '{source}'.")
        };
        // Only error-severity input diagnostics are carried onto this step, so an unresolved input
        // error repeats on every task that consumes it, while input warnings do not.
        localDiagnostics.AddRange(input.Diagnostics.Where(d => d.Severity == "error"));

        var engineType = ReadString(step, "engine_type");
        var output = await _schemas.DescribeAsync(
            new EngineSchemaRequest(engineType, input, step.Config, step.Id),
            ct).ConfigureAwait(false);
        localDiagnostics.AddRange(output.Diagnostics);

        state.Steps.Add(new PipelineStepSchemaResolution(
            step.Id, DisplayName(step), source, input, output, localDiagnostics));
        state.Diagnostics.AddRange(localDiagnostics);
        // Previous is replaced even when the engine cannot describe the output, so the next
        // previous_result task inherits that schema rather than an older one.
        state.Previous = output;

        var publish = ReadString(step, "store_result_as");
        if (!string.IsNullOrWhiteSpace(publish))
            state.NamedResults[publish.Trim()] = output;

        // When collect_rows_into names the same variable as store_result_as, this later assignment
        // wins and the stamped schema replaces the plain one.
        var collect = ReadString(step, "collect_rows_into");
        if (!string.IsNullOrWhiteSpace(collect))
        {
            state.NamedResults[collect.Trim()] = AddCollectionStampColumns(output, step);
        }
    }

    private async Task WalkBranchesAsync(WorkflowDefinitionStep step, ResolutionState state, CancellationToken ct)
    {
        // Both branches start from identical copies of the current scope, so a name published
        // before the branch is present on both sides when merging.
        var thenState = state.CloneScope();
        var elseState = state.CloneScope();
        await WalkAsync(step.Children, thenState, ct).ConfigureAwait(false);
        await WalkAsync(step.ElseChildren, elseState, ct).ConfigureAwait(false);
        // Then-branch records are appended before else-branch records.
        state.AbsorbTrace(thenState);
        state.AbsorbTrace(elseState);

        // Downstream `previous_result` is only authoritative when every branch
        // exits through the same table contract. Named-result consumers remain
        // unambiguous because shared names still require identical schemas.
        if (SameSchema(thenState.Previous, elseState.Previous))
        {
            state.Previous = thenState.Previous;
        }
        else
        {
            // Two null previous schemas count as the same through ReferenceEquals, leaving
            // Previous null instead of reaching this error.
            state.Previous = UnknownInput(
                "BRANCH_SCHEMA_AMBIGUOUS",
                $"Branches of '{DisplayName(step)}' do not produce the same table contract. " +
                "Select a named result with a common schema or reconcile the branches before mapping downstream fields.");
            state.Diagnostics.AddRange(state.Previous.Diagnostics);
        }

        // Names published in only one branch are dropped from the outer scope, since merging keeps
        // only keys present on both sides.
        MergeNamedResults(state, thenState, elseState);
    }

    private static EngineTableSchema ResolveNamedInput(WorkflowDefinitionStep step, ResolutionState state)
    {
        // Lookup trims the name and ignores case, matching how store_result_as and
        // collect_rows_into keys are stored.
        var name = ReadString(step, "named_result_variable").Trim();
        if (name.Length > 0 && state.NamedResults.TryGetValue(name, out var schema))
            return schema;
        var diagnostic = new EngineSchemaDiagnostic(
            "NAMED_RESULT_UNRESOLVED",
            name.Length == 0
                ? $"Task '{DisplayName(step)}' requests a Named Result but has no variable name."
                : $"Task '{DisplayName(step)}' requests named result '{name}', but no earlier tabular task publishes it.",
            "error");
        return UnknownInput(diagnostic.Code, diagnostic.Message);
    }

    private static EngineTableSchema AddCollectionStampColumns(
        EngineTableSchema output,
        WorkflowDefinitionStep step)
    {
        var stamps = ReadList(step, "collect_stamp_variables");
        // With no stamps the engine schema is returned unchanged, keeping its confidence and
        // fingerprint.
        if (stamps.Count == 0) return output;

        var columns = output.Columns.ToList();
        var existing = columns.Select(c => c.PhysicalName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var stamp in stamps)
        {
            // A stamp matching an existing column name, ignoring case, is skipped, as is a repeat
            // within the list.
            if (!existing.Add(stamp)) continue;
            // Each stamp goes to the front, so stamps end in reverse order before the engine
            // columns: stamps [a, b] over columns [x] give [b, a, x].
            columns.Insert(0, new EngineSchemaColumn(
                stamp, stamp, typeof(object), true, "collection_stamp", "workflow"));
        }

        // The schema is marked Parameterized even if every stamp was skipped.
        var result = output with
        {
            Columns = columns,
            Confidence = EngineTableSchemaConfidence.Parameterized
        };
        // The fingerprint is recomputed from the changed record, since the with expression copies
        // the old one.
        return result with { Fingerprint = EngineTableSchemaService.Fingerprint(result) };
    }

    private static void MergeNamedResults(ResolutionState target, ResolutionState left, ResolutionState right)
    {
        // Only keys present in both scopes are examined; a conflicting key is overwritten in the
        // target rather than removed.
        foreach (var key in left.NamedResults.Keys.Intersect(right.NamedResults.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var l = left.NamedResults[key];
            var r = right.NamedResults[key];
            if (SameSchema(l, r))
            {
                target.NamedResults[key] = l;
            }
            else
            {
                target.Diagnostics.Add(new EngineSchemaDiagnostic(
                    "NAMED_RESULT_BRANCH_AMBIGUOUS",
                    $"Named result '{key}' has different schemas across branches and cannot safely populate downstream mappings.",
                    "warning"));
                // The stored Unknown schema carries its own error diagnostic, so a task that later
                // reads this name gets an error on top of this warning.
                target.NamedResults[key] = UnknownInput(
                    "NAMED_RESULT_BRANCH_AMBIGUOUS",
                    $"Named result '{key}' has different schemas across branches and cannot safely populate downstream mappings.");
            }
        }
    }

    /// <summary>
    /// Identity is checked first, so two nulls or one shared instance match; otherwise both
    /// fingerprints must be equal and non-empty, so schemas without a fingerprint match only
    /// themselves.
    /// </summary>
    private static bool SameSchema(EngineTableSchema? left, EngineTableSchema? right) =>
        ReferenceEquals(left, right) ||
        (left is not null && right is not null &&
         left.Fingerprint.Length > 0 && string.Equals(left.Fingerprint, right.Fingerprint, StringComparison.Ordinal));

    private static EngineTableSchema UnknownInput(string code, string message)
    {
        var schema = new EngineTableSchema
        {
            Confidence = EngineTableSchemaConfidence.Unknown,
            Diagnostics = new[] { new EngineSchemaDiagnostic(code, message, "error") }
        };
        return schema with { Fingerprint = EngineTableSchemaService.Fingerprint(schema) };
    }

    private static string DisplayName(WorkflowDefinitionStep step) => string.IsNullOrWhiteSpace(step.Name) ? step.Id : step.Name;

    private static string ReadString(WorkflowDefinitionStep step, string key)
    {
        // A missing or null entry gives an empty string; a JsonElement string is unwrapped, while
        // any other value, including a non-string JsonElement, falls back to ToString.
        if (!step.Config.TryGetValue(key, out var v) || v is null) return string.Empty;
        if (v is string s) return s;
        if (v is JsonElement e && e.ValueKind == JsonValueKind.String) return e.GetString() ?? string.Empty;
        return v.ToString() ?? string.Empty;
    }

    private static IReadOnlyList<string> ReadList(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var v) || v is null) return Array.Empty<string>();
        // Array elements become text through ToString with empty ones dropped; a non-array value
        // is split on commas, semicolons and spaces, so "run_id; batch" yields run_id and batch.
        if (v is JsonElement { ValueKind: JsonValueKind.Array } e)
            return e.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0).ToList();
        if (v is IEnumerable<string> enumerable) return enumerable.ToList();
        return v.ToString()!.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// CloneScope copies Previous and the named-result entries but starts with empty Steps and
    /// Diagnostics, which AbsorbTrace later appends to the parent.
    /// </summary>
    private sealed class ResolutionState
    {
        public ResolutionState(EngineTableSchema assessment) => Assessment = assessment;
        public EngineTableSchema Assessment { get; }
        public EngineTableSchema? Previous { get; set; }
        /// <summary>
        /// Lookups ignore case, so "Totals" and "totals" address the same named result.
        /// </summary>
        public Dictionary<string, EngineTableSchema> NamedResults { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<PipelineStepSchemaResolution> Steps { get; } = new();
        public List<EngineSchemaDiagnostic> Diagnostics { get; } = new();

        public ResolutionState CloneScope()
        {
            var clone = new ResolutionState(Assessment) { Previous = Previous };
            foreach (var pair in NamedResults)
                clone.NamedResults[pair.Key] = pair.Value;
            return clone;
        }

        public void AbsorbTrace(ResolutionState child)
        {
            Steps.AddRange(child.Steps);
            Diagnostics.AddRange(child.Diagnostics);
        }
    }
}
