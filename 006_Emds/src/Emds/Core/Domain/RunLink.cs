namespace Emds.Core.Domain;

/// <summary>
/// Links a workflow run (named by its orchestrator task id) to the run it was made from. IsShared
/// marks a run that is shared and locked against scenario edits.
/// </summary>
public class RunLink
{
    public Guid RunLinkId { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public Guid? PriorRunId { get; set; }
    public bool IsShared { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
