/*
 * Records a database checkpoint for each iteration of one configured loop step and advances it
 * from prepared to committed or failed. At iteration start it stores a prepared checkpoint row
 * holding the iteration's scalar variables and an idempotency key, and remembers the row id by
 * iteration index. At completion it loads that iteration's artifacts, checks that every required
 * output is present and consumable, picks the single next_input artifact and commits them to the
 * checkpoint. Failure and cancellation mark the prepared row failed. Each callback opens and
 * disposes its own database context from the factory, so a start must precede completion or
 * failure for the same index.
 */
using System.Text.Json;
using Emds.AddIn.Services.Provenance;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Workflow.Execution;
namespace Emds.AddIn.Services;
/// <summary>
/// AttemptNumber defaults to 1. RequiredOutputBindings must name next_input, which ValidateOptions
/// enforces when the coordinator is built.
/// </summary>
public sealed record WorkflowCheckpointCoordinatorOptions(
    WorkflowRunContext Run, string WorkflowDefinitionRevisionSha256,
    string RunKind, Guid? ScenarioId, string LoopStepId,
    string ExecutionFingerprintJson, IReadOnlyCollection<string> RequiredOutputBindings,
    Guid? ParentRunId = null, Guid? SourceRunId = null, Guid? SourceCheckpointId = null,
    int AttemptNumber = 1);
