/*
 * A named list of activities owned by a workspace, with a JSON payload defaulting to "{}" and a
 * failure mode defaulting to stop_partial; both timestamps start at UTC construction time.
 */
namespace Emds.Core.Domain;

/// <summary>
/// Named sequence of EMDS activities.
/// </summary>
public class WorkflowDefinition
{
    public Guid WorkflowDefinitionId { get; set; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Workspace Workspace { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    public string FailureMode { get; set; } = "stop_partial";

    public string Payload { get; set; } = "{}";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public List<MetadataActivity> Activities { get; set; } = new();
}
