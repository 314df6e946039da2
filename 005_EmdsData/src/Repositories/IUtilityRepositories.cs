/*
 * Declares storage contracts for the workspace, study, analysis and task hierarchy, each with get,
 * create, update and delete plus a list by its parent's id.
 */
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

public interface IAnalysisRepository
{
    Task<Analysis> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Analysis>> ListByStudyAsync(Guid studyId, CancellationToken ct = default);
    Task<Analysis> CreateAsync(Analysis analysis, CancellationToken ct = default);
    Task UpdateAsync(Analysis analysis, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IStudyRepository
{
    Task<Study> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Study>> ListByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
    Task<Study> CreateAsync(Study study, CancellationToken ct = default);
    Task UpdateAsync(Study study, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface ITaskRepository
{
    /// <summary>
    /// Returns EmdsTask, the domain task type, not System.Threading.Tasks.Task.
    /// </summary>
    Task<EmdsTask> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<EmdsTask>> ListByAnalysisAsync(Guid analysisId, CancellationToken ct = default);
    /// <summary>
    /// Tasks can also nest: this lists tasks by a parent task id, alongside ListByAnalysisAsync,
    /// which lists them by their analysis.
    /// </summary>
    Task<IReadOnlyList<EmdsTask>> ListChildrenAsync(Guid parentTaskId, CancellationToken ct = default);
    Task<EmdsTask> CreateAsync(EmdsTask task, CancellationToken ct = default);
    Task UpdateAsync(EmdsTask task, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