public sealed class WorkflowCheckpointCoordinator : IWorkflowIterationObserver
{
    private readonly Func<EmdsDbContext> _dbFactory; private readonly WorkflowCheckpointCoordinatorOptions _options;
    /// <summary>
    /// Clock and user are injectable. When omitted, they default to DateTime.UtcNow and the OS user
    /// name.
    /// </summary>
    private readonly Func<DateTime> _utcNow; private readonly Func<string> _currentUser;
    /// <summary>
    /// Maps iteration index to the id of its prepared checkpoint. An entry is added on start and
    /// removed once the checkpoint is committed or marked failed.
    /// </summary>
    private readonly Dictionary<int, Guid> _active = new();
    public WorkflowCheckpointCoordinator(Func<EmdsDbContext> dbFactory, WorkflowCheckpointCoordinatorOptions options,
        Func<DateTime>? utcNow = null, Func<string>? currentUser = null)
    {
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _utcNow = utcNow ?? (() => DateTime.UtcNow); _currentUser = currentUser ?? (() => Environment.UserName);
        ValidateOptions(options);
    }
    /// <summary>
    /// Exact, case-sensitive match, so "Loop" and "loop" are different steps.
    /// </summary>
    public bool Observes(string loopStepId) => string.Equals(loopStepId, _options.LoopStepId, StringComparison.Ordinal);
    public async Task OnIterationStartingAsync(WorkflowIterationContext context, CancellationToken ct)
    {
        if (!Observes(context.LoopStepId)) return;
        var variables = CanonicalScalarVariables(context.Variables);
        await using var db = _dbFactory();
        // The key combines run id, step, iteration and attempt, then lowercases it. For example,
        // iteration 3 of attempt 2 yields "<32 hex digits>:<step>:3:2", so a retry with a new
        // attempt number gets a distinct key.
        var checkpoint = await new Emds.Data.Repositories.WorkflowCheckpointRepository(db).PrepareAsync(new WorkflowIterationCheckpoint
        {
            WorkspaceId = _options.Run.WorkspaceId, WorkflowDefinitionId = _options.Run.WorkflowDefinitionId,
            WorkflowDefinitionRevisionId = _options.Run.WorkflowDefinitionRevisionId ?? throw new InvalidOperationException("Checkpointed runs require an immutable workflow revision."),
            WorkflowDefinitionRevisionSha256 = _options.WorkflowDefinitionRevisionSha256, RunId = _options.Run.RunId,
            LoopStepId = _options.LoopStepId, RunKind = _options.RunKind, ScenarioId = _options.ScenarioId,
            IterationIndex = context.IterationIndex, IterationVariablesJson = variables,
            ExecutionFingerprintJson = _options.ExecutionFingerprintJson, AttemptNumber = _options.AttemptNumber,
            ParentRunId = _options.ParentRunId, SourceRunId = _options.SourceRunId, SourceCheckpointId = _options.SourceCheckpointId,
            IdempotencyKey = $"{_options.Run.RunId:N}:{context.LoopStepId}:{context.IterationIndex}:{_options.AttemptNumber}".ToLowerInvariant(),
            CreatedAt = _utcNow(), CreatedBy = _currentUser(), CreatedByProduct = "dralerex_arcgis_pro", CreatedByVersion = "2026.11.0"
        }, ct).ConfigureAwait(false);
        // A second start for the same index overwrites the earlier id.
        _active[context.IterationIndex] = checkpoint.Id;
    }
    public async Task OnIterationCompletedAsync(WorkflowIterationContext context, CancellationToken ct)
    {
        if (!Observes(context.LoopStepId)) return;
        // Completion without a matching start is an error, unlike failure and cancellation, which
        // quietly return.
        if (!_active.TryGetValue(context.IterationIndex, out var checkpointId))
            throw new InvalidOperationException("No preparing checkpoint exists for the completed iteration.");
        await using var db = _dbFactory();
        var artifacts = await new Emds.Data.Repositories.WorkflowArtifactRepository(db)
            .ListByRunAndIterationAsync(_options.Run.RunId, context.IterationIndex, ct).ConfigureAwait(false);
        var requiredNames = new HashSet<string>(_options.RequiredOutputBindings, StringComparer.OrdinalIgnoreCase);
        // A required name matches either an artifact's binding name or its role, ignoring case. An
        // artifact with binding "out1" and role "Summary" satisfies a required "summary".
        var ready = artifacts.Where(a => requiredNames.Contains(a.BindingName) || requiredNames.Contains(a.Role)).ToList();
        // Both names of each matched artifact count as found.
        var found = ready.SelectMany(a => new[] { a.BindingName, a.Role }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sorted so the error lists missing names in a stable order.
        var missing = requiredNames.Where(name => !found.Contains(name)).OrderBy(name => name).ToArray();
        if (missing.Length > 0) throw new InvalidOperationException("The iteration cannot commit because required outputs are missing: " + string.Join(", ", missing));
        // Each matched artifact must be consumable, not just one per required name.
        if (ready.Any(a => !WorkflowArtifactStates.IsConsumable(a.State))) throw new InvalidOperationException("Every required checkpoint output must be ready.");
        // SingleOrDefault itself throws InvalidOperationException when two artifacts match
        // next_input. It yields null when none matches, which the ?? turns into an error.
        var nextInput = ready.SingleOrDefault(a => string.Equals(a.BindingName, "next_input", StringComparison.OrdinalIgnoreCase) || string.Equals(a.Role, "next_input", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The iteration did not produce exactly one next_input artifact.");
        await new Emds.Data.Repositories.WorkflowCheckpointRepository(db).CommitAsync(checkpointId, ready.Select(a => a.Id).ToArray(), nextInput.Id, _utcNow(), ct).ConfigureAwait(false);
        // Removed only after the commit returns. If the commit throws, the entry stays, so a later
        // failure callback can still mark the checkpoint failed.
        _active.Remove(context.IterationIndex);
    }
    public Task OnIterationFailedAsync(WorkflowIterationContext context, Exception error, CancellationToken ct) => MarkFailedAsync(context, "iteration_failed", error.Message, ct);
    public Task OnIterationCancelledAsync(WorkflowIterationContext context, CancellationToken ct) => MarkFailedAsync(context, "iteration_cancelled", "The iteration was cancelled before commit.", ct);
    private async Task MarkFailedAsync(WorkflowIterationContext context, string code, string message, CancellationToken ct)
    {
        // Iterations of other steps, or ones never prepared, are ignored without error.
        if (!Observes(context.LoopStepId) || !_active.TryGetValue(context.IterationIndex, out var checkpointId)) return;
        await using var db = _dbFactory();
        await new Emds.Data.Repositories.WorkflowCheckpointRepository(db).MarkFailedAsync(checkpointId, code, message, _utcNow(), ct).ConfigureAwait(false);
        _active.Remove(context.IterationIndex);
    }
    internal static string CanonicalScalarVariables(IReadOnlyDictionary<string, object?> variables)
    {
        // Drops keys starting with "__" and any non-scalar value such as a list. A null value is
        // kept, so {"a":1,"__x":2,"b":[…]} keeps only "a".
        var values = variables.Where(pair => !pair.Key.StartsWith("__", StringComparison.Ordinal) && (pair.Value is null or string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or Guid or DateTime))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The filtered dictionary is serialized first and then normalized by the shared contract
        // helper.
        return WorkflowCheckpointContracts.CanonicalizeVariablesJson(JsonSerializer.Serialize(values));
    }
    private static void ValidateOptions(WorkflowCheckpointCoordinatorOptions options)
    {
        // Empty GUIDs and a missing revision id are rejected up front, so a checkpoint is never
        // prepared without full coordinates.
        if (options.Run.RunId == Guid.Empty || options.Run.WorkspaceId == Guid.Empty || options.Run.WorkflowDefinitionId == Guid.Empty || options.Run.WorkflowDefinitionRevisionId is null)
            throw new ArgumentException("Complete run, workspace, definition, and revision coordinates are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkflowDefinitionRevisionSha256); ArgumentException.ThrowIfNullOrWhiteSpace(options.RunKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.LoopStepId); ArgumentException.ThrowIfNullOrWhiteSpace(options.ExecutionFingerprintJson);
        // next_input is checked case-insensitively, matching how artifacts are matched at
        // completion.
        if (options.RequiredOutputBindings.Count == 0 || !options.RequiredOutputBindings.Contains("next_input", StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Checkpoint outputs must include next_input.");
        // Attempts count from 1.
        if (options.AttemptNumber < 1) throw new ArgumentOutOfRangeException(nameof(options.AttemptNumber));
    }
}
