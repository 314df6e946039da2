/*
 * Runs workflow task steps and records what each run produces: it resolves or creates a task row
 * for the step, imports a model snapshot, starts and completes a step-run record, commits table
 * outputs as artifacts with input bindings and lineage edges, and saves a step's output as a new
 * result row. The step's Config dictionary is the main shared channel, since helpers write keys
 * such as input_table_json and model_snapshot_id into it, and RunTaskAsync restores
 * input_table_json to its authored state after every run. Committed tables are kept in memory by
 * artifact id so later steps can receive them through "__artifact_reference__:" variables, and a
 * per-step counter numbers repeated runs when the executor gives no iteration index. Every
 * database helper here opens its own context from the factory and disposes it before returning.
 * Saved results and non-fatal persistence errors build up in PersistedResults and
 * PersistenceFailures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Core.Provenance;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Engines;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Bridges the workflow designer's task-step contract to the engine runner and,
/// optionally, records each step run, persists its table outputs as workflow
/// artifacts and saves its result as a new result row.
/// </summary>
public sealed partial class CompositeTaskRunner : IWorkflowTaskRunner
{
    private readonly EngineRoutingTaskRunner _engineRunner;
    private readonly Func<EmdsDbContext> _dbFactory;
    private readonly Guid _parentTaskId;
    private readonly Guid _analysisId;
    private readonly Guid _studyId;
    private readonly Guid _workspaceId;
    private readonly Guid? _scenarioId;
    /// <summary>
    /// Never blank: the constructor replaces a blank mode with "stop_partial", and ShouldSwallow
    /// treats only "continue" as a mode whose failures are swallowed.
    /// </summary>
    private readonly string _failureMode;
    private readonly WorkflowRunContext? _workflowRunContext;
    private readonly PipelineResultPersistenceOptions? _resultPersistence;
    /// <summary>
    /// One entry per result row saved by TryPersistStepResultAsync; it is added before the step run
    /// is completed, so a later failure leaves the entry in place.
    /// </summary>
    private readonly List<PipelinePersistedResult> _persistedResults = new();
    /// <summary>
    /// Human-readable messages, each prefixed with the step label, for steps whose output could not
    /// be saved as a result row.
    /// </summary>
    private readonly List<string> _persistenceFailures = new();
    /// <summary>
    /// Maps an artifact id to the DataTable committed for it, so a later step can be handed the
    /// table itself instead of a reference. It is filled from InitialArtifactValues, seed commits
    /// and ready output commits, and read by MaterializeArtifactVariables.
    /// </summary>
    private readonly Dictionary<Guid, DataTable> _artifactValueCache = new();
    /// <summary>
    /// Keyed by step id without regard to case; holds the next iteration index to use for a step
    /// when the executor supplies no explicit index.
    /// </summary>
    private readonly Dictionary<string, int> _artifactIterationByStep = new(StringComparer.OrdinalIgnoreCase);
    private readonly PipelineArtifactPersistenceOptions? _artifactPersistence;
    /// <summary>
    /// Updated through Interlocked so concurrent RunTaskAsync calls on one runner do not lose
    /// counts.
    /// </summary>
    private int _taskStepsExecuted;
    /// <summary>
    /// Post-incremented in StartWorkflowStepRunAsync, so the first step run gets index 0 and an
    /// index is used up even when starting the run then fails.
    /// </summary>
    private int _nextStepIndex;

    public IReadOnlyList<PipelinePersistedResult> PersistedResults => _persistedResults;

    public IReadOnlyList<string> PersistenceFailures => _persistenceFailures;

    /// <summary>Increments per task step execution, including failed ones.</summary>
    public int TaskStepsExecuted => _taskStepsExecuted;

    public CompositeTaskRunner(
        EngineRoutingTaskRunner engineRunner,
        Func<EmdsDbContext> dbFactory,
        Guid parentTaskId,
        Guid analysisId,
        Guid studyId,
        Guid workspaceId,
        string failureMode,
        WorkflowRunContext? workflowRunContext = null,
        PipelineResultPersistenceOptions? resultPersistence = null,
        PipelineArtifactPersistenceOptions? artifactPersistence = null,
        Guid? scenarioId = null)
    {
        _engineRunner = engineRunner;
        _dbFactory = dbFactory;
        _parentTaskId = parentTaskId;
        _analysisId = analysisId;
        _studyId = studyId;
        _workspaceId = workspaceId;
        _scenarioId = scenarioId;
        // A null, empty or whitespace mode becomes "stop_partial", which ShouldSwallow does not
        // treat as "continue".
        _failureMode = string.IsNullOrWhiteSpace(failureMode) ? "stop_partial" : failureMode;
        _workflowRunContext = workflowRunContext;
        _resultPersistence = resultPersistence;
        _artifactPersistence = artifactPersistence;
        // Pre-loading lets references to artifacts from earlier work resolve to tables on the
        // first step; a duplicate key keeps the last value written.
        if (artifactPersistence?.InitialArtifactValues is { } initialValues) {
            foreach (var item in initialValues) {
                _artifactValueCache[item.Key] = item.Value;
            }
        }
    }

    /// <summary>
    /// Wraps one step execution so that temporary edits to input_table_json never outlive the call,
    /// and hands the actual work to RunTaskScopedAsync.
    /// </summary>
    public async Task<object?> RunTaskAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct)
    {
        // Counted before anything can throw, so a step that fails still raises TaskStepsExecuted.
        Interlocked.Increment(ref _taskStepsExecuted);
        // The original value, which may be a JsonElement, is kept as it was so the finally block
        // can put back exactly what was authored.
        var hadAuthoredInputJson = step.Config.TryGetValue("input_table_json", out var authoredInputJson);
        // A stored pipeline's config comes back as JSON elements; the input readers take the XML as a string.
        if (authoredInputJson is JsonElement { ValueKind: JsonValueKind.String } authoredText) {
            step.Config["input_table_json"] = authoredText.GetString();
        }
        // The finally block runs on success, failure and cancellation alike, so input tables that
        // helpers such as ResolveInputFromPreviousOrVariable or ApplyPreviewLimitToInput write
        // into Config do not carry into the next run of the same step definition.
        try {
            return await RunTaskScopedAsync(step, variables, ct).ConfigureAwait(false);
        } finally {
            if (hadAuthoredInputJson) {
                step.Config["input_table_json"] = authoredInputJson;
            } else {
                step.Config.Remove("input_table_json");
            }
        }
    }

    /// <summary>
    /// Builds the variable set a step sees, with artifact references turned into tables. Each
    /// "__artifact_reference__:name" entry whose artifact is cached adds "name" mapped to the
    /// cached DataTable, and the reference entry itself stays in the result. References to
    /// artifacts missing from the cache leave "name" as it was.
    /// </summary>
    private Dictionary<string, object?> MaterializeArtifactVariables(
        IReadOnlyDictionary<string, object?> variables)
    {
        // A new dictionary, so the caller's variables are not changed; lookups in the copy ignore
        // case.
        var result = new Dictionary<string, object?>(variables, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in variables) {
            if (!entry.Key.StartsWith("__artifact_reference__:", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            if (entry.Value is WorkflowArtifactReference reference &&
                _artifactValueCache.TryGetValue(reference.ArtifactId, out var value)) {
                // The range removes the 23-character prefix, so "__artifact_reference__:scores"
                // sets result["scores"] to the cached table, overwriting any plain "scores"
                // variable.
                result[entry.Key["__artifact_reference__:".Length..]] = value;
            }
        }
        // The previous step's output artifact, when cached, becomes the
        // __previous_step_output_table__ that ResolveInputFromPreviousOrVariable reads for the
        // previous_result input source.
        if (variables.TryGetValue("__previous_step_output_artifact__", out var previous) &&
            previous is WorkflowArtifactReference previousReference &&
            _artifactValueCache.TryGetValue(previousReference.ArtifactId, out var previousValue)) {
            result["__previous_step_output_table__"] = previousValue;
        }
        return result;
    }

    /// <summary>
    /// Commits the step's configured input table as a "current_input" seed artifact so its outputs
    /// can be linked back to the data they started from. Returns null when artifact persistence,
    /// the run context or the step run is missing, when an upstream current_input artifact is
    /// already supplied, or when no usable input table is configured.
    /// </summary>
    private async Task<WorkflowArtifactOutput?> EnsureSeedArtifactAsync(
        WorkflowDefinitionStep step,
        WorkflowStepRunContext? stepRun,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct)
    {
        if (_artifactPersistence == null || _workflowRunContext == null || stepRun == null) {
            return null;
        }
        // The step already receives a current_input artifact from its variables, so a second seed
        // would duplicate that input.
        if (TryGetArtifactReference(variables, "current_input", out _)) {
            return null;
        }
        var table = ReadConfiguredInputTable(step);
        // No XML input, or XML that yields a table without columns, produces no seed.
        if (table == null || table.Columns.Count == 0) {
            return null;
        }
        // Iteration 0 and the suffix "seed" give an idempotency key of the form "<run>:<step
        // id>:0:seed:1", so every seed of this step within a run carries the same key regardless
        // of its iteration.
        var artifact = NewArtifact(step, stepRun, "current_input",
            "seed_input", table, variables, iterationIndex: 0, idempotencySuffix: "seed");
        await using var db = _dbFactory();
        var commitService = _artifactPersistence.CommitServiceFactory(db);
        // The seed commit carries no bindings, no edges and no input artifacts, because nothing
        // upstream produced this table.
        var committed = await commitService.CommitAsync(new WorkflowArtifactCommitRequest(
            artifact, table, _artifactPersistence.Location,
            Array.Empty<WorkflowArtifactBinding>(),
            Array.Empty<WorkflowArtifactEdge>(),
            null,
            true,
            null,
            null,
            null), ct).ConfigureAwait(false);
        // Port and store name are both "current_input", matching the port ResolveInputArtifacts
        // gives the seed.
        var output = ToArtifactOutput(committed.Artifact, "current_input",
            "current_input", table);
        // Cached under the id returned by the commit, which is the id later references carry.
        _artifactValueCache[committed.Artifact.Id] = table;
        return output;
    }

    /// <summary>
    /// Commits every table the step produced as an artifact and returns the outcome with those
    /// artifacts attached. When persistence is not configured or no table is declared, the raw
    /// outcome is returned unchanged; otherwise the result is always a WorkflowTaskOutcome, with a
    /// legacy result wrapped by FromLegacy first.
    /// </summary>
    private async Task<object?> PersistArtifactOutputsAsync(
        WorkflowDefinitionStep step,
        string engineType,
        object? rawOutcome,
        WorkflowStepRunContext? stepRun,
        IReadOnlyDictionary<string, object?> variables,
        WorkflowArtifactOutput? seedOutput,
        CancellationToken ct)
    {
        if (_artifactPersistence == null || _workflowRunContext == null || stepRun == null) {
            return rawOutcome;
        }

        var typed = (rawOutcome as WorkflowTaskOutcome) ?? WorkflowTaskOutcome.FromLegacy(rawOutcome);
        var declarations = EnumerateArtifactTables(step, engineType, typed).ToList();
        if (declarations.Count == 0) {
            return rawOutcome;
        }

        // Resolved once per call, so all outputs of this step run share one iteration index, and
        // the per-step counter advances at most once.
        var iteration = ResolveArtifactIteration(step.Id, variables);
        // Computed once and reused for every declaration's bindings, edges and input ids.
        var inputs = ResolveInputArtifacts(step, variables, seedOutput);
        // Starts from the outputs the outcome already carries, then adds the seed, so those are
        // kept alongside the new artifacts.
        var outputs = new List<WorkflowArtifactOutput>(typed.ArtifactOutputs);
        if (seedOutput != null) {
            outputs.Add(seedOutput);
        }

        await using var db = _dbFactory();
        var commit = _artifactPersistence.CommitServiceFactory(db);
        // The index marks the first declaration, which is the only one that receives the input
        // bindings.
        foreach (var (declaration, index) in declarations.Select((declaration, index) => (declaration, index))) {
            // The port doubles as the idempotency suffix, so two outputs of one step run get
            // distinct keys, for example "<run>:s1:2:engine_output:1".
            var artifact = NewArtifact(step, stepRun, declaration.Port, declaration.Role,
                declaration.Table, variables, iteration, declaration.Port);
            // Binding ordinals follow the order from ResolveInputArtifacts: seed first, then
            // artifact_inputs, then previous or named result. A step run binds each input port once,
            // so the inputs go in with its first output.
            var bindings = inputs.Where(_ => index == 0).Select((input, ordinal) => new WorkflowArtifactBinding {
                RunId = _workflowRunContext.RunId,
                StepRunId = stepRun.StepRunId,
                ArtifactId = input.Reference.ArtifactId,
                Direction = "input",
                BindingName = input.Port,
                Ordinal = ordinal,
                IsRequired = true
            }).ToList();
            // Each artifact gets its own output binding at ordinal 0, required only when its
            // declaration is; for every declaration after the first this is its only binding.
            bindings.Add(new WorkflowArtifactBinding {
                RunId = _workflowRunContext.RunId,
                StepRunId = stepRun.StepRunId,
                ArtifactId = artifact.Id,
                Direction = "output",
                BindingName = declaration.Port,
                Ordinal = 0,
                IsRequired = declaration.Required
            });
            // A "next_input" output feeds the step's next pass, so its edges are marked feedback
            // instead of derived.
            var edgeKind = string.Equals(declaration.Port, "next_input", StringComparison.OrdinalIgnoreCase)
                ? "feedback"
                : "derived";
            // Unlike bindings, edges are written for every declaration: three inputs and two
            // outputs give six edges, each naming the input port and the output port.
            var edges = inputs.Select(input => new WorkflowArtifactEdge {
                RunId = _workflowRunContext.RunId,
                FromArtifactId = input.Reference.ArtifactId,
                ToArtifactId = artifact.Id,
                EdgeKind = edgeKind,
                StepRunId = stepRun.StepRunId,
                InputBinding = input.Port,
                OutputBinding = declaration.Port
            }).ToList();
            // Distinct collapses an artifact bound under two different ports, which
            // ResolveInputArtifacts keeps as separate entries, into one id.
            var committed = await commit.CommitAsync(new WorkflowArtifactCommitRequest(
                artifact, declaration.Table, _artifactPersistence.Location, bindings, edges,
                inputs.Select(input => input.Reference.ArtifactId).Distinct().ToArray(),
                declaration.Required,
                null,
                null,
                null), ct).ConfigureAwait(false);
            // An artifact that did not reach "ready" is neither cached nor reported; a required
            // one ends the method with ARTIFACT_NOT_READY, while an optional one is skipped.
            if (!string.Equals(committed.Artifact.State, "ready", StringComparison.Ordinal)) {
                if (declaration.Required) {
                    throw new WorkflowArtifactPersistenceException(
                        "ARTIFACT_NOT_READY", $"Required output '{declaration.Port}' was not finalized.");
                }
                continue;
            }
            _artifactValueCache[committed.Artifact.Id] = declaration.Table;
            outputs.Add(ToArtifactOutput(committed.Artifact, declaration.Port, declaration.StoreAs,
                declaration.Table));
        }
        // A non-destructive copy of the typed outcome; the engine result and other members stay as
        // they were.
        return typed with { ArtifactOutputs = outputs };
    }

    /// <summary>
    /// Builds the unsaved metadata row for one table artifact. It reads _workflowRunContext with
    /// the null-forgiving operator, so callers must first check that it is set, as both commit
    /// paths do. The idempotency key joins the run id as 32 hex digits, the step id, the iteration,
    /// the suffix and a literal 1, then lowercases the whole key.
    /// </summary>
    private WorkflowArtifact NewArtifact(
        WorkflowDefinitionStep step,
        WorkflowStepRunContext stepRun,
        string binding,
        string role,
        DataTable table,
        IReadOnlyDictionary<string, object?> variables,
        int iterationIndex,
        string idempotencySuffix)
    {
        // The configured primary key is only a preference; BuildArtifactSchema falls back when the
        // table lacks that column.
        var primaryKey = ExtractString(step, "primary_key");
        var schemaJson = BuildArtifactSchema(table, primaryKey);
        return new WorkflowArtifact {
            WorkspaceId = _workspaceId,
            StudyId = _studyId,
            AnalysisId = _analysisId,
            ScenarioId = _scenarioId,
            TaskId = stepRun.TaskId,
            RunId = _workflowRunContext!.RunId,
            ProducerStepRunId = stepRun.StepRunId,
            ArtifactKind = "table",
            Role = role,
            BindingName = binding,
            LogicalName = step.Name + " — " + binding,
            IterationIndex = iterationIndex,
            IterationVariablesJson = BuildIterationVariablesJson(variables),
            SchemaJson = schemaJson,
            IdempotencyKey = $"{_workflowRunContext.RunId:N}:{step.Id}:{iterationIndex}:{idempotencySuffix}:1"
                .ToLowerInvariant()
        };
    }

    /// <summary>
    /// Wraps a committed artifact as the reference later steps receive, paired with the in-memory
    /// table. The contract string embeds the artifact's contract version, and a null content hash
    /// is passed as an empty string.
    /// </summary>
    private static WorkflowArtifactOutput ToArtifactOutput(
        WorkflowArtifact artifact,
        string port,
        string storeAs,
        DataTable value)
    {
        var reference = new WorkflowArtifactReference(
            artifact.Id,
            $"emds.workflow.artifacts/v{artifact.ContractVersion}",
            artifact.ArtifactKind,
            artifact.Role,
            artifact.BindingName,
            artifact.WorkspaceId,
            artifact.RunId,
            artifact.IterationIndex,
            artifact.SchemaSha256,
            artifact.ContentSha256 ?? string.Empty,
            artifact.LocatorJson);
        return new WorkflowArtifactOutput(port, storeAs, reference, value);
    }

    /// <summary>
    /// Lists the artifacts that fed this step, each with the port it arrived on, in ordinal order:
    /// the seed, then artifact_inputs entries, then the previous or named result on port "input".
    /// Entries with the same port and artifact id are collapsed, the first one kept: if
    /// artifact_inputs maps "input" to a variable referencing the previous step's artifact, the
    /// previous_result entry is dropped.
    /// </summary>
    private IReadOnlyList<(string Port, WorkflowArtifactReference Reference)> ResolveInputArtifacts(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        WorkflowArtifactOutput? seedOutput)
    {
        var result = new List<(string Port, WorkflowArtifactReference Reference)>();
        if (seedOutput != null) {
            result.Add(("current_input", seedOutput.Reference));
        }
        // Each pair maps a port name to a variable name; only variables that carry an artifact
        // reference contribute.
        foreach (var pair in ReadArtifactInputVariables(step)) {
            if (TryGetArtifactReference(variables, pair.Value, out var reference)) {
                result.Add((pair.Key, reference));
            }
        }
        var inputSource = ExtractString(step, "input_source");
        // previous_result takes the raw reference the executor supplies as
        // __previous_step_output_artifact__.
        if (string.Equals(inputSource, "previous_result", StringComparison.OrdinalIgnoreCase) &&
            variables.TryGetValue("__previous_step_output_artifact__", out var previousValue) &&
            previousValue is WorkflowArtifactReference previousReference) {
            result.Add(("input", previousReference));
        }
        // named_result looks up the reference stored under the artifact-reference key for the
        // named variable, not the variable's own value.
        if (string.Equals(inputSource, "named_result", StringComparison.OrdinalIgnoreCase)) {
            var namedResultVariable = ExtractString(step, "named_result_variable");
            if (!string.IsNullOrWhiteSpace(namedResultVariable) &&
                TryGetArtifactReference(variables, namedResultVariable, out var namedResult)) {
                result.Add(("input", namedResult));
            }
        }
        // The grouping key joins the port and the hyphenated id and ignores case, so "Input" and
        // "input" with the same artifact count as one.
        return result
            .GroupBy(item => $"{item.Port}:{item.Reference.ArtifactId:D}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Looks up the artifact reference stored for a variable under the "__artifact_reference__:"
    /// prefix. On false the out value is null, so it may be read only after a true return.
    /// </summary>
    private static bool TryGetArtifactReference(
        IReadOnlyDictionary<string, object?> variables,
        string name,
        out WorkflowArtifactReference reference)
    {
        if (variables.TryGetValue("__artifact_reference__:" + name, out var value) &&
            value is WorkflowArtifactReference typed) {
            reference = typed;
            return true;
        }
        reference = null!;
        return false;
    }

    /// <summary>
    /// Reads the artifact_inputs config as a map from input port to variable name. The config may
    /// be a JSON string or any object serialized to JSON, and each property may be a plain string
    /// or an object with a "from" field: {"current_input":"seed_tbl","lookup":{"from":"codes"}}
    /// maps current_input to seed_tbl and lookup to codes. A missing key, a root that is not an
    /// object, or any parse error yields an empty map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadArtifactInputVariables(WorkflowDefinitionStep step)
    {
        if (!step.Config.TryGetValue("artifact_inputs", out var raw) || raw == null) {
            return new Dictionary<string, string>();
        }
        try {
            // A string is parsed as JSON text; anything else, such as a stored JsonElement or a
            // dictionary, is serialized first.
            using var document = JsonDocument.Parse(raw as string
                ?? JsonSerializer.Serialize(raw));
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                return new Dictionary<string, string>();
            }
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject()) {
                // Property values of any other kind, such as numbers or objects without "from",
                // are ignored.
                if (property.Value.ValueKind == JsonValueKind.String) {
                    result[property.Name] = property.Value.GetString() ?? string.Empty;
                } else if (property.Value.ValueKind == JsonValueKind.Object &&
                           property.Value.TryGetProperty("from", out var from)) {
                    result[property.Name] = from.GetString() ?? string.Empty;
                }
            }
            return result;
        } catch {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Declares which tables of an outcome become artifacts. A Python script step declares each
    /// DataTable value in its result dictionary under its own key; every other engine declares a
    /// single table on a port named after the engine. The method is lazy, so nothing runs until the
    /// caller enumerates it.
    /// </summary>
    private static IEnumerable<ArtifactTableDeclaration> EnumerateArtifactTables(
        WorkflowDefinitionStep step,
        string engineType,
        WorkflowTaskOutcome outcome)
    {
        // Both spellings of the Python engine name take the dictionary path.
        if (string.Equals(engineType, "PYTHONSCRIPT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(engineType, "PYTHON_SCRIPT", StringComparison.OrdinalIgnoreCase)) {
            if (outcome.LegacyResult is IReadOnlyDictionary<string, object?> values) {
                foreach (var pair in values) {
                    // Non-table values in the Python result are skipped, so a result without
                    // tables yields no declarations.
                    if (pair.Value is not DataTable table) {
                        continue;
                    }
                    var outputConfiguration = ReadArtifactOutputConfiguration(step, pair.Key);
                    // Role and store name come from artifact_outputs when set; without a store
                    // name, "next_input" is stored as "current_input", which is how a loop's
                    // output becomes the next pass's input, and other keys keep their own name.
                    yield return new ArtifactTableDeclaration(
                        pair.Key,
                        outputConfiguration.Role ?? pair.Key,
                        outputConfiguration.StoreAs ?? (string.Equals(
                            pair.Key, "next_input", StringComparison.OrdinalIgnoreCase)
                                ? "current_input"
                                : pair.Key),
                        table,
                        outputConfiguration.Required);
                }
            }
            // Python steps end here even without a dictionary result; they never fall through to
            // the single-output path.
            yield break;
        }

        // For NetWeaver the effective output built by BuildWorkflowOutcome, the input table with
        // the engine's columns merged in, takes precedence over the raw engine table.
        var output = outcome.EffectiveOutput ?? outcome.EngineOutput;
        if (output == null) {
            yield break;
        }
        // NETWEAVER and CDP get named ports; every other engine uses "engine_output".
        var port = string.Equals(engineType, "NETWEAVER", StringComparison.OrdinalIgnoreCase)
            ? "netweaver_output"
            : string.Equals(engineType, "CDP", StringComparison.OrdinalIgnoreCase)
                ? "cdp_output"
                : "engine_output";
        var storeAs = ExtractString(step, "store_result_as");
        // The single-output declaration is always required, so an artifact that is not ready ends
        // the step with an error.
        yield return new ArtifactTableDeclaration(
            port,
            port,
            string.IsNullOrWhiteSpace(storeAs) ? port : storeAs,
            output,
            true);
    }

    /// <summary>
    /// Reads one port's settings from the artifact_outputs config as role, store name and required
    /// flag. For {"scores":{"role":"ranking","promote_to":"ranked","persistence":"optional"}} port
    /// "scores" gives ("ranking","ranked",false). When the config, the port entry or the parse is
    /// missing or fails, the result is (null, null, true).
    /// </summary>
    private static (string? Role, string? StoreAs, bool Required) ReadArtifactOutputConfiguration(
        WorkflowDefinitionStep step,
        string port)
    {
        if (!step.Config.TryGetValue("artifact_outputs", out var raw) || raw == null) {
            return (null, null, true);
        }
        try {
            using var document = JsonDocument.Parse(raw as string
                ?? JsonSerializer.Serialize(raw));
            if (!document.RootElement.TryGetProperty(port, out var element) ||
                element.ValueKind != JsonValueKind.Object) {
                return (null, null, true);
            }
            var role = element.TryGetProperty("role", out var roleValue)
                ? roleValue.GetString() : null;
            // promote_to takes precedence, and store_as is read only when promote_to is absent.
            var storeAs = element.TryGetProperty("promote_to", out var promoteValue)
                ? promoteValue.GetString()
                : element.TryGetProperty("store_as", out var legacyStoreValue)
                    ? legacyStoreValue.GetString()
                    : null;
            // Only persistence "optional", in any case, makes the output optional; an absent field
            // or any other value keeps it required.
            var required = !element.TryGetProperty("persistence", out var persistence)
                || !string.Equals(persistence.GetString(), "optional", StringComparison.OrdinalIgnoreCase);
            return (role, storeAs, required);
        } catch {
            return (null, null, true);
        }
    }

    /// <summary>
    /// Describes a table's columns for the artifact record. The key column is the configured key
    /// when the table has it, else the first DataTable primary key column, else the first column.
    /// Only the key column is marked non-nullable: columns [id, score] with no configuration give
    /// key "id", id non-nullable, score nullable.
    /// </summary>
    private static string BuildArtifactSchema(DataTable table, string? configuredKey)
    {
        var key = string.IsNullOrWhiteSpace(configuredKey) || !table.Columns.Contains(configuredKey)
            ? table.PrimaryKey.FirstOrDefault()?.ColumnName ?? (table.Columns.Count > 0 ? table.Columns[0].ColumnName : string.Empty)
            : configuredKey;
        // The artifact table schema as WorkflowArtifactValidator reads it.
        return JsonSerializer.Serialize(new {
            schema_version = 1,
            columns = table.Columns.Cast<DataColumn>().Select(column => new {
                name = column.ColumnName,
                logical_type = ToArtifactLogicalType(column.DataType),
                nullable = !string.Equals(column.ColumnName, key, StringComparison.Ordinal)
            }).ToArray(),
            key_columns = new[] { key },
            geometry = (object?)null
        });
    }

    /// <summary>
    /// Maps a column's CLR type to an artifact logical type name; any type not listed, such as byte
    /// or DateTimeOffset, is labelled "string". DateTime columns are labelled datetime_utc whatever
    /// their Kind.
    /// </summary>
    private static string ToArtifactLogicalType(Type type)
    {
        if (type == typeof(string)) {
            return "string";
        }
        if (type == typeof(short)) {
            return "int16";
        }
        if (type == typeof(int)) {
            return "int32";
        }
        if (type == typeof(long)) {
            return "int64";
        }
        if (type == typeof(float)) {
            return "float32";
        }
        if (type == typeof(double)) {
            return "float64";
        }
        if (type == typeof(decimal)) {
            return "decimal";
        }
        if (type == typeof(bool)) {
            return "boolean";
        }
        if (type == typeof(DateOnly)) {
            return "date";
        }
        if (type == typeof(TimeOnly) || type == typeof(TimeSpan)) {
            return "time";
        }
        if (type == typeof(DateTime)) {
            return "datetime_utc";
        }
        if (type == typeof(Guid)) {
            return "guid";
        }
        if (type == typeof(byte[])) {
            return "binary";
        }
        return "string";
    }

    /// <summary>
    /// Records the plain scalar variables of this iteration as a JSON object. Keys starting with
    /// "__" and values such as tables or artifact references are left out:
    /// {"i":3,"__x":1,"tbl":&lt;DataTable&gt;} becomes {"i":3}.
    /// </summary>
    private static string BuildIterationVariablesJson(IReadOnlyDictionary<string, object?> variables)
    {
        var safe = variables
            .Where(pair => !pair.Key.StartsWith("__", StringComparison.Ordinal) &&
                (pair.Value is null or string or bool or byte or sbyte or short or ushort
                    or int or uint or long or ulong or float or double or decimal or Guid or DateTime))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        return JsonSerializer.Serialize(safe);
    }

    /// <summary>
    /// Returns the step's current counter and stores the next value; a step seen for the first time
    /// starts at 0, so its third call returns 2.
    /// </summary>
    private int NextArtifactIteration(string stepId)
    {
        _artifactIterationByStep.TryGetValue(stepId, out var next);
        _artifactIterationByStep[stepId] = next + 1;
        return next;
    }

    /// <summary>
    /// Chooses the iteration index stored on this step run's artifacts. An explicit
    /// __emds_iteration_index from the executor wins when it is 0 or more, including a numeric
    /// string such as "3"; a negative value falls back to the per-step counter. A value that cannot
    /// be converted raises InvalidOperationException wrapping the conversion error.
    /// </summary>
    private int ResolveArtifactIteration(
        string stepId,
        IReadOnlyDictionary<string, object?> variables)
    {
        if (variables.TryGetValue("__emds_iteration_index", out var raw)) {
            try {
                // Convert.ToInt32 turns a null value into 0, so a present but null index resolves
                // to iteration 0.
                var explicitIndex = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                if (explicitIndex >= 0) {
                    return explicitIndex;
                }
            } catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) {
                throw new InvalidOperationException(
                    "The executor supplied an invalid logical artifact iteration index.", ex);
            }
        }

        return NextArtifactIteration(stepId);
    }

    /// <summary>
    /// True only for the "continue" mode, ignoring case; the default "stop_partial" is not
    /// swallowed.
    /// </summary>
    private static bool ShouldSwallow(string failureMode)
        => string.Equals(failureMode, "continue", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For NetWeaver steps, turns the engine's result into an outcome whose effective output is the
    /// configured input table with the engine's generated columns merged in by key. Other engines,
    /// and NetWeaver runs without an output table or a configured input table, return the legacy
    /// result unchanged.
    /// </summary>
    private static object? BuildWorkflowOutcome(
        WorkflowDefinitionStep step,
        string engineType,
        object? legacyResult)
    {
        if (!string.Equals(engineType, "NETWEAVER", StringComparison.OrdinalIgnoreCase)) {
            return legacyResult;
        }
        var engineOutput = ExtractOutputTable(legacyResult);
        var inputTable = ReadConfiguredInputTable(step);
        if (engineOutput == null || inputTable == null) {
            return legacyResult;
        }
        var primaryKey = ExtractString(step, "primary_key");
        // A configured primary key is used as written even when a table lacks it, in which case
        // MergeEngineOutputByKey throws; without one, the output's first column is the key.
        var keyColumn = !string.IsNullOrWhiteSpace(primaryKey)
            ? primaryKey
            : engineOutput.Columns.Count > 0 ? engineOutput.Columns[0].ColumnName : string.Empty;
        var effectiveOutput = MergeEngineOutputByKey(inputTable, engineOutput, keyColumn);
        return new WorkflowTaskOutcome(legacyResult, engineOutput, effectiveOutput,
            Array.Empty<WorkflowArtifactOutput>());
    }

    /// <summary>
    /// Despite its key name, input_table_json holds DataSet XML with an inline schema, as written
    /// by WriteXml with WriteSchema in this class. Only string values are read, which is why
    /// RunTaskAsync unwraps JSON string elements first. Only the first table is returned, and
    /// malformed XML makes ReadXml throw to the caller.
    /// </summary>
    private static DataTable? ReadConfiguredInputTable(WorkflowDefinitionStep step)
    {
        if (!step.Config.TryGetValue("input_table_json", out var inputObj) ||
            inputObj is not string inputJson || string.IsNullOrWhiteSpace(inputJson)) {
            return null;
        }
        var dataSet = new DataSet();
        using var reader = new StringReader(inputJson);
        dataSet.ReadXml(reader, XmlReadMode.ReadSchema);
        return dataSet.Tables.Count == 0 ? null : dataSet.Tables[0];
    }

    /// <summary>
    /// Appends the engine's generated columns to a copy of the input, matching rows by key. With
    /// input rows (id 1, name A) and (id 2, name B) and output rows (id 2, nw 0.4) and (id 1, nw
    /// 0.9), the result keeps the input's order and columns and adds nw as 0.9 and 0.4. It throws
    /// when the key is missing from either table, when a generated column collides with an input
    /// column, or when the key sets differ.
    /// </summary>
    internal static DataTable MergeEngineOutputByKey(
        DataTable input,
        DataTable engineOutput,
        string keyColumn)
    {
        if (string.IsNullOrWhiteSpace(keyColumn) ||
            !input.Columns.Contains(keyColumn) ||
            !engineOutput.Columns.Contains(keyColumn)) {
            throw new InvalidOperationException(
                $"NetWeaver output cannot be chained because key column '{keyColumn}' is not present in both input and output.");
        }
        // Copy keeps the caller's input table unchanged, including its rows and schema.
        var merged = input.Copy();
        // An unnamed engine output gives "NetWeaverEffectiveOutput"; an output named "Result"
        // gives "Result_effective".
        merged.TableName = string.IsNullOrWhiteSpace(engineOutput.TableName)
            ? "NetWeaverEffectiveOutput"
            : engineOutput.TableName + "_effective";
        // Every output column except the key counts as generated; the key is matched ignoring
        // case.
        var generatedColumns = engineOutput.Columns.Cast<DataColumn>()
            .Where(c => !string.Equals(c.ColumnName, keyColumn, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var column in generatedColumns) {
            if (merged.Columns.Contains(column.ColumnName)) {
                throw new InvalidOperationException(
                    $"NetWeaver generated column '{column.ColumnName}' collides with an existing input column. Reconfigure the output prefix.");
            }
            // Only name, type and AllowDBNull are copied to the new column.
            merged.Columns.Add(column.ColumnName, column.DataType).AllowDBNull = column.AllowDBNull;
        }
        // Keys are compared with object.Equals, so both tables must hold the key with the same CLR
        // type: an int 1 does not match a long 1.
        var inputRows = BuildUniqueKeyIndex(merged, keyColumn, "input");
        var outputRows = BuildUniqueKeyIndex(engineOutput, keyColumn, "NetWeaver output");
        // Both indexes reject duplicates, so equal counts plus every input key being found in the
        // output means the two key sets are identical.
        if (inputRows.Count != outputRows.Count || inputRows.Keys.Any(k => !outputRows.ContainsKey(k))) {
            throw new InvalidOperationException(
                "NetWeaver output keys do not exactly match the input keys; downstream chaining was stopped.");
        }
        // Each input row is filled from its matching output row, so the merged table has exactly
        // the input's rows.
        foreach (var pair in inputRows) {
            var outputRow = outputRows[pair.Key];
            foreach (var column in generatedColumns) {
                pair.Value[column.ColumnName] = outputRow[column] is DBNull ? DBNull.Value : outputRow[column];
            }
        }
        return merged;
    }

    /// <summary>
    /// Indexes a table's rows by the key column value, throwing on a null or DBNull key and on a
    /// repeated key; the label names the table in the message.
    /// </summary>
    private static Dictionary<object, DataRow> BuildUniqueKeyIndex(
        DataTable table,
        string keyColumn,
        string label)
    {
        var rows = new Dictionary<object, DataRow>();
        foreach (DataRow row in table.Rows) {
            var key = row[keyColumn];
            if (key is null or DBNull) {
                throw new InvalidOperationException($"The {label} contains a null '{keyColumn}' key.");
            }
            if (!rows.TryAdd(key, row)) {
                throw new InvalidOperationException($"The {label} contains duplicate '{keyColumn}' key '{key}'.");
            }
        }
        return rows;
    }

    /// <summary>
    /// True only when a snapshot id exists and the engine normalizes to the cdp or netweaver model
    /// kind.
    /// </summary>
    private static bool ShouldMaterializeModelSnapshot(string engineType, Guid? modelSnapshotId)
    {
        if (modelSnapshotId == null) {
            return false;
        }
        var kind = ModelSnapshotService.NormalizeModelKind(engineType, null);
        return kind == "cdp" || kind == "netweaver";
    }

    /// <summary>
    /// Builds the scenario edits for a step: CDP weight overrides for a cdp engine, NetWeaver
    /// ignore flags for a netweaver engine. Null is returned when the engine is another kind, the
    /// config key is missing, or no entry parses.
    /// </summary>
    private static ScenarioModelEdits? ExtractScenarioModelEdits(
        WorkflowDefinitionStep step,
        string engineType)
    {
        var kind = ModelSnapshotService.NormalizeModelKind(engineType, null);
        if (kind == "cdp" &&
            step.Config.TryGetValue("cdp_weight_overrides", out var cdpRaw) &&
            cdpRaw != null) {
            var overrides = ParseCdpWeightOverrides(cdpRaw);
            if (overrides.Count > 0) {
                return new ScenarioModelEdits("cdp", overrides,
                    Array.Empty<NetWeaverIgnoreOverride>());
            }
        }
        if (kind == "netweaver" &&
            step.Config.TryGetValue("netweaver_ignore_overrides", out var nwRaw) &&
            nwRaw != null) {
            var overrides = ParseNetWeaverIgnoreOverrides(nwRaw);
            if (overrides.Count > 0) {
                return new ScenarioModelEdits("netweaver",
                    Array.Empty<CdpWeightOverride>(), overrides);
            }
        }
        return null;
    }

    /// <summary>
    /// Parses CDP weight overrides from a bare array or from an object wrapping it under
    /// "cdp_weight_overrides", accepting snake_case and PascalCase field names. Entries need an
    /// integer block id and a numeric weight, so [{"h_block_id":4,"weight":0.3},{"weight":1}]
    /// yields one override (4, "", null, 0.3). A parse error returns an empty list.
    /// </summary>
    internal static IReadOnlyList<CdpWeightOverride> ParseCdpWeightOverrides(object? raw)
    {
        try {
            using var document = JsonDocument.Parse(raw as string ?? JsonSerializer.Serialize(raw));
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("cdp_weight_overrides", out var wrapped)) {
                root = wrapped;
            }
            if (root.ValueKind != JsonValueKind.Array) {
                return Array.Empty<CdpWeightOverride>();
            }
            var list = new List<CdpWeightOverride>();
            foreach (var item in root.EnumerateArray()) {
                // The three spellings are tried in order and the first integer found wins.
                var hId = ReadInt(item, "h_block_id") ?? ReadInt(item, "hblock_id") ?? ReadInt(item, "HBlockId");
                var weight = ReadDouble(item, "weight") ?? ReadDouble(item, "Weight");
                if (hId is not null && weight is not null) {
                    list.Add(new CdpWeightOverride(
                        hId.Value,
                        ReadString(item, "criterion_name") ?? ReadString(item, "CriterionName") ?? string.Empty,
                        ReadDouble(item, "original_weight") ?? ReadDouble(item, "OriginalWeight"),
                        weight.Value));
                }
            }
            return list;
        } catch {
            return Array.Empty<CdpWeightOverride>();
        }
    }

    /// <summary>
    /// Parses NetWeaver ignore flags from a bare array or from an object wrapping it under
    /// "netweaver_ignore_overrides". An entry is kept only when it has an is_ignored flag and a
    /// non-blank node id or node name; the missing one becomes an empty string. A parse error
    /// returns an empty list.
    /// </summary>
    internal static IReadOnlyList<NetWeaverIgnoreOverride> ParseNetWeaverIgnoreOverrides(object? raw)
    {
        try {
            using var document = JsonDocument.Parse(raw as string ?? JsonSerializer.Serialize(raw));
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("netweaver_ignore_overrides", out var wrapped)) {
                root = wrapped;
            }
            if (root.ValueKind != JsonValueKind.Array) {
                return Array.Empty<NetWeaverIgnoreOverride>();
            }
            var list = new List<NetWeaverIgnoreOverride>();
            foreach (var item in root.EnumerateArray()) {
                var id = ReadString(item, "node_id") ?? ReadString(item, "NodeId") ?? string.Empty;
                var name = ReadString(item, "node_name") ?? ReadString(item, "NodeName") ?? string.Empty;
                var ignore = ReadBool(item, "is_ignored") ?? ReadBool(item, "IsIgnored");
                if (ignore is not null && (!string.IsNullOrWhiteSpace(id) || !string.IsNullOrWhiteSpace(name))) {
                    list.Add(new NetWeaverIgnoreOverride(id, name, ignore.Value));
                }
            }
            return list;
        } catch {
            return Array.Empty<NetWeaverIgnoreOverride>();
        }
    }

    /// <summary>
    /// Only a JSON number that fits in an int counts; a fractional number gives null.
    /// </summary>
    private static int? ReadInt(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value) || !value.TryGetInt32(out var parsed)) {
            return null;
        }
        return parsed;
    }

    private static double? ReadDouble(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value) || !value.TryGetDouble(out var parsed)) {
            return null;
        }
        return parsed;
    }

    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse reads, such as "True"; anything
    /// else, and a missing property, gives null.
    /// </summary>
    private static bool? ReadBool(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value)) {
            return null;
        }
        return value.ValueKind switch {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Only a JSON string value counts; numbers and other kinds give null.
    /// </summary>
    private static string? ReadString(JsonElement item, string propertyName)
        => item.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Both the registry path and the version id must be non-blank for a registry import.
    /// </summary>
    private static RegistryVersionReference? TryGetRegistryVersion(WorkflowDefinitionStep step)
    {
        var registryPath = ExtractString(step, "model_registry_path");
        var versionId = ExtractString(step, "model_registry_version_id");
        return !string.IsNullOrWhiteSpace(registryPath) && !string.IsNullOrWhiteSpace(versionId)
            ? new RegistryVersionReference(registryPath, versionId)
            : null;
    }

    /// <summary>
    /// Finds or creates the model snapshot for a step, in this order: a snapshot id already in the
    /// config, a version imported from a model registry, a snapshot imported from the model file.
    /// The new id is written into the config, so a later call returns it through the first check;
    /// RunTaskAsync restores only input_table_json, so the id stays on the step. Returns null when
    /// no registry is named and the model file is blank or missing.
    /// </summary>
    private async Task<Guid?> EnsureStepModelSnapshotAsync(
        WorkflowDefinitionStep step,
        string engineType,
        string? modelPath,
        CancellationToken ct)
    {
        // An unparsable model_snapshot_id is ignored and a new snapshot is imported.
        if (TryGetGuid(step, "model_snapshot_id") is { } existing) {
            return existing;
        }

        await using var db = _dbFactory();
        var provenance = new ProvenanceRepository(db);
        var registryRef = TryGetRegistryVersion(step);
        if (registryRef is not null) {
            var registry = new SharedModelRegistryService(registryRef.RegistryPath);
            // A registry version that cannot be found stops the step with an error instead of
            // falling back to the model file.
            var snapshotRecord = await registry
                .FindVersionAsync(engineType, registryRef.VersionId, ct)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"Model registry version {registryRef.VersionId} was not found in {registryRef.RegistryPath}.");
            var imported = await registry.ImportSnapshotAsync(
                    provenance, snapshotRecord, null, null, ct)
                .ConfigureAwait(false);
            step.Config["model_snapshot_id"] = imported.Id.ToString();
            return imported.Id;
        }

        // A blank path or a file that does not exist is not an error; the step simply runs without
        // a snapshot.
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)) {
            return null;
        }
        var importer = new ModelSnapshotService(provenance);
        var snapshot = await importer.ImportFromFileAsync(
                modelPath, engineType, null, null, null, null, null, ct)
            .ConfigureAwait(false);
        step.Config["model_snapshot_id"] = snapshot.Id.ToString();
        return snapshot.Id;
    }

    /// <summary>
    /// Opens the step-run record for one execution; without a workflow run context nothing is
    /// recorded and null is returned. The config snapshot leaves out input_table_json and
    /// field_mappings; mappings are sent as their own value and the input table only as facts built
    /// from its XML.
    /// </summary>
    private async Task<WorkflowStepRunContext?> StartWorkflowStepRunAsync(
        WorkflowDefinitionStep step,
        Guid childTaskId,
        Guid? modelSnapshotId,
        string engineType,
        CancellationToken ct)
    {
        if (_workflowRunContext == null) {
            return null;
        }
        await using var db = _dbFactory();
        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
        var displayName = string.IsNullOrWhiteSpace(step.Name)
            ? "Step (" + engineType + ")" : step.Name;
        var fieldMappings = SerializeStepConfigValue(step, "field_mappings");
        var configSnapshot = SerializeStepConfig(step, excludeLargeRunInputs: true);
        var inputRefs = SerializeInputRefs(step);
        var sourceJson = InputDataFacts.ToJson(InputDataFacts.FromDataTableXml(
            ExtractString(step, "input_table_json")));
        return await recorder.StartStepAsync(
                _workflowRunContext,
                new StartWorkflowStepRunRequest(
                    step.Id,
                    childTaskId,
                    _nextStepIndex++,
                    displayName,
                    engineType,
                    modelSnapshotId,
                    configSnapshot,
                    fieldMappings,
                    inputRefs,
                    null,
                    sourceJson),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Closes a step run with its final status: "completed" without an error, "cancelled" for an
    /// OperationCanceledException or its subclasses, otherwise "failed" with the error's message.
    /// The engine version is read from the result's metadata under "engine_version" or, failing
    /// that, "EngineVersion".
    /// </summary>
    private async Task CompleteWorkflowStepRunAsync(
        WorkflowStepRunContext? context,
        object? result,
        Exception? error,
        CancellationToken ct)
    {
        if (context == null) {
            return;
        }
        await using var db = _dbFactory();
        var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
        var table = ExtractOutputTable(result);
        var meta = ExtractMetadata(result);
        string? engineVersion = null;
        // A failed TryGetValue sets engineVersion to null, so the second spelling is tried only
        // after the first misses.
        if (meta is not null && !meta.TryGetValue("engine_version", out engineVersion)) {
            meta.TryGetValue("EngineVersion", out engineVersion);
        }
        await recorder.CompleteStepAsync(
                context,
                error == null ? "completed"
                    : error is OperationCanceledException ? "cancelled"
                    : "failed",
                table,
                null,
                engineVersion,
                null,
                error?.Message,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Persists the output of a single step as a new result row on the step's
    /// task and completes its step run with a link to that result. Returns true
    /// when there is no step run or the step run was completed here.
    /// </summary>
    /// <param name="originalModelPath">The step's model path as configured before the run.</param>
    private async Task<bool> TryPersistStepResultAsync(
        WorkflowDefinitionStep step,
        string engineType,
        object? result,
        Guid childTaskId,
        WorkflowStepRunContext? stepRunContext,
        string? originalModelPath,
        CancellationToken ct)
    {
        // Without result persistence this returns false, and the step run stays open for the
        // caller to complete.
        if (_resultPersistence == null) {
            return false;
        }
        var output = ExtractOutputTable(result);
        // A missing or empty output is recorded as a failure rather than saved.
        if (output == null || output.Rows.Count == 0) {
            _persistenceFailures.Add(Resources.Format("PipelineStepProducedNoRowsFormat", StepLabel(step)));
            return false;
        }

        // Named-result steps recompute purely in memory and must not overwrite predecessor fcs.
        if (string.Equals(
                (ExtractString(step, "input_source") ?? string.Empty).Trim(),
                "named_result",
                StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // The step's own input table name wins over the default; when both are blank the step is
        // skipped without a failure message.
        var fcNameForSave = ExtractString(step, "input_table_name");
        if (string.IsNullOrWhiteSpace(fcNameForSave)) {
            fcNameForSave = _resultPersistence.DefaultInputFeatureClassName;
        }
        if (string.IsNullOrWhiteSpace(fcNameForSave)) {
            return false;
        }

        // Set once the step run is marked completed; the catch filter below then lets a later
        // exception propagate instead of reporting it as a persistence failure with a false
        // return.
        var stepRunCompleted = false;
        try {
            // Without a step run the result is saved without provenance.
            var provenance = stepRunContext == null
                ? null
                : new ProvenanceContext(
                    stepRunContext.RunId,
                    stepRunContext.StepRunId,
                    stepRunContext.WorkflowDefinitionRevisionId,
                    stepRunContext.ModelSnapshotId);
            await using var db = _dbFactory();
            var service = _resultPersistence.ServiceFactory(db, null);
            // Per-execution short id so each pipeline run keeps its own result lineage chain.
            var lineageShortId = (stepRunContext?.StepRunId ?? Guid.NewGuid()).ToString("N").Substring(0, 8);
            // The viewers read the step's mappings and a NetWeaver run's topic columns, named as the
            // engine named them (EngineFieldNaming, the input's columns reserved).
            var topicFields = string.Equals(engineType, "NETWEAVER", StringComparison.OrdinalIgnoreCase)
                ? Emds.Engines.Schema.EngineFieldNaming.NetWeaverTopicFieldsFor(
                    (ReadStepConfigNode(step, "selected_topics") as JsonArray ?? new JsonArray()).Select(topic => topic?.ToString() ?? string.Empty),
                    ExtractString(step, "output_column_prefix") ?? string.Empty,
                    ReadConfiguredInputTable(step)?.Columns.Cast<DataColumn>().Select(column => column.ColumnName))
                : null;
            // The task name falls back to "Step (ENGINE)", ResolvePrimaryScoreField picks the
            // score column, and the two topic maps link each selected NetWeaver topic to its score
            // and dissatisfaction columns, null for other engines. lineageShortId is the first 8
            // of the 32 hex digits of the step-run id, or of a fresh GUID when there is none.
            var request = new ResultPersistenceRequest(
                _workspaceId,
                _studyId,
                _analysisId,
                childTaskId,
                string.IsNullOrWhiteSpace(step.Name) ? "Step (" + engineType + ")" : step.Name,
                engineType,
                _resultPersistence.FgdbPath,
                fcNameForSave,
                output,
                ResolvePrimaryScoreField(step, output),
                originalModelPath,
                ExtractString(step, "display_field"),
                ExtractString(step, "primary_key"),
                (ReadStepConfigNode(step, "field_mappings") as JsonObject)?.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? string.Empty),
                topicFields?.ToDictionary(fields => fields.Topic, fields => fields.ScoreColumn),
                topicFields?.ToDictionary(fields => fields.Topic, fields => fields.DissatisfactionColumn),
                null,
                null,
                ExtractMetadata(result),
                provenance,
                // Workflow steps have no parent-row kind, so no upstream or derived-from result.
                null,
                null,
                lineageShortId);
            // The saved result is listed before the step run is touched, so it stays in
            // PersistedResults even if completing the run then fails and this method returns
            // false.
            var outcome = await service.PersistAsync(request, ct).ConfigureAwait(false);
            _persistedResults.Add(new PipelinePersistedResult(
                outcome.Result.ResultId,
                outcome.Result.TaskId,
                outcome.Result.AnalysisId,
                request.TaskName,
                request.EngineKind,
                request.FgdbPath,
                outcome.OutputFcName,
                outcome.OutputLayerDisplayName,
                outcome.PrimaryScoreField));
            // Completion reuses the same database context and links the run to the new result id.
            if (stepRunContext != null) {
                var recorder = new WorkflowRunRecorder(new ProvenanceRepository(db));
                var meta = ExtractMetadata(result);
                string? engineVersion = null;
                if (meta is not null && !meta.TryGetValue("engine_version", out engineVersion)) {
                    meta.TryGetValue("EngineVersion", out engineVersion);
                }
                await recorder.CompleteStepAsync(
                        stepRunContext,
                        "completed",
                        output,
                        outcome.Result.ResultId,
                        engineVersion,
                        null,
                        null,
                        ct)
                    .ConfigureAwait(false);
                // Set straight after completion so a failing lineage link cannot turn a completed
                // run into a reported failure.
                stepRunCompleted = true;
                try {
                    await recorder.LinkResultAsync(
                            outcome.Result.ResultId,
                            provenance,
                            request.UpstreamResultId,
                            request.DerivedFromResultId,
                            ct)
                        .ConfigureAwait(false);
                } catch {
                    // Lineage link is best-effort; the result is already saved.
                }
            }
            // True means the caller need not complete the step run itself, either because there is
            // none or because it was completed here.
            return stepRunContext == null || stepRunCompleted;
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) when (!stepRunCompleted) {
            _persistenceFailures.Add(StepLabel(step) + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Falls back to the step type when the step has no name.
    /// </summary>
    private static string StepLabel(WorkflowDefinitionStep step)
        => !string.IsNullOrWhiteSpace(step.Name) ? step.Name : step.StepType;

    /// <summary>
    /// Picks, in order: the first column starting with the output prefix, then a priority-scores
    /// column, then a ZALLEVEX run's conclusion (the column its engine added to the input), then
    /// the first floating or decimal column, then the last column.
    /// </summary>
    private static string ResolvePrimaryScoreField(WorkflowDefinitionStep step, DataTable output)
    {
        var columns = output.Columns.Cast<DataColumn>().ToList();
        var prefix = ExtractString(step, "output_column_prefix");
        if (!string.IsNullOrWhiteSpace(prefix)) {
            // The prefix match ignores case and takes the first column in table order: prefix
            // "nw_" with columns [id, nw_score, nw_rank] gives nw_score.
            var m = columns.FirstOrDefault(c =>
                c.ColumnName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (m != null) {
                return m.ColumnName;
            }
        }
        // Matches names ending in "priority_scores", such as "site_priority_scores", or exactly
        // "PriorityScores", ignoring case.
        var pScore = columns.FirstOrDefault(c =>
            c.ColumnName.EndsWith("priority_scores", StringComparison.OrdinalIgnoreCase) ||
            c.ColumnName.Equals("PriorityScores", StringComparison.OrdinalIgnoreCase));
        if (pScore != null) {
            return pScore.ColumnName;
        }
        // ExtractEngineType uppercases the engine name, so this exact comparison matches any
        // casing of ZALLEVEX; the conclusion is the first output column that the input table does
        // not have.
        var input = ExtractEngineType(step) == "ZALLEVEX" ? ReadConfiguredInputTable(step) : null;
        var conclusion = input == null ? null : columns.FirstOrDefault(c => !input.Columns.Contains(c.ColumnName));
        if (conclusion != null) {
            return conclusion.ColumnName;
        }
        var numeric = columns.FirstOrDefault(c =>
            c.DataType == typeof(double) || c.DataType == typeof(float) || c.DataType == typeof(decimal));
        // The last column is the final fallback when no column is floating point or decimal.
        return numeric?.ColumnName ?? columns[^1].ColumnName;
    }

    /// <summary>
    /// Returns the value itself when it is a DataTable, otherwise its public instance "Output"
    /// property read by reflection when that holds a DataTable; anything else gives null.
    /// </summary>
    private static DataTable? ExtractOutputTable(object? value)
    {
        if (value is DataTable t) {
            return t;
        }
        var prop = value?.GetType().GetProperty("Output", BindingFlags.Public | BindingFlags.Instance);
        return prop?.GetValue(value) as DataTable;
    }

    /// <summary>
    /// Reads a public "Metadata" property by reflection; a value of any other type, or no such
    /// property, gives null.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractMetadata(object? value)
    {
        var prop = value?.GetType().GetProperty("Metadata", BindingFlags.Public | BindingFlags.Instance);
        return prop?.GetValue(value) as IReadOnlyDictionary<string, string>;
    }

    /// <summary>
    /// Null when the key is missing or its text is not a GUID.
    /// </summary>
    private static Guid? TryGetGuid(WorkflowDefinitionStep step, string key)
    {
        var raw = ExtractString(step, key);
        return Guid.TryParse(raw, out var g) ? g : null;
    }

    /// <summary>
    /// Serializes a copy of the config, so removing the large keys does not change the step itself.
    /// </summary>
    internal static string? SerializeStepConfig(
        WorkflowDefinitionStep step,
        bool excludeLargeRunInputs)
    {
        var filtered = new Dictionary<string, object?>(step.Config, StringComparer.OrdinalIgnoreCase);
        if (excludeLargeRunInputs) {
            filtered.Remove("input_table_json");
            filtered.Remove("field_mappings");
        }
        return JsonSerializer.Serialize(filtered, new JsonSerializerOptions {
            WriteIndented = false
        });
    }

    /// <summary>Clamp in-memory <c>input_table_json</c> to authored preview caps.</summary>
    private static void ApplyPreviewLimitToInput(WorkflowDefinitionStep step)
    {
        // preview_limit takes precedence; scenario_preview_limit is read only when it is missing
        // or not an integer.
        var limit = TryGetIntConfig(step, "preview_limit")
            ?? TryGetIntConfig(step, "scenario_preview_limit");
        // A missing, zero or negative limit leaves the input table untouched.
        if (limit is not { } n || n <= 0) {
            return;
        }
        if (!step.Config.TryGetValue("input_table_json", out var raw)
            || raw is not string json
            || string.IsNullOrWhiteSpace(json)) {
            return;
        }
        // The limit is capped at 200 rows: a configured 500 becomes 200, while 50 stays 50.
        step.Config["input_table_json"] =
            WorkflowInputPreviewLimiter.ApplyLimit(json, Math.Min(n, 200));
    }

    /// <summary>
    /// Reads an integer setting from the several shapes a config value can take: int, long within
    /// int range, double truncated toward zero (2.9 gives 2), a numeric string, or a JSON number or
    /// numeric JSON string. Anything else, including a JSON number with a fraction, gives null.
    /// </summary>
    private static int? TryGetIntConfig(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var v) || v == null) {
            return null;
        }
        switch (v) {
            case int i:
                return i;
            case long l when l <= int.MaxValue && l >= int.MinValue:
                return (int)l;
            case double d:
                return (int)d;
            case string s when int.TryParse(s, out var p):
                return p;
            case JsonElement el
                when el.ValueKind == JsonValueKind.Number
                     && el.TryGetInt32(out var n):
                return n;
            case JsonElement el2
                when el2.ValueKind == JsonValueKind.String
                     && int.TryParse(el2.GetString(), out var p2):
                return p2;
            default:
                return null;
        }
    }

    internal static string? SerializeStepConfigValue(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw) || raw is null) {
            return null;
        }
        // A string value becomes a quoted JSON string, so JSON text stored as a string comes back
        // as a string value, not as an object.
        return JsonSerializer.Serialize(raw);
    }

    /// <summary>A step config value as JSON; null when the key is missing or null.</summary>
    private static JsonNode? ReadStepConfigNode(WorkflowDefinitionStep step, string key)
        => SerializeStepConfigValue(step, key) is { } json ? JsonNode.Parse(json) : null;

    /// <summary>
    /// Records only these five input-related keys that are present and non-null; null when none
    /// are.
    /// </summary>
    internal static string? SerializeInputRefs(WorkflowDefinitionStep step)
    {
        string[] keys = {
            "input_table_name", "input_source", "selected_topics", "primary_key", "display_field"
        };
        var bag = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys) {
            if (step.Config.TryGetValue(key, out var value) && value is not null) {
                bag[key] = value;
            }
        }
        return bag.Count == 0 ? null : JsonSerializer.Serialize(bag);
    }

    /// <summary>
    /// Returns the task row for a step: a task named by the step's task_id must exist and belong to
    /// this workspace, study and analysis; otherwise a child task is found or created. An existing
    /// task only has blank engine type, model path and snapshot filled in, and its UpdatedAt is
    /// always refreshed.
    /// </summary>
    private async Task<Guid> ResolveTaskRowAsync(
        WorkflowDefinitionStep step,
        Guid? modelSnapshotId,
        CancellationToken ct)
    {
        if (TryGetGuid(step, "task_id") is { } existingTaskId) {
            await using var db = _dbFactory();
            var existing = await db.Tasks.FirstOrDefaultAsync(t => t.TaskId == existingTaskId, ct)
                .ConfigureAwait(false);
            if (existing is null) {
                throw new InvalidOperationException($"Scenario task '{existingTaskId}' was not found.");
            }
            if (existing.WorkspaceId != _workspaceId ||
                existing.StudyId != _studyId ||
                existing.AnalysisId != _analysisId) {
                throw new InvalidOperationException(
                    $"Scenario task '{existingTaskId}' does not belong to the workflow context being executed.");
            }
            var engineType = ExtractEngineType(step);
            // The registry path takes precedence over model_path as the stored model path.
            var modelPath = ExtractString(step, "model_registry_path")
                ?? ExtractString(step, "model_path");
            if (string.IsNullOrWhiteSpace(existing.EngineType)) {
                existing.EngineType = engineType;
            }
            if (string.IsNullOrWhiteSpace(existing.ModelPath) &&
                !string.IsNullOrWhiteSpace(modelPath)) {
                existing.ModelPath = modelPath;
            }
            if (existing.ModelSnapshotId is null && modelSnapshotId is not null) {
                existing.ModelSnapshotId = modelSnapshotId;
            }
            existing.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return existing.TaskId;
        }
        return await CreateChildTaskRowAsync(step, modelSnapshotId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds or creates the task row for a step under the run's parent task. Among tasks with the
    /// same parent, analysis and name, oldest first, it reuses one tagged with this step id, else
    /// the oldest one that has no workflow definition, is not already a pipeline execution row and
    /// is not hidden. A step without an id always gets a new row.
    /// </summary>
    private async Task<Guid> CreateChildTaskRowAsync(
        WorkflowDefinitionStep step,
        Guid? modelSnapshotId,
        CancellationToken ct)
    {
        var engineType = ExtractEngineType(step);
        var modelPath = ExtractString(step, "model_registry_path")
            ?? ExtractString(step, "model_path");
        var name = string.IsNullOrWhiteSpace(step.Name)
            ? "Step (" + engineType + ")"
            : step.Name;

        await using var db = _dbFactory();
        // An empty parent (a pipeline run from its analysis, no task) makes the step's task a root task.
        Guid? parentTaskId = _parentTaskId == Guid.Empty ? null : _parentTaskId;
        if (!string.IsNullOrWhiteSpace(step.Id)) {
            var sameName = await db.Tasks
                .Where(t => t.ParentTaskId == parentTaskId
                            && t.AnalysisId == _analysisId
                            && t.Name == name)
                .OrderBy(t => t.CreatedAt)
                .ToListAsync(ct)
                .ConfigureAwait(false);
            var reusable = sameName.FirstOrDefault(t =>
                string.Equals(
                    EntityMetadataFlags.PipelineStepId(t.Metadata), step.Id, StringComparison.Ordinal));
            if (reusable is null) {
                reusable = sameName.FirstOrDefault(t =>
                    t.WorkflowDefinitionId is null
                    && !EntityMetadataFlags.IsPipelineExecutionRow(t.Metadata)
                    && !EntityMetadataFlags.IsHidden(t.Metadata));
            }
            if (reusable is not null) {
                // The reused row is tagged with the step id so the next run finds it through the
                // first rule.
                reusable.Metadata = EntityMetadataFlags.MarkPipelineExecutionRow(reusable.Metadata, step.Id);
                if (string.IsNullOrWhiteSpace(reusable.EngineType)) {
                    reusable.EngineType = engineType;
                }
                // Unlike ResolveTaskRowAsync, a reused row has its model path and snapshot
                // overwritten whenever new values are given.
                if (!string.IsNullOrWhiteSpace(modelPath)) {
                    reusable.ModelPath = modelPath;
                }
                if (modelSnapshotId is not null) {
                    reusable.ModelSnapshotId = modelSnapshotId;
                }
                reusable.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                return reusable.TaskId;
            }
        }

        // Each new row gets a fresh id, and rows for steps with an id are tagged so later runs
        // reuse them.
        var task = new EmdsTask {
            TaskId = Guid.NewGuid(),
            ParentTaskId = parentTaskId,
            AnalysisId = _analysisId,
            StudyId = _studyId,
            WorkspaceId = _workspaceId,
            Name = name,
            EngineType = engineType,
            ModelPath = modelPath,
            ModelSnapshotId = modelSnapshotId,
            Metadata = string.IsNullOrWhiteSpace(step.Id)
                ? null
                : EntityMetadataFlags.MarkPipelineExecutionRow(null, step.Id),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        db.Tasks.Add(task);
        await db.SaveChangesAsync(ct);
        return task.TaskId;
    }

    /// <summary>
    /// Re-stamps the child task row's UpdatedAt after a successful step.
    /// </summary>
    private async Task StampChildTaskCompletedAsync(Guid childId, CancellationToken ct)
    {
        // A row that no longer exists is ignored.
        await using var db = _dbFactory();
        var row = await db.Tasks.FirstOrDefaultAsync(t => t.TaskId == childId, ct);
        if (row is not null) {
            row.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Best-effort failure stamp in the child task row's metadata.
    /// Swallows all errors so it never masks the original step exception.
    /// </summary>
    private async Task StampChildTaskFailedAsync(Guid childId, Exception ex, CancellationToken ct)
    {
        // Writes the error's type name and message into a "failure" field of the task's metadata,
        // keeping other fields: {"a":1} after InvalidOperationException "boom" becomes
        // {"a":1,"failure":"InvalidOperationException: boom"}. Metadata that is not a JSON object
        // is replaced with a new object.
        try {
            await using var db = _dbFactory();
            var row = await db.Tasks.FirstOrDefaultAsync(t => t.TaskId == childId, ct);
            if (row is not null) {
                JsonObject? obj;
                try {
                    obj = string.IsNullOrWhiteSpace(row.Metadata)
                        ? null
                        : JsonNode.Parse(row.Metadata) as JsonObject;
                    obj ??= new JsonObject();
                } catch (JsonException) {
                    obj = new JsonObject();
                }
                obj["failure"] = ex.GetType().Name + ": " + ex.Message;
                row.Metadata = obj.ToJsonString();
                row.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync(ct);
            }
        } catch {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Fills input_table_json from an earlier result when the step has no input table yet. The
    /// input source defaults to "assessment", which resolves nothing here; previous_result reads
    /// __previous_step_output_table__ and named_result reads the named variable. The value may be a
    /// DataTable or an object with an Output table, and it is stored as XML with its schema.
    /// </summary>
    private static void ResolveInputFromPreviousOrVariable(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables)
    {
        var inputJsonPreset = step.Config.TryGetValue("input_table_json", out var p) &&
                              p is string pj &&
                              !string.IsNullOrWhiteSpace(pj);
        if (inputJsonPreset) {
            return;
        }

        // Trimmed and lowercased, so " Previous_Result " selects the previous_result branch.
        var inputSource = (ExtractString(step, "input_source") ?? "assessment").Trim().ToLowerInvariant();
        object? value = inputSource switch {
            "previous_result" =>
                variables.TryGetValue("__previous_step_output_table__", out var prev) ? prev : null,
            "named_result" =>
                ResolveNamedVariable(step, variables),
            _ => null
        };
        if (value is null) {
            return;
        }

        var table = ExtractDataTable(value);
        if (table is null) {
            return;
        }

        using var sw = new StringWriter();
        // WriteXml cannot serialize a table without a name, so an unnamed table is renamed
        // "Input"; this renames the shared table object itself, not a copy.
        if (table.TableName.Length == 0) {
            table.TableName = "Input";
        }
        table.WriteXml(sw, XmlWriteMode.WriteSchema);
        step.Config["input_table_json"] = sw.ToString();
    }

    /// <summary>
    /// Looks up the variable named by named_result_variable, using the comparer of the dictionary
    /// passed in; null when the name is blank or absent.
    /// </summary>
    private static object? ResolveNamedVariable(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables)
    {
        var named = ExtractString(step, "named_result_variable");
        return string.IsNullOrWhiteSpace(named) || !variables.TryGetValue(named, out var v)
            ? null
            : v;
    }

    /// <summary>
    /// Same rule as ExtractOutputTable: the table itself, or a public Output property holding a
    /// DataTable.
    /// </summary>
    private static DataTable? ExtractDataTable(object? value)
    {
        if (value is DataTable table) {
            return table;
        }

        return value?.GetType().GetProperty("Output", BindingFlags.Public | BindingFlags.Instance)
            ?.GetValue(value) as DataTable;
    }

    /// <summary>
    /// If the step config doesn't already carry an input table and names an
    /// input table, loads that table from the active map and serializes it
    /// as input_table_json.
    /// </summary>
    private static async Task ResolveInputTableNameAsync(WorkflowDefinitionStep step, CancellationToken ct)
    {
        if (step.Config.TryGetValue("input_table_json", out var existing) &&
            existing is string json && !string.IsNullOrWhiteSpace(json)) {
            return;
        }
        // Only a named table is loaded; without a name the config is left without input.
        var name = ExtractString(step, "input_table_name");
        if (string.IsNullOrWhiteSpace(name)) {
            return;
        }

        // Any load or serialization failure leaves the config without an input table.
        try {
            var table = await ActiveMapTableLoader.LoadAsync(name);
            // A missing table or one without columns is not written, so the step stays without
            // input.
            if (table == null || table.Columns.Count == 0) {
                return;
            }
            using var sw = new StringWriter();
            table.WriteXml(sw, XmlWriteMode.WriteSchema);
            step.Config["input_table_json"] = sw.ToString();
        } catch {
            // Leave config as-is; wrapper reports a specific table misconfiguration.
        }
    }

    /// <summary>
    /// Uppercases engine_type, or the step type when engine_type is blank, and falls back to "STEP"
    /// when the step type is null: "netweaver" becomes "NETWEAVER".
    /// </summary>
    private static string ExtractEngineType(WorkflowDefinitionStep step)
    {
        var configured = ExtractString(step, "engine_type");
        return string.IsNullOrWhiteSpace(configured)
            ? step.StepType?.ToUpperInvariant() ?? "STEP"
            : configured.ToUpperInvariant();
    }

    /// <summary>
    /// Returns strings and JSON string elements as their text and anything else through ToString,
    /// so a JSON number element 42 becomes "42"; a missing or null value gives null.
    /// </summary>
    private static string? ExtractString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var value) || value is null) {
            return null;
        }
        if (value is string s) {
            return s;
        }
        if (value is JsonElement el && el.ValueKind == JsonValueKind.String) {
            return el.GetString();
        }
        return value.ToString();
    }

    /// <summary>
    /// One table to commit as an artifact: the port it is bound to, its role, the name it is stored
    /// under for later steps, and whether a commit that is not ready must stop the step.
    /// </summary>
    private sealed record ArtifactTableDeclaration(
        string Port,
        string Role,
        string StoreAs,
        DataTable Table,
        bool Required);

    // The registry path and version id needed to import a snapshot from a model registry.
    private sealed record RegistryVersionReference(
        string RegistryPath,
        string VersionId);
}
