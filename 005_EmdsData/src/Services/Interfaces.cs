/*
 * Declares creation services, each taking its own request type and asynchronously returning the
 * created Workspace, Study or EmdsTask.
 */
using Emds.Core.Domain;

namespace Emds.Data.Services;

public interface IWorkspaceCreationService
{
    Task<Workspace> CreateAsync(WorkspaceCreationRequest request, CancellationToken ct = default);
}

public interface IStudyCreationService
{
    Task<Study> CreateAsync(StudyCreationRequest request, CancellationToken ct = default);
}

public interface ITaskCreationService
{
    Task<EmdsTask> CreateAsync(TaskCreationRequest request, CancellationToken ct = default);
}
