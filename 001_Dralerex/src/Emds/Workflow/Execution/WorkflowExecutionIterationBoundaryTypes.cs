/*
 * Declares the data that goes into and comes out of a workflow run: step events, the run result
 * with its variables, artifacts and collection tables, options for resuming a loop from a
 * checkpoint, the per-iteration context, and artifact references. Only the resume options hold
 * logic, a Validate check.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Emds.Workflow.Execution;

public sealed record StepEvent(
    string StepId,
    string StepName,
    string StepType,
    StepEventStatus Status,
    string? Message,
    DateTime TimestampUtc);

public sealed class WorkflowExecutionResult
{
    /// <summary>
    /// Starts as true, so a result reports success unless code sets it to false.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// These setters are internal, so only code in this assembly can fill in the resume details.
    /// </summary>
    public Guid? SourceCheckpointId { get; internal set; }
    public int? ResumeStartIterationIndex { get; internal set; }
    public int ReusedIterationCount { get; internal set; }
    public Dictionary<string, object?> Variables { get; } = new();
    /// <summary>
    /// Keys are compared ignoring case, so "Out" and "out" name the same artifact.
    /// </summary>
    public Dictionary<string, WorkflowArtifactReference> Artifacts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<StepEvent> Events { get; } = new();
    internal Dictionary<string, DataTable> CollectionAccumulators { get; } = new();
}

public sealed record WorkflowExecutionResumeOptions(
    string LoopStepId,
    int NextIterationIndex,
    Guid SourceCheckpointId)
{
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(LoopStepId);
        // Zero passes, so resuming at the first iteration is allowed, while -1 throws.
        if (NextIterationIndex < 0) throw new ArgumentOutOfRangeException(nameof(NextIterationIndex));
        if (SourceCheckpointId == Guid.Empty) throw new ArgumentException("A source checkpoint id is required.", nameof(SourceCheckpointId));
    }
}

public sealed record WorkflowIterationContext(
    string LoopStepId,
    string LoopName,
    int IterationIndex,
    object? IterationValue,
    IReadOnlyDictionary<string, object?> Variables);

public sealed class WorkflowIterationBoundaryException : Exception
{
    public WorkflowIterationBoundaryException(string message, Exception? innerException)
        : base(message, innerException) { }
}

public sealed record WorkflowArtifactReference(
    Guid ArtifactId,
    string ContractVersion,
    string Kind,
    string Role,
    string BindingName,
    Guid WorkspaceId,
    Guid RunId,
    int? IterationIndex,
    string SchemaSha256,
    string ContentSha256,
    string LocatorJson);

public sealed record WorkflowArtifactOutput(
    string Port,
    string StoreAs,
    WorkflowArtifactReference Reference,
    object? Value = null);
