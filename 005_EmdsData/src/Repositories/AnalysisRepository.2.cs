/*
 * Reads and writes Analysis rows through the EF Core context held for the repository's lifetime.
 * Reads return untracked entities, and each write method saves at once, so callers get persisted
 * state back with no separate save step.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;
namespace Emds.Data.Repositories;
 
public sealed class AnalysisRepository : IAnalysisRepository
{
    private readonly EmdsDbContext _ctx;
    public AnalysisRepository(EmdsDbContext ctx) => _ctx = ctx;
 
    /// <summary>
    /// Returns null when no row has this id; the entity is untracked, so edits to it are persisted
    /// only by passing it to UpdateAsync.
    /// </summary>
    public Task<Analysis?> GetAsync(Guid id, CancellationToken ct = default) =>
        _ctx.Analyses
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.AnalysisId == id, ct);
 
    public async Task<IReadOnlyList<Analysis>> ListByStudyAsync(
        Guid studyId, CancellationToken ct = default)
    {
        return await _ctx.Analyses
            .AsNoTracking()
            .Where(a => a.StudyId == studyId)
            .OrderBy(a => a.Name)
            .ToListAsync(ct);
    }
 
    public async Task<Analysis> CreateAsync(
        Analysis analysis, CancellationToken ct = default)
    {
        // One UtcNow reading feeds both stamps, so a new row starts with identical created and
        // updated times.
        analysis.CreatedAt = analysis.UpdatedAt = DateTime.UtcNow;
        _ctx.Analyses.Add(analysis);
        await _ctx.SaveChangesAsync(ct);
        return analysis;
    }
 
    public async Task UpdateAsync(
        Analysis analysis, CancellationToken ct = default)
    {
        analysis.UpdatedAt = DateTime.UtcNow;
        _ctx.Analyses.Update(analysis);
        await _ctx.SaveChangesAsync(ct);
    }
 
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities the context already tracks before querying; a missing id
        // returns quietly, so a repeated delete does nothing.
        var a = await _ctx.Analyses.FindAsync([id], ct);
        if (a is null) return;
        _ctx.Analyses.Remove(a);
        await _ctx.SaveChangesAsync(ct);
    }
}
