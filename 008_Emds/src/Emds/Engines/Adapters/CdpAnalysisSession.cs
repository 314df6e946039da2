/*
 * Wraps a WdObjectLibrary for analysis queries. The constructor loads every criterion, sorted by
 * level and then by block, and throws if the library reports an error. Each query method first
 * checks for disposal. It then runs its library call on a thread-pool task under one shared lock,
 * because all calls use the same library and read its Error state straight afterwards.
 * GetContributionsAsync fills in a default target and source from ContributionCriteria and Levels,
 * then passes them to QueryContributionsAsync.
 */
using System.Data;
using CDPNet;
using Emds.Engines.Contracts;
using WDObjNet;

namespace Emds.Engines.Adapters;

internal sealed class CdpAnalysisSession : ICdpAnalysisSession, IDisposable
{
    private readonly WdObjectLibrary _lib;
    private bool _disposed;
    /// <summary>
    /// Serialises every library call so that the call and the read of _lib.Error that follows it
    /// belong to the same operation.
    /// </summary>
    private readonly object _libLock = new();

    public CdpAnalysisSession(
        WdObjectLibrary lib,
        IReadOnlyList<CdpHierarchyLevel> levels,
        IReadOnlyList<CdpLeafCriterion> lowestCriteria)
    {
        _lib = lib;
        Levels = levels;
        LowestCriteria = lowestCriteria;
        var criteria = lib.RetrieveAllCriteria(-1, true);
        if (lib.Error is { ErrorNumber: not 0 } ce)
            throw new InvalidOperationException($"CDP criteria: {ce.ErrorDescription}");
        // Sorting by LevelId and then HBlockId means the default target in GetContributionsAsync
        // is the lowest-level criterion with the smallest block id.
        ContributionCriteria = criteria.Rows.Cast<DataRow>()
            .Select(r => new CdpContributionCriterion(
                Convert.ToInt32(r["HBlockID"]),
                Convert.ToInt32(r["Level"]),
                Convert.ToString(r["Name"]) ?? string.Empty))
            .OrderBy(c => c.LevelId)
            .ThenBy(c => c.HBlockId)
            .ToList();
    }

    public IReadOnlyList<CdpHierarchyLevel> Levels { get; }
    public IReadOnlyList<CdpLeafCriterion> LowestCriteria { get; }
    public IReadOnlyList<CdpContributionCriterion> ContributionCriteria { get; }

    public async Task<DataTable> GetContributionsAsync(
        int targetBlockId = 0, int targetLevelId = -99, CancellationToken ct = default)
    {
        // Zero selects the first sorted criterion. First() throws if ContributionCriteria is
        // empty.
        var target = targetBlockId == 0
            ? ContributionCriteria.First().HBlockId
            : targetBlockId;
        // The -99 sentinel takes the first level, in Levels order, whose LevelId is above the
        // target's level. For example, with a target at level 2 and Levels 1, 2, 3, the source is
        // 3. It throws if no such level exists or the target block is unknown.
        var source = targetLevelId == -99
            ? Levels.Where(l => l.LevelId > ContributionCriteria.First(c => c.HBlockId == target).LevelId)
                    .Select(l => l.LevelId).First()
            : targetLevelId;
        var result = await QueryContributionsAsync(target, source, ct);
        if (result.ErrorNumber != 0)
            throw new InvalidOperationException(result.ErrorDescription);
        return result.Table;
    }

    public Task<CdpContributionResult> QueryContributionsAsync(
        int targetHBlockId, int sourceLevelId, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var target = targetHBlockId;
            var level = sourceLevelId;
            // The library may change the ref arguments, so the result records the values after the
            // call rather than the ones requested.
            var (table, info) = LockedCall(() => (_lib.RetrieveContributions(ref target, ref level), _lib.Error));
            ct.ThrowIfCancellationRequested();
            // When a table comes back together with a non-zero error, the result is returned
            // rather than thrown, and the caller must check ErrorNumber.
            return table is not null
                ? new CdpContributionResult(
                    table, target, level, info?.ErrorNumber ?? 0, info?.ErrorDescription ?? string.Empty)
                : throw new InvalidOperationException(
                    "CDP contributions returned no table. " + info?.ErrorDescription);
        }, ct);
    }

    public Task<DataTable> GetSensitivityAsync(int focusAltRank = 1, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // A rank of 1 is passed to the library as -1, and other ranks are passed unchanged.
            var focus = focusAltRank == 1 ? -1 : focusAltRank;
            return LockedCall(() => ValidateTable(_lib.RetrieveSensitivity(focus), "sensitivity"));
        }, ct);
    }

    public Task<DataTable> GetTradeOffsAsync(int refBlockId, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var block = refBlockId;
            return LockedCall(() => ValidateTable(_lib.RetrieveTradeOffs(ref block), "tradeoffs"));
        }, ct);
    }

    private T LockedCall<T>(Func<T> call)
    {
        lock (_libLock)
            return call();
    }

    private DataTable ValidateTable(DataTable? table, string operation)
    {
        // This runs inside LockedCall, so the error read belongs to the call just made.
        if (_lib.Error is { ErrorNumber: not 0 } error)
            throw new InvalidOperationException($"CDP {operation}: {error.ErrorDescription}");
        return table ?? throw new InvalidOperationException($"CDP {operation} returned no table.");
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The flag only blocks new calls, and tasks already started
        // still run.
        if (_disposed)
            return;
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CdpAnalysisSession));
    }
}
