/*
 * Records one activity of a workflow definition through the required WorkflowDefinitionId.
 * SourceActivityId and ParentActivityId are bare nullable ids with no navigation properties. Every
 * timestamp is nullable with no default, unlike task records, which stamp UtcNow when created.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Workflow-scoped activity log.
/// </summary>
public class MetadataActivity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkflowDefinitionId { get; set; }
    public WorkflowDefinition? WorkflowDefinition { get; set; }

    public string? ActivityName { get; set; }
    public Guid? SourceActivityId { get; set; }
    public string? CreationUserNames { get; set; }
    public DateTime? CreationDateTime { get; set; }
    public string? InputParameters { get; set; }
    public string? OutputParameters { get; set; }
    public string? ExecutionUserName { get; set; }
    public DateTime? ExecutionStartDateTime { get; set; }
    public DateTime? ExecutionEndDateTime { get; set; }
    public Guid? ParentActivityId { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
}
