namespace Emds.AddIn.Services;

/// <summary>
/// Where a pipeline step's wizard works: the task's workspace, study, analysis and parent task,
/// the study's overlay dataset name and the workspace geodatabase path (empty when unknown).
/// </summary>
public sealed record WorkflowContext(
    Guid WorkspaceId,
    Guid StudyId,
    Guid AnalysisId,
    Guid? ParentTaskId,
    string OutputName,
    string GdbPath);
