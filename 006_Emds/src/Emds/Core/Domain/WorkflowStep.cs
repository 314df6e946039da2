namespace Emds.Core.Domain;

/// <summary>
/// One step of a workflow definition kept as a row, with its config JSON and the task it is
/// linked to. A task has at most one linked step.
/// </summary>
public class WorkflowStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkflowDefinitionId { get; set; }
    public Guid? LinkedTaskId { get; set; }
    public string ConfigJson { get; set; } = "{}";
}
