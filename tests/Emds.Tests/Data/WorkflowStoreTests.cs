/*
 * Exercises the data layer for workflow provenance revisions, artifacts and iteration checkpoints
 * on one SQLite in-memory database. The database lives only while _connection stays open. The
 * constructor opens that connection before building the context, and Dispose closes the context
 * before the connection. Artifact and Finalization build the minimal valid inputs, and
 * ReadyArtifact walks an artifact through every state up to ready, which the checkpoint commit
 * needs. The tests cover normalization of stored text, idempotent creation by key, the allowed
 * state moves and the lease rules of resume claims.
 */
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace Emds.Tests.Data;

/// <summary>Provenance revisions, workflow artifacts and iteration checkpoints on an in-memory catalog.</summary>
public sealed class WorkflowStoreTests : IDisposable
{
    /// <summary>
    /// These are 64 hex characters, the length of a hex SHA-256 digest. The checkpoint test passes
    /// it in upper case and expects it back in lower case.
    /// </summary>
    private static readonly string Sha = new('a', 64);
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly EmdsDbContext _db;
    private readonly WorkflowArtifactRepository _artifacts;
    private readonly Guid _workspace = Guid.NewGuid(), _run = Guid.NewGuid(), _step = Guid.NewGuid();

    public WorkflowStoreTests()
    {
        // An in-memory SQLite database exists only while a connection to it is open. So the
        // connection is opened here and shared by every context built on it, including the second
        // one in the checkpoint test.
        _connection.Open();
        _db = EmdsDbContextFactory.CreateInMemory(_connection);
        _artifacts = new WorkflowArtifactRepository(_db);
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// StorageScheme is given padded and in mixed case, and the artifact test expects AllocateAsync
    /// to store it as WorkflowArtifactStorageSchemes.ProviderLocator.
    /// </summary>
    private WorkflowArtifact Artifact(string key, DateTime? createdAt = null) => new()
    {
        WorkspaceId = _workspace, RunId = _run, Role = "output", BindingName = "out", LogicalName = "scores",
        SchemaJson = "{}", SchemaSha256 = Sha, LocatorJson = """{"table":"scores"}""", IdempotencyKey = key,
        StorageScheme = " Provider_Locator ", CreatedAt = createdAt ?? DateTime.UtcNow,
    };

    private WorkflowArtifactFinalization Finalization(Guid artifactId) => new(
        """{"table":"scores"}""", 3, 2, null, Sha, "sha256", DateTime.UtcNow,
        [new WorkflowArtifactBinding { RunId = _run, StepRunId = _step, ArtifactId = artifactId, Direction = "Output", BindingName = "out" }], []);

    /// <summary>
    /// The moves Allocated to Writing and Writing to Validating must happen in that order, because
    /// FinalizeReadyAsync refuses an artifact that is not validating.
    /// </summary>
    private async Task<WorkflowArtifact> ReadyArtifact(string key)
    {
        var artifact = await _artifacts.AllocateAsync(Artifact(key));
        await _artifacts.TryTransitionAsync(artifact.Id, WorkflowArtifactStates.Allocated, WorkflowArtifactStates.Writing);
        await _artifacts.TryTransitionAsync(artifact.Id, WorkflowArtifactStates.Writing, WorkflowArtifactStates.Validating);
        return await _artifacts.FinalizeReadyAsync(artifact.Id, Finalization(artifact.Id));
    }

    [Fact]
    public async Task Revisions_AreReusedForTheSameCanonicalPayload()
    {
        var workspace = new Workspace { Name = "W" };
        var definition = new WorkflowDefinition { WorkspaceId = workspace.WorkspaceId, Name = "Flow" };
        _db.AddRange(workspace, definition);
        await _db.SaveChangesAsync();
        var provenance = new ProvenanceRepository(_db);
        var id = definition.WorkflowDefinitionId;

        // Revision identity follows a canonical form of the JSON that ignores key order and
        // whitespace but keeps array order. So 'same' reuses revision 1 and 'changed' creates
        // revision 2. 'back' equals the first payload but still gets a new revision 3, carrying
        // the first one's hash.
        var first = await provenance.EnsureWorkflowRevisionAsync(id, """{"b":1,"a":[1,2]}""", "first");
        var same = await provenance.EnsureWorkflowRevisionAsync(id, """{ "a": [1, 2], "b": 1 }""", "reformatted");
        var changed = await provenance.EnsureWorkflowRevisionAsync(id, """{"a":[2,1],"b":1}""", "changed");
        var back = await provenance.EnsureWorkflowRevisionAsync(id, """{"b":1,"a":[1,2]}""", "back");

        Assert.Equal((1, first.Id), (same.RevisionNumber, same.Id));
        Assert.Equal((2, 3), (changed.RevisionNumber, back.RevisionNumber));
        Assert.Equal(first.PayloadSha256, back.PayloadSha256);
    }

    [Fact]
    public async Task Artifacts_MoveOnlyAlongAllowedTransitions()
    {
        var artifact = await _artifacts.AllocateAsync(Artifact("run/out/0"));
        Assert.Equal((WorkflowArtifactStates.Allocated, 1, WorkflowArtifactStorageSchemes.ProviderLocator), (artifact.State, artifact.SchemaVersion, artifact.StorageScheme));
        // Allocating again with the same idempotency key returns the existing artifact instead of
        // creating another.
        Assert.Equal(artifact.Id, (await _artifacts.AllocateAsync(Artifact("run/out/0"))).Id);

        // Disallowed moves, such as skipping writing or entering ready by a plain transition,
        // throw ArgumentException rather than returning false.
        await Assert.ThrowsAsync<ArgumentException>(() => _artifacts.TryTransitionAsync(artifact.Id, "allocated", "validating"));
        await Assert.ThrowsAsync<ArgumentException>(() => _artifacts.TryTransitionAsync(artifact.Id, "validating", "ready"));
        // State names are trimmed and matched without case, so ' Allocated ' works. The retry that
        // follows returns false because the artifact has already left allocated.
        Assert.True(await _artifacts.TryTransitionAsync(artifact.Id, " Allocated ", "writing"));
        Assert.False(await _artifacts.TryTransitionAsync(artifact.Id, "allocated", "writing"));
        // Finalizing is refused while the artifact is still writing; it must reach validating
        // first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _artifacts.FinalizeReadyAsync(artifact.Id, Finalization(artifact.Id)));
        Assert.True(await _artifacts.TryTransitionAsync(artifact.Id, "writing", "validating"));
        // GetReadyAsync returns null until the artifact is ready, even though it exists.
        Assert.Null(await _artifacts.GetReadyAsync(artifact.Id));

        var ready = await _artifacts.FinalizeReadyAsync(artifact.Id, Finalization(artifact.Id));

        Assert.Equal((WorkflowArtifactStates.Ready, 3L, DateTimeKind.Utc), (ready.State, ready.RowCount, ready.ReadyAt!.Value.Kind));
        // With a workspace id given, the artifact is found only in its own workspace.
        Assert.NotNull(await _artifacts.GetReadyAsync(artifact.Id, _workspace));
        Assert.Null(await _artifacts.GetReadyAsync(artifact.Id, Guid.NewGuid()));
        Assert.Equal(artifact.Id, Assert.Single(await _artifacts.GetOutputsForStepAsync(_step)).ArtifactId);
        // Once an artifact is ready, it can no longer be marked failed.
        Assert.False(await _artifacts.MarkFailedAsync(artifact.Id, "late", "too late"));

        var stale = await _artifacts.AllocateAsync(Artifact("run/stale/0", DateTime.UtcNow.AddHours(-2)));
        // An input artifact that is not ready, like the stale allocated one, blocks the
        // allocation, while a ready input is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _artifacts.AllocateAsync(Artifact("run/next/0"), [stale.Id]));
        await _artifacts.AllocateAsync(Artifact("run/next/0"), [ready.Id]);
        // Only the stale artifact, created two hours ago, is both incomplete and older than the
        // one-hour cutoff. The ready artifact and the fresh allocation are not returned.
        Assert.Equal(stale.Id, Assert.Single(await _artifacts.FindIncompleteOlderThanAsync(DateTime.UtcNow.AddHours(-1))).Id);
        Assert.True(await _artifacts.MarkCancelledAsync(stale.Id, "orphan", null));
    }

    [Fact]
    public async Task Checkpoints_PrepareCommitAndHandOutOneResumeClaimAtATime()
    {
        var checkpoints = new WorkflowCheckpointRepository(_db);
        Guid definition = Guid.NewGuid(), revision = Guid.NewGuid(), parent = Guid.NewGuid();
        WorkflowIterationCheckpoint Point(int iteration = 0) => new()
        {
            WorkspaceId = _workspace, WorkflowDefinitionId = definition, WorkflowDefinitionRevisionId = revision,
            WorkflowDefinitionRevisionSha256 = Sha.ToUpperInvariant(), RunId = _run, ParentRunId = parent, LoopStepId = " loop ",
            RunKind = "Baseline", IterationIndex = iteration, IterationVariablesJson = """{"b":1, "a":2}""",
            ExecutionFingerprintJson = """{"model":"m"}""", IdempotencyKey = "run/loop/0", CreatedByProduct = "p", CreatedByVersion = "1",
        };
        // PrepareAsync normalizes the row: the variables JSON is sorted and compacted, LoopStepId
        // is trimmed, the revision hash is lower-cased, and the status starts as preparing.
        var prepared = await checkpoints.PrepareAsync(Point());
        Assert.Equal(("preparing", """{"a":2,"b":1}""", "loop", Sha), (prepared.Status, prepared.IterationVariablesJson, prepared.LoopStepId, prepared.WorkflowDefinitionRevisionSha256));
        Assert.Equal(prepared.Id, (await checkpoints.PrepareAsync(Point())).Id);
        // Reusing the idempotency key with a different iteration index is treated as a conflict,
        // not as a reuse.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkpoints.PrepareAsync(Point(iteration: 1)));

        var pending = await _artifacts.AllocateAsync(Artifact("run/pending/0"));
        var ready = await ReadyArtifact("run/out/0");
        // Commit refuses a set that contains an artifact that is not ready. A repeated id in the
        // set, as in the next call, is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkpoints.CommitAsync(prepared.Id, [ready.Id, pending.Id], ready.Id, DateTime.UtcNow));
        var committed = await checkpoints.CommitAsync(prepared.Id, [ready.Id, ready.Id], ready.Id, DateTime.UtcNow);
        Assert.Equal(("committed", WorkflowCheckpointContracts.CanonicalArtifactSetChecksum), (committed.Status, committed.ChecksumAlgorithm));
        Assert.Equal(prepared.Id, (await checkpoints.GetLatestCommittedAsync(_run, "loop"))!.Id);
        // The requirements differ from the stored row in the case of the run kind and the layout
        // of the fingerprint JSON, and they still match.
        var eligibility = await checkpoints.EvaluateResumeEligibilityAsync(prepared.Id,
            new WorkflowCheckpointResumeRequirements(_workspace, definition, revision, Sha, "loop", "baseline", null, """{ "model": "m" }"""));
        Assert.True(eligibility.IsEligible, eligibility.Code);

        // The resume runs later on a context of its own; this one still tracks the pre-commit row.
        using var resumeDb = EmdsDbContextFactory.CreateInMemory(_connection);
        checkpoints = new WorkflowCheckpointRepository(resumeDb);
        var (at, lease, first, second) = (DateTime.UtcNow, TimeSpan.FromMinutes(15), Guid.NewGuid(), Guid.NewGuid());
        string tokenA = new('A', 32), tokenB = new('B', 32);
        // The first claim at 'at' holds until at + 15 minutes. A second claimant at + 5 is
        // refused, and at exactly + 15 the lease has run out and the claim passes to the second
        // claimant.
        Assert.True((await checkpoints.TryClaimResumeAsync(prepared.Id, first, tokenA, at, lease)).Acquired);
        var refused = await checkpoints.TryClaimResumeAsync(prepared.Id, second, tokenB, at.AddMinutes(5), lease);
        Assert.Equal((false, "already_claimed"), (refused.Acquired, refused.Code));
        Assert.True((await checkpoints.TryClaimResumeAsync(prepared.Id, second, tokenB, at.AddMinutes(15), lease)).Acquired);

        WorkflowRunResumeSource Source(Guid child) => new()
        {
            ChildRunId = child, SourceCheckpointId = prepared.Id, SourceRunId = _run, ParentRunId = parent, WorkspaceId = _workspace,
            WorkflowDefinitionId = definition, WorkflowDefinitionRevisionId = revision,
            ExecutionFingerprintSha256 = prepared.ExecutionFingerprintSha256, CreatedByProduct = "p", CreatedByVersion = "1",
        };
        // At + 16 the first token no longer holds the claim, so only the second claim can be
        // consumed, which records the resume source for that child run.
        Assert.False(await checkpoints.ConsumeResumeClaimAsync(Source(first), tokenA, at.AddMinutes(16)));
        Assert.True(await checkpoints.ConsumeResumeClaimAsync(Source(second), tokenB, at.AddMinutes(16)));
        Assert.Equal(prepared.Id, (await checkpoints.GetResumeSourceAsync(second))!.SourceCheckpointId);
        // After the claim is consumed, the checkpoint hands out no new claim, even long after the
        // lease would have expired.
        Assert.False((await checkpoints.TryClaimResumeAsync(prepared.Id, first, tokenA, at.AddHours(2), lease)).Acquired);
    }
}
