namespace Emds.Core.Domain;

/// <summary>
/// One immutable, canonical snapshot of a workflow definition's payload. Numbers count from 1
/// within a definition.
/// </summary>
public class WorkflowDefinitionRevision
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkflowDefinitionId { get; set; }
    public WorkflowDefinition WorkflowDefinition { get; set; } = null!;
    public int RevisionNumber { get; set; }
    public string Payload { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public string? ChangeSummary { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<WorkflowRun> WorkflowRuns { get; set; } = new List<WorkflowRun>();
}

/// <summary>One execution of a workflow (a baseline run, or a scenario/resumed child run).</summary>
public class WorkflowRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? WorkspaceId { get; set; }
    public Workspace? Workspace { get; set; }
    public Guid? StudyId { get; set; }
    public Study? Study { get; set; }
    public Guid? AnalysisId { get; set; }
    public Analysis? Analysis { get; set; }
    public Guid? WorkflowDefinitionId { get; set; }
    public WorkflowDefinition? WorkflowDefinition { get; set; }
    public Guid? WorkflowDefinitionRevisionId { get; set; }
    public WorkflowDefinitionRevision? WorkflowDefinitionRevision { get; set; }
    public Guid? ParentRunId { get; set; }
    public WorkflowRun? ParentRun { get; set; }
    public string RunKind { get; set; } = "baseline";
    public Guid? ScenarioId { get; set; }
    public string? Label { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "running";
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public DateTime? EndTime { get; set; }
    public long DurationMs { get; set; }
    public string? EmdsVersion { get; set; }
    public string? GisEnvironment { get; set; }
    public string? GisVersion { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public List<WorkflowRun> ChildRuns { get; set; } = new List<WorkflowRun>();
    public List<WorkflowStepRun> StepRuns { get; set; } = new List<WorkflowStepRun>();
    public List<ResultLineage> ResultLineages { get; set; } = new List<ResultLineage>();
}

/// <summary>One step of a workflow run, with the engine, inputs and output summary it used.</summary>
public class WorkflowStepRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public WorkflowRun Run { get; set; } = null!;
    public Guid? TaskId { get; set; }
    public EmdsTask? Task { get; set; }
    public Guid? ParentStepRunId { get; set; }
    public WorkflowStepRun? ParentStepRun { get; set; }
    public List<WorkflowStepRun> ChildStepRuns { get; set; } = new List<WorkflowStepRun>();
    public Guid? ModelSnapshotId { get; set; }
    public ModelSnapshot? ModelSnapshot { get; set; }
    public Guid? ResultId { get; set; }
    public Result? Result { get; set; }
    public int StepIndex { get; set; }
    public string WorkflowStepId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? EngineType { get; set; }
    public string? EngineVersion { get; set; }
    public string Status { get; set; } = "running";
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public DateTime? EndTime { get; set; }
    public long DurationMs { get; set; }
    public long? RowsProcessed { get; set; }
    public string? ParametersJson { get; set; }
    public string? FieldMappingsJson { get; set; }
    public string? InputRefsJson { get; set; }
    public string? OutputSummaryJson { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<ResultLineage> ResultLineages { get; set; } = new List<ResultLineage>();
}
