/*
 * A directed lineage link between two artifacts in one run, made by a step run, naming both
 * bindings; the kind defaults to derived.
 */
namespace Emds.Core.Domain;

public class WorkflowArtifactEdge
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public Guid FromArtifactId { get; set; }
    public Guid ToArtifactId { get; set; }
    public Guid StepRunId { get; set; }
    public string EdgeKind { get; set; } = WorkflowArtifactEdgeKinds.Derived;
    public string InputBinding { get; set; } = string.Empty;
    public string OutputBinding { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
