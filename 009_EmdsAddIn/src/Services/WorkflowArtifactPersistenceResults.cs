using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>A workflow artifact could not be written, read or verified; <see cref="Code"/> names the fault.</summary>
public sealed class WorkflowArtifactPersistenceException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}

/// <summary>The artifact as committed; Reused when a ready artifact with the same content already stood.</summary>
public sealed record WorkflowArtifactCommitResult(WorkflowArtifact Artifact, bool Reused, string? Error = null);

/// <summary>Counts of a reconciliation pass over artifacts, with its diagnostics.</summary>
public sealed record WorkflowArtifactReconciliationResult(
    int Ready, int Failed, int Orphaned, int Missing, int Deleted, IReadOnlyList<string> Diagnostics);
