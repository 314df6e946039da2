/*
 * Records that a step run reads or writes one artifact under a binding name; a new binding
 * defaults to a required input at ordinal zero.
 */
namespace Emds.Core.Domain;

public class WorkflowArtifactBinding
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public Guid StepRunId { get; set; }
    public Guid ArtifactId { get; set; }
    public string Direction { get; set; } = WorkflowArtifactDirections.Input;
    public string BindingName { get; set; } = string.Empty;
    public int Ordinal { get; set; }
    public bool IsRequired { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
