/*
 * Declares one creation service per record level (workspace, study, analysis and task), each
 * taking its own request type and returning the created domain record.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.Data.Services;

public interface IWorkspaceCreationService
{
    Task<Workspace> CreateAsync(WorkspaceCreationRequest request, CancellationToken ct = default);
}

public interface IStudyCreationService
{
    Task<Study> CreateAsync(StudyCreationRequest request, CancellationToken ct = default);
}

public interface IAnalysisCreationService
{
    Task<Analysis> CreateAsync(AnalysisCreationRequest request, CancellationToken ct = default);
}

public interface ITaskCreationService
{
    Task<EmdsTask> CreateAsync(TaskCreationRequest request, CancellationToken ct = default);
}
