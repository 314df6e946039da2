/*
 * Runs a tree of workflow steps against one shared variable dictionary held in a
 * WorkflowExecutionResult, and records StepEvents as it goes. ExecuteAsync and ExecuteResumedAsync
 * both enter ExecuteCoreAsync, which seeds the variables and hands the top-level list to
 * ExecuteStepsAsync. ExecuteStepsAsync dispatches each step by its type. Container steps (task
 * children, loops, if/else, try/catch) call back into ExecuteStepsAsync one nesting level deeper.
 * Task steps go to the injected runner, and their outputs are published as variables, artifacts
 * and optional accumulated rows, while loops can be checkpointed per iteration through an optional
 * observer and resumed from a recorded iteration.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Emds.Workflow.Steps;

namespace Emds.Workflow.Execution;

/// <summary>Executes a workflow definition: walks steps, evaluates variables, and delegates task steps to a runner.</summary>
public sealed class WorkflowDefinitionExecutor
{
    /// <summary>
    /// The top-level list runs at depth 0 and each container adds one level, so a list 16 levels
    /// below the top still runs, and the 17th level throws before any of its steps start.
    /// </summary>
    public const int MaxNestingDepth = 16;

    private readonly IWorkflowTaskRunner _taskRunner;
    /// <summary>
    /// When null, no loop is observed: iterations run without checkpoint callbacks, and
    /// continue_on_error is allowed on loops.
    /// </summary>
    private readonly IWorkflowIterationObserver? _iterationObserver;
    /// <summary>
    /// Holds "stepId:variable" keys for stamp warnings already issued. As an instance field it
    /// spans every run of this executor, so each pair warns at most once per executor, not once per
    /// run.
    /// </summary>
    private readonly HashSet<string> _warnedStamps = [];

    public WorkflowDefinitionExecutor(
        IWorkflowTaskRunner taskRunner,
        IWorkflowIterationObserver? iterationObserver = null)
    {
        _taskRunner = taskRunner;
        _iterationObserver = iterationObserver;
    }

    /// <summary>
    /// Starts from the first step; any failure other than cancellation comes back in the result
    /// rather than being thrown.
    /// </summary>
    public async Task<WorkflowExecutionResult> ExecuteAsync(
        WorkflowDefinitionPayload payload,
        IReadOnlyDictionary<string, object?>? initialVariables = null,
        CancellationToken ct = default)
    {
        return await ExecuteCoreAsync(payload, initialVariables, resume: null, ct).ConfigureAwait(false);
    }

    public async Task<WorkflowExecutionResult> ExecuteResumedAsync(
        WorkflowDefinitionPayload payload,
        WorkflowExecutionResumeOptions resume,
        IReadOnlyDictionary<string, object?>? initialVariables = null,
        CancellationToken ct = default)
    {
        // Invalid resume options throw to the caller here, before any result exists, instead of
        // becoming a failed result.
        ArgumentNullException.ThrowIfNull(resume);
        resume.Validate();
        return await ExecuteCoreAsync(payload, initialVariables, resume, ct).ConfigureAwait(false);
    }

    private async Task<WorkflowExecutionResult> ExecuteCoreAsync(
        WorkflowDefinitionPayload payload,
        IReadOnlyDictionary<string, object?>? initialVariables,
        WorkflowExecutionResumeOptions? resume,
        CancellationToken ct)
    {
        var result = new WorkflowExecutionResult();
        var resumeCursor = resume is null ? null : new ResumeCursor(resume);
        if (resume is not null)
        {
            result.SourceCheckpointId = resume.SourceCheckpointId;
            result.ResumeStartIterationIndex = resume.NextIterationIndex;
            // Every iteration before NextIterationIndex counts as reused, e.g. resuming at index 3
            // reports 3 reused iterations and starts at the fourth.
            result.ReusedIterationCount = resume.NextIterationIndex;
        }
        // Caller variables are written first and win, because payload inputs use TryAdd and only
        // supply a default for a name the caller didn't pass.
        if (initialVariables is not null)
        {
            foreach (var kvp in initialVariables)
                result.Variables[kvp.Key] = kvp.Value;
        }
        foreach (var kvp in payload.Inputs)
            result.Variables.TryAdd(kvp.Key, kvp.Value);

        try
        {
            await ExecuteStepsAsync(payload.Steps, result, depth: 0, resumeCursor, ct);
            // Applied is set only when a loop step with the target id begins; if the walk never
            // reached one, this throws and the catch below reports the run as failed.
            if (resumeCursor is { Applied: false })
                throw new InvalidOperationException($"Resume target loop '{resumeCursor.Options.LoopStepId}' was not found in the workflow definition.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation escapes to the caller; every other exception, including nesting, resume
            // and checkpoint boundary errors, becomes Success = false with its message.
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    private async Task ExecuteStepsAsync(
        IEnumerable<WorkflowDefinitionStep> steps,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct,
        Action? beforeEachStep = null)
    {
        if (depth > MaxNestingDepth)
            throw new InvalidOperationException($"Workflow nesting exceeded {MaxNestingDepth} levels.");

        foreach (var step in steps)
        {
            ct.ThrowIfCancellationRequested();

            // While resuming, top-level steps before the target loop are recorded as reused and
            // not run. Only top-level ids are compared, so if the target loop is nested, its
            // top-level ancestor is skipped here, Applied stays false, and the run fails with the
            // not-found message. After the loop starts, later top-level steps run normally.
            if (depth == 0 && resume is { Applied: false } &&
                !string.Equals(step.Id, resume.Options.LoopStepId, StringComparison.Ordinal))
            {
                result.Events.Add(new StepEvent(
                    step.Id, step.Name, step.StepType,
                    StepEventStatus.Skipped, "reused from checkpoint", DateTime.UtcNow));
                continue;
            }

            // A disabled step gets one Skipped event and no Started event.
            if (!step.Enabled)
            {
                result.Events.Add(new StepEvent(
                    step.Id, step.Name, step.StepType,
                    StepEventStatus.Skipped, "disabled", DateTime.UtcNow));
                continue;
            }

            result.Events.Add(new StepEvent(step.Id, step.Name, step.StepType, StepEventStatus.Started, null, DateTime.UtcNow));

            try
            {
                // Runs after Started is recorded and inside the try; for task children it resets
                // the previous-output variables, and a throw from it is handled as a step failure.
                beforeEachStep?.Invoke();
                // Containers get depth + 1 and pass it unchanged to their own ExecuteStepsAsync
                // call, so each nesting level adds exactly one.
                await DispatchAsync(step, result, depth + 1, resume, ct);
                result.Events.Add(new StepEvent(
                    step.Id, step.Name, step.StepType, StepEventStatus.Succeeded, null, DateTime.UtcNow));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (WorkflowIterationBoundaryException boundary)
            {
                result.Events.Add(new StepEvent(
                    step.Id, step.Name, step.StepType,
                    StepEventStatus.Failed, boundary.Message, DateTime.UtcNow));
                // Boundary failures propagate even when ContinueOnError is set, so an enclosing
                // step cannot hide a failed or unrecorded iteration.
                throw;
            }
            catch (Exception ex)
            {
                // The failure becomes a Warning event and the next sibling runs; variables the
                // step changed before it failed are kept.
                if (step.ContinueOnError)
                {
                    result.Events.Add(new StepEvent(
                        step.Id, step.Name, step.StepType,
                        StepEventStatus.Warning, ex.Message, DateTime.UtcNow));
                    continue;
                }
                result.Events.Add(new StepEvent(
                    step.Id, step.Name, step.StepType,
                    StepEventStatus.Failed, ex.Message, DateTime.UtcNow));
                throw;
            }
        }
    }

    private async Task DispatchAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct)
    {
        // Wire values that map to none of these cases throw as unknown.
        switch (StepTypeJson.FromWire(step.StepType))
        {
            case StepType.Task:
                await ExecuteTaskAsync(step, result, depth, resume, ct);
                break;
            case StepType.SetVariable:
                ExecuteSetVariable(step, result);
                break;
            case StepType.ForLoop:
                await ExecuteForLoopAsync(step, result, depth, resume, ct);
                break;
            case StepType.IfElse:
                await ExecuteIfElseAsync(step, result, depth, resume, ct);
                break;
            case StepType.Log:
                ExecuteLog(step, result);
                break;
            case StepType.TryCatch:
                await ExecuteTryCatchAsync(step, result, depth, resume, ct);
                break;
            case StepType.RasterAlgebra:
                throw new NotSupportedException($"RASTER_ALGEBRA step '{step.Name}' is not supported by the ArcGIS Pro executor yet.");
            default:
                throw new InvalidOperationException($"Unknown step_type: {step.StepType}");
        }
    }

    private async Task ExecuteTaskAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct)
    {
        // Only presence is checked, on the raw config before variable resolution.
        if (string.IsNullOrEmpty(ConfigString(step, "engine_type")))
            throw new InvalidOperationException($"TASK step '{step.Name}' is missing required config 'engine_type'.");
        // Config is resolved just before the call, so a task inside a loop sees that iteration's
        // loop variable.
        var runtimeStep = BuildRuntimeTaskStep(step, result.Variables);

        var taskResult = await _taskRunner.RunTaskAsync(runtimeStep, result.Variables, ct);
        var outcome = taskResult as WorkflowTaskOutcome;
        // For an outcome without LegacyResult, the outcome object itself is stored as
        // last_task_result and under store_result_as.
        var legacyResult = outcome?.LegacyResult ?? taskResult;
        result.Variables["last_task_result"] = legacyResult;
        result.Variables["last_task_id"] = step.Id;
        // If no table is found, the previous-table variable keeps the value an earlier task set
        // rather than being cleared.
        var outputTable = outcome?.EffectiveOutput ?? ExtractOutputTable(legacyResult);
        if (outputTable is not null)
            result.Variables["__previous_step_output_table__"] = outputTable;

        var storeAs = ConfigString(step, "store_result_as");
        if (!string.IsNullOrEmpty(storeAs))
            result.Variables[storeAs!] = legacyResult;

        if (outcome is not null)
        {
            foreach (var output in outcome.ArtifactOutputs)
            {
                // Rebinding a store_as name to the same ArtifactId is accepted and a different id
                // throws. The reference is kept both in Artifacts and in the prefixed
                // "__artifact_reference__:" variable.
                if (string.IsNullOrWhiteSpace(output.StoreAs))
                    throw new InvalidOperationException($"Typed artifact output '{output.Port}' is missing store_as.");
                if (result.Artifacts.TryGetValue(output.StoreAs, out var existing) &&
                    existing.ArtifactId != output.Reference.ArtifactId)
                    throw new InvalidOperationException($"Artifact variable '{output.StoreAs}' is already bound.");
                result.Artifacts[output.StoreAs] = output.Reference;
                result.Variables[ArtifactReferenceVariable(output.StoreAs)] = output.Reference;
            }
            // The first output on one of these five ports (case-insensitive) becomes the
            // previous-step artifact; if none matches, the earlier value stays.
            var forwarded = outcome.ArtifactOutputs.FirstOrDefault(entry =>
                string.Equals(entry.Port, "next_input", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Port, "netweaver_output", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Port, "effective_output", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Port, "cdp_output", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Port, "engine_output", StringComparison.OrdinalIgnoreCase));
            if (forwarded is not null)
            {
                result.Variables["__previous_step_output_artifact__"] = forwarded.Reference;
            }
        }

        // Falls back to the legacy result so that CollectRowsIfConfigured can run its own table
        // extraction on it.
        CollectRowsIfConfigured(step, result, outputTable ?? legacyResult);

        if (step.Children.Count > 0)
        {
            // The snapshot is taken after this task has published its outputs, so each child sees
            // this task, not its preceding sibling, as the previous step. Nothing restores after
            // the last child, so later steps see that child's outputs.
            var parentSlots = PreviousOutputSlots.Capture(result.Variables);
            await ExecuteStepsAsync(
                step.Children,
                result,
                depth,
                resume,
                ct,
                () => parentSlots.Restore(result.Variables));
        }
    }

    private static bool CarriesOutputTable(object? value) => ExtractOutputTable(value) is not null;

    /// <summary>
    /// Lookup order: the outcome's EffectiveOutput and then EngineOutput, a DataTable itself, or a
    /// public instance property named Output, used only if it holds a DataTable.
    /// </summary>
    private static DataTable? ExtractOutputTable(object? value)
    {
        if (value is null) return null;
        if (value is WorkflowTaskOutcome outcome)
            return outcome.EffectiveOutput ?? outcome.EngineOutput;
        if (value is DataTable dt) return dt;
        var output = value.GetType().GetProperty("Output", BindingFlags.Instance | BindingFlags.Public)?.GetValue(value);
        return output as DataTable;
    }

    private static string ArtifactReferenceVariable(string name) => "__artifact_reference__:" + name;

    /// <summary>
    /// When the task step names a <c>collect_rows_into</c> variable, appends this
    /// invocation's output rows to the named accumulating <see cref="DataTable"/>
    /// (creating it on the first invocation), optionally stamping per-iteration
    /// workflow variables onto each row via <c>collect_stamp_variables</c>. A stamp
    /// column's type is taken from the configured variable's runtime value on the
    /// first iteration; later iterations whose value can't coerce into that column
    /// type are stored as null with a single warning per <c>(step, variable)</c> pair.
    /// Non-output results are skipped; a failed shape/column merge is reported as a
    /// warning event rather than failing the run.
    /// </summary>
    private void CollectRowsIfConfigured(WorkflowDefinitionStep step, WorkflowExecutionResult result, object? taskResult)
    {
        var targetName = ConfigString(step, "collect_rows_into")?.Trim();
        if (string.IsNullOrEmpty(targetName) || taskResult is null) return;

        var rows = ExtractOutputTable(taskResult);

        if (rows is null) return; // non-output result — nothing safe to collect

        try
        {
            // Accumulators live on the result and are keyed by name, so every iteration of a step,
            // and any other step naming the same variable, appends to one table.
            if (!result.CollectionAccumulators.TryGetValue(targetName, out var accumulator))
            {
                accumulator = new DataTable(targetName);
                result.CollectionAccumulators[targetName] = accumulator;
            }
            // Rebinding on each call restores the accumulator under this name even if another step
            // overwrote the variable in between.
            result.Variables[targetName] = accumulator;

            var stampNames = ReadStampVariableNames(step);
            // Stamp columns are created before output columns, so on the first call they lead the
            // table. Their type comes from the variable's value at that moment, and a variable not
            // yet set gives a string column.
            foreach (var varName in stampNames)
            {
                if (!accumulator.Columns.Contains(varName))
                {
                    result.Variables.TryGetValue(varName, out var firstValue);
                    accumulator.Columns.Add(varName, StampColumnType(firstValue));
                }
            }
            // Output columns merge by name. A new name is added with its source type, and rows
            // appended earlier hold DBNull in it. An existing column keeps its first type, and
            // values are converted into it.
            foreach (DataColumn column in rows.Columns)
            {
                if (!accumulator.Columns.Contains(column.ColumnName))
                    accumulator.Columns.Add(column.ColumnName, column.DataType);
            }

            foreach (DataRow source in rows.Rows)
            {
                var newRow = accumulator.NewRow();
                foreach (var varName in stampNames)
                {
                    result.Variables.TryGetValue(varName, out var rawValue);
                    var column = accumulator.Columns[varName];
                    var coerced = CoerceForColumn(rawValue, column);
                    // Only a value that was present but could not be converted warns; a missing or
                    // null variable becomes DBNull silently. The HashSet.Add result limits the
                    // message to the first failure per step and variable.
                    if (coerced is DBNull && rawValue is not null && _warnedStamps.Add(step.Id + ":" + varName))
                    {
                        result.Events.Add(new StepEvent(
                            step.Id, step.Name, step.StepType, StepEventStatus.Warning,
                            $"collect_stamp_variables: value '{rawValue}' for '{varName}' does not fit the {column.DataType.Name} column typed on the first iteration; stored as null.",
                            DateTime.UtcNow));
                    }
                    newRow[varName] = coerced;
                }
                // Outputs are written after stamps, so when an output column shares a stamp
                // variable's name, the row keeps the output value.
                foreach (DataColumn column in rows.Columns)
                {
                    var target = accumulator.Columns[column.ColumnName];
                    var value = source.IsNull(column) ? null : source[column];
                    newRow[column.ColumnName] = CoerceForColumn(value, target);
                }
                accumulator.Rows.Add(newRow);
            }
        }
        catch (Exception ex)
        {
            // A failure is downgraded to a warning even part way through, and rows added before it
            // stay in the accumulator.
            result.Events.Add(new StepEvent(
                step.Id, step.Name, step.StepType, StepEventStatus.Warning,
                $"collect_rows_into '{targetName}' failed: {ex.Message}",
                DateTime.UtcNow));
        }
    }

    private static IReadOnlyList<string> ReadStampVariableNames(WorkflowDefinitionStep step)
    {
        var raw = ConfigGet(step, "collect_stamp_variables");
        // A string is split on commas, semicolons and spaces, e.g. "year; region,site" gives year,
        // region, site. A list, as from a JSON array, uses each item's trimmed text and drops
        // blanks. Any other value gives no stamps.
        return raw switch
        {
            null => Array.Empty<string>(),
            string s => s.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            IEnumerable<object?> items => items
                .Select(o => o?.ToString()?.Trim() ?? string.Empty)
                .Where(s => s.Length > 0)
                .ToList(),
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Integers widen to long and floating or decimal values to double, so later values of another
    /// numeric width still fit. A JsonElement is typed by its kind, and null or anything else gives
    /// string.
    /// </summary>
    private static Type StampColumnType(object? value) => value switch
    {
        bool => typeof(bool),
        byte or sbyte or short or ushort or int or uint or long => typeof(long),
        float or double or decimal => typeof(double),
        DateTime => typeof(DateTime),
        JsonElement element => element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt64(out _) ? typeof(long) : typeof(double),
            JsonValueKind.True or JsonValueKind.False => typeof(bool),
            _ => typeof(string),
        },
        _ => typeof(string),
    };

    private static object CoerceForColumn(object? value, DataColumn column)
    {
        // JsonElement values are unwrapped first so the type test and conversion below see CLR
        // values.
        if (value is JsonElement element)
        {
            value = element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => element.ToString(),
            };
        }
        if (value is null) return DBNull.Value;
        // A value already of the column type is stored as is. Otherwise invariant-culture
        // conversion applies, e.g. "2021" into a long column gives 2021L and 3.7 gives 4.
        if (column.DataType.IsInstanceOfType(value)) return value;
        try
        {
            return Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            // Unconvertible values become text in a string column and DBNull elsewhere, e.g. "abc"
            // into a long column. Other exception types reach the caller's catch.
            return column.DataType == typeof(string)
                ? (Convert.ToString(value, CultureInfo.InvariantCulture) ?? (object)DBNull.Value)
                : (object)DBNull.Value;
        }
    }

    /// <summary>
    /// Every variable name a payload's steps have configured for
    /// <c>collect_rows_into</c>, depth-first across the whole payload.
    /// </summary>
    public static IReadOnlyList<string> FindCollectionVariableNames(WorkflowDefinitionPayload payload)
    {
        // Names keep first-seen order without duplicates; a step's own name comes before those in
        // its children and then its else branch.
        var names = new List<string>();
        void Walk(IEnumerable<WorkflowDefinitionStep> steps)
        {
            foreach (var step in steps)
            {
                var name = ConfigString(step, "collect_rows_into")?.Trim();
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                    names.Add(name);
                Walk(step.Children);
                Walk(step.ElseChildren);
            }
        }
        Walk(payload.Steps);
        return names;
    }

    private static WorkflowDefinitionStep BuildRuntimeTaskStep(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables)
    {
        // input_table_json, matched case-insensitively, passes through unresolved; every other
        // value is resolved deep against the current variables.
        var runtimeConfig = new Dictionary<string, object?>(step.Config.Count);
        foreach (var (key, value) in step.Config)
            runtimeConfig[key] = string.Equals(key, "input_table_json", StringComparison.OrdinalIgnoreCase)
                ? value
                : VariableResolver.ResolveDeep(value, variables);

        // Only the listed fields are copied; Children and ElseChildren are not set here, so the
        // runner gets the task without its nested steps.
        return new WorkflowDefinitionStep
        {
            Id = step.Id,
            Name = VariableResolver.ResolveString(step.Name, variables),
            Description = step.Description,
            StepType = step.StepType,
            Enabled = step.Enabled,
            ContinueOnError = step.ContinueOnError,
            Config = runtimeConfig,
        };
    }

    /// <summary>
    /// Holds the four variables that describe the previous step, so that task children can be reset
    /// to their parent's view.
    /// </summary>
    private sealed class PreviousOutputSlots
    {
        private static readonly string[] Keys =
        {
            "__previous_step_output_table__",
            "__previous_step_output_artifact__",
            "last_task_result",
            "last_task_id",
        };
        private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

        public static PreviousOutputSlots Capture(IReadOnlyDictionary<string, object?> variables)
        {
            var slots = new PreviousOutputSlots();
            foreach (var key in Keys)
            {
                if (variables.TryGetValue(key, out var value))
                    slots._values[key] = value;
            }
            return slots;
        }

        public void Restore(IDictionary<string, object?> variables)
        {
            foreach (var key in Keys)
            {
                if (_values.TryGetValue(key, out var value))
                    variables[key] = value;
                else
                    variables.Remove(key);
            }
        }
    }

    /// <summary>
    /// One instance serves the whole walk. Applied flips once, when the target loop starts, which
    /// ends top-level skipping and makes a second loop with that id an error.
    /// </summary>
    private sealed class ResumeCursor
    {
        public ResumeCursor(WorkflowExecutionResumeOptions options)
        {
            Options = options;
        }

        public WorkflowExecutionResumeOptions Options { get; }

        public bool Applied { get; set; }
    }

    private void ExecuteSetVariable(WorkflowDefinitionStep step, WorkflowExecutionResult result)
    {
        var name = ConfigString(step, "variable_name");
        // A missing key gives null here, so an absent or empty name fails the step.
        if (string.IsNullOrEmpty(name))
            throw new InvalidOperationException($"SET_VARIABLE step '{step.Name}' missing 'variable_name'.");
        var value = VariableResolver.Resolve(ConfigGet(step, "value"), result.Variables);
        // A "workflow_input" scope keeps a value the caller already injected
        // instead of overwriting it with the step's default.
        if ((ConfigString(step, "scope") ?? "local") == "workflow_input" && result.Variables.ContainsKey(name))
            return;
        // Any other scope, including none or a differently cased "workflow_input", overwrites the
        // variable.
        result.Variables[name] = value;
    }

    private async Task ExecuteForLoopAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct)
    {
        // Any loop_type other than "each" runs as a range.
        var loopType = ConfigString(step, "loop_type") ?? "range";
        var varName = ConfigString(step, "variable_name") ?? "loop_index";
        // This is non-zero only for the resume target loop, where it is the zero-based ordinal of
        // the first iteration to run.
        var resumeFrom = ResolveResumeStart(step, resume);
        var observed = _iterationObserver?.Observes(step.Id) == true;
        // A checkpointed loop must stop on failure; the boundary exception also bypasses
        // ContinueOnError in ExecuteStepsAsync, so the run ends.
        if (observed && step.ContinueOnError)
            throw new WorkflowIterationBoundaryException(
                "A checkpointed loop cannot use continue_on_error.",
                new InvalidOperationException("Use stop_partial so completed iteration checkpoints remain truthful."));

        if (loopType == "each")
        {
            var list = VariableResolver.Resolve(ConfigGet(step, "list_value"), result.Variables);
            // Null gives zero iterations, and a single scalar gives one; see NormalizeList.
            var items = NormalizeList(list);
            var indexVar = ConfigString(step, "index_variable_name");
            for (var i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Skipped iterations set no variables and make no observer call; the loop variable
                // is first assigned at the resume index.
                if (i < resumeFrom) continue;
                result.Variables[varName] = items[i];
                if (!string.IsNullOrEmpty(indexVar))
                    result.Variables[indexVar] = i;
                await ExecuteIterationAsync(step, i, items[i], result, depth, resume, observed, ct);
            }
            ValidateResumeWithinLoop(step, resumeFrom, items.Count);
            return;
        }

        // Range: `end` is inclusive.
        var start = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "start"), result.Variables));
        // Values are coerced to float and then truncated by the int cast, so 2.9 becomes 2.
        var end = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "end"), result.Variables));
        var loopStep = (int)OperatorEvaluator.CoerceFloat(VariableResolver.Resolve(ConfigGet(step, "step"), result.Variables));
        // A zero step would never advance.
        if (loopStep == 0) throw new InvalidOperationException("FOR_LOOP step cannot be 0.");
        // The bound lies one past end in the direction of travel. Start 1, end 5, step 2 gives
        // bound 6 and values 1, 3, 5. Start 5, end 1, step -2 gives bound 0 and values 5, 3, 1. A
        // start already past end runs nothing.
        var inclusiveEnd = end + (loopStep > 0 ? 1 : -1);
        // The ordinal counts iterations from zero, whatever the loop values are, and resume and
        // the observer use it.
        var ordinal = 0;
        for (var i = start; loopStep > 0 ? i < inclusiveEnd : i > inclusiveEnd; i += loopStep)
        {
            ct.ThrowIfCancellationRequested();
            if (ordinal < resumeFrom) { ordinal++; continue; }
            result.Variables[varName] = i;
            await ExecuteIterationAsync(step, ordinal, i, result, depth, resume, observed, ct);
            ordinal++;
        }
        // With three iterations, resume indexes 1 and 2 pass and 3 fails; a resume index of 0 is
        // never checked, so an empty loop is fine.
        ValidateResumeWithinLoop(step, resumeFrom, ordinal);
    }

    private async Task ExecuteIterationAsync(
        WorkflowDefinitionStep loop,
        int iterationIndex,
        object? iterationValue,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        bool observed,
        CancellationToken ct)
    {
        // These are set before the snapshot so the context includes them. A nested loop overwrites
        // them, and they keep the inner loop's values after it ends until the next outer
        // iteration.
        result.Variables[WorkflowIterationVariables.LoopStepId] = loop.Id;
        result.Variables[WorkflowIterationVariables.IterationIndex] = iterationIndex;
        // The context gets a case-insensitive copy taken at iteration start, so changes made by
        // the children don't appear in it.
        var context = new WorkflowIterationContext(
            loop.Id,
            loop.Name,
            iterationIndex,
            iterationValue,
            new Dictionary<string, object?>(result.Variables, StringComparer.OrdinalIgnoreCase));

        // In an unobserved loop, failures propagate unwrapped, so enclosing ContinueOnError and
        // try/catch still apply.
        if (!observed)
        {
            await ExecuteStepsAsync(loop.Children, result, depth, resume, ct);
            return;
        }
        try
        {
            // Start and commit failures arrive as boundary exceptions and are rethrown unchanged
            // below, so a failed commit does not also call OnIterationFailedAsync.
            await InvokeObserverAsync(
                () => _iterationObserver!.OnIterationStartingAsync(context, ct),
                loop, iterationIndex, "start").ConfigureAwait(false);
            await ExecuteStepsAsync(loop.Children, result, depth, resume, ct);
            await InvokeObserverAsync(
                () => _iterationObserver!.OnIterationCompletedAsync(context, ct),
                loop, iterationIndex, "commit").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Uses CancellationToken.None because ct is already cancelled; notification errors are
            // dropped so that the original cancellation propagates.
            try { await _iterationObserver!.OnIterationCancelledAsync(context, CancellationToken.None).ConfigureAwait(false); }
            catch { /* cancellation must take priority */ }
            throw;
        }
        catch (WorkflowIterationBoundaryException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A child failure is recorded and then rethrown as a boundary exception, which passes
            // any ContinueOnError or try/catch. If recording also fails, both errors go into an
            // AggregateException. The message numbers from 1, so index 0 reads "Iteration 1".
            try { await _iterationObserver!.OnIterationFailedAsync(context, ex, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception recordError) { throw new WorkflowIterationBoundaryException($"Iteration {iterationIndex + 1} failed and its checkpoint failure could not be recorded.", new AggregateException(ex, recordError)); }
            throw new WorkflowIterationBoundaryException($"Iteration {iterationIndex + 1} failed before its checkpoint committed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Wraps one observer callback, and operation names it in the message; cancellation passes
    /// through unwrapped.
    /// </summary>
    private static async Task InvokeObserverAsync(
        Func<Task> action,
        WorkflowDefinitionStep loop,
        int iterationIndex,
        string operation)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new WorkflowIterationBoundaryException(
                $"Checkpoint {operation} failed for loop '{loop.Id}', iteration {iterationIndex + 1}: {ex.Message}",
                ex);
        }
    }

    private async Task ExecuteIfElseAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct)
    {
        var name = ConfigString(step, "variable_name") ?? string.Empty;
        var op = ConfigString(step, "operator") ?? "equals";
        var expected = VariableResolver.Resolve(ConfigGet(step, "expected_value"), result.Variables);
        var second = VariableResolver.Resolve(ConfigGet(step, "second_value"), result.Variables);
        // The named variable is read without resolution, and a missing variable compares as null;
        // the expected and second values are resolved.
        var actual = result.Variables.TryGetValue(name, out var actualValue) ? actualValue : null;

        bool matched;
        try
        {
            matched = OperatorEvaluator.Evaluate(op, actual, expected, second);
        }
        catch
        {
            // Any exception from evaluation counts as no match, so the else branch runs.
            matched = false;
        }
        var branch = matched ? step.Children : step.ElseChildren;
        await ExecuteStepsAsync(branch, result, depth, resume, ct);
    }

    private void ExecuteLog(WorkflowDefinitionStep step, WorkflowExecutionResult result)
    {
        // The message becomes its own Succeeded event between the step's Started and Succeeded
        // events, so a log step yields three events.
        var msg = VariableResolver.ResolveString(ConfigString(step, "message"), result.Variables);
        result.Events.Add(new StepEvent(
            step.Id, step.Name, step.StepType, StepEventStatus.Succeeded, msg, DateTime.UtcNow));
    }

    private async Task ExecuteTryCatchAsync(
        WorkflowDefinitionStep step,
        WorkflowExecutionResult result,
        int depth,
        ResumeCursor? resume,
        CancellationToken ct)
    {
        var errVar = ConfigString(step, "error_variable") ?? "last_error";
        // Cleared first, so a message left by an earlier failure under the same name isn't
        // mistaken for a failure here.
        result.Variables.Remove(errVar);
        try
        {
            // The list stops at the first failing child that lacks ContinueOnError, and that child
            // already has its Failed event.
            await ExecuteStepsAsync(step.Children, result, depth, resume, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (WorkflowIterationBoundaryException)
        {
            // Checkpoint boundary failures are not caught here, so they still end the run.
            throw;
        }
        catch (Exception ex)
        {
            // ElseChildren act as the catch branch and can read the message; an exception from
            // them propagates.
            result.Variables[errVar] = ex.Message;
            await ExecuteStepsAsync(step.ElseChildren, result, depth, resume, ct);
        }
    }

    private static int ResolveResumeStart(WorkflowDefinitionStep step, ResumeCursor? resume)
    {
        if (resume is null || !string.Equals(step.Id, resume.Options.LoopStepId, StringComparison.Ordinal))
            return 0;
        // A second loop carrying an already applied target id is rejected as ambiguous.
        if (resume.Applied)
            throw new InvalidOperationException($"Resume target loop id '{step.Id}' occurs more than once.");
        resume.Applied = true;
        return resume.Options.NextIterationIndex;
    }

    private static void ValidateResumeWithinLoop(WorkflowDefinitionStep step, int resumeFrom, int iterationCount)
    {
        if (resumeFrom > 0 && resumeFrom >= iterationCount)
            throw new InvalidOperationException(
                $"Resume iteration {resumeFrom} is outside loop '{step.Id}', which has {iterationCount} iteration(s).");
    }

    private static object? ConfigGet(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var v)) return null;
        // Callers never see a JsonElement; such values become plain CLR values.
        if (v is JsonElement je) return JsonElementToObject(je);
        return v;
    }

    private static string? ConfigString(WorkflowDefinitionStep step, string key)
    {
        var v = ConfigGet(step, key);
        // Non-strings use ToString, so a JSON 5 reads as "5" and true as "True".
        return v is string s ? s : v?.ToString();
    }

    /// <summary>
    /// Whole numbers that fit a long become long, and others become double, e.g. 3 gives 3L and 3.5
    /// gives 3.5. Arrays and objects convert recursively to lists and dictionaries.
    /// </summary>
    private static object? JsonElementToObject(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        JsonValueKind.Array => e.EnumerateArray().Select(JsonElementToObject).ToList(),
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => JsonElementToObject(p.Value)),
        _ => e.ToString(),
    };

    private static IList<object?> NormalizeList(object? value)
    {
        switch (value)
        {
            case null:
                return new List<object?>();
            case IList<object?> list:
                // The same list instance is returned, not a copy; other non-string enumerables are
                // materialized.
                return list;
            case System.Collections.IEnumerable enumerable when value is not string:
                return enumerable.Cast<object?>().ToList();
            // A string starting with "[" is parsed as JSON, e.g. "[1,2]" gives 1L and 2L. Any
            // other string is comma-split with blanks dropped, so "a, b,,c" gives a, b, c.
            case string s when s.StartsWith("["):
                return JsonElementToObject(JsonDocument.Parse(s).RootElement) as IList<object?> ?? new List<object?>();
            case string s:
                return s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Cast<object?>().ToList();
            default:
                // Any other single value becomes a one-item list.
                return new List<object?> { value };
        }
    }
}
