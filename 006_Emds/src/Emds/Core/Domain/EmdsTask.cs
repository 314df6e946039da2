/*
 * Describes one step of an analysis as a record that can nest. ParentTaskId and ParentTask point
 * to an optional parent step, and ChildTasks holds the steps below it, so tasks form a tree. The
 * study and workspace ids are stored on the task itself beside AnalysisId. Results and ChildTasks
 * start as empty lists rather than null.
 */
namespace Emds.Core.Domain;

/// <summary>
/// An EMDS analysis step (e.g., NodeWeighting, BayesFusion).
/// </summary>
public class EmdsTask
{
    public Guid TaskId { get; set; } = Guid.NewGuid();
    public Guid AnalysisId { get; set; }
    public Analysis? Analysis { get; set; }
    public Guid StudyId { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid? ParentTaskId { get; set; }
    public EmdsTask? ParentTask { get; set; }

    public string Name { get; set; } = string.Empty;
    public string EngineType { get; set; } = string.Empty;
    public string? ModelPath { get; set; }
    public string? InputTables { get; set; }
    public string? ResultTables { get; set; }
    public string? OutputLayerName { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Optional: associated workflow definition.</summary>
    public Guid? WorkflowDefinitionId { get; set; }
    public WorkflowDefinition? WorkflowDefinition { get; set; }

    public List<Result> Results { get; set; } = new();

    public List<EmdsTask> ChildTasks { get; set; } = new();
}
