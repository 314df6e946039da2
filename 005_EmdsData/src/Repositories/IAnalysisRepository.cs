/*
 * Contract for getting, listing by study, creating, updating and deleting Analysis records by Guid
 * id, each with an optional cancellation token.
 */
using Emds.Core.Domain;

namespace Emds.Data.Repositories;

public interface IAnalysisRepository
{
    Task<Analysis?> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Analysis>> ListByStudyAsync(Guid studyId, CancellationToken ct = default);
    Task<Analysis> CreateAsync(Analysis analysis, CancellationToken ct = default);
    Task UpdateAsync(Analysis analysis, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
