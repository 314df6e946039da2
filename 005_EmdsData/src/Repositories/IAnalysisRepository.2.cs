/*
 * Contract for storing analyses: lookup by id, listing by study id, and create, update and delete,
 * each async and cancellable.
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
