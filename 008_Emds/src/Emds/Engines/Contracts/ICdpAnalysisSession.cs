using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// A live CDP analysis session — one loaded rule over one candidate set, held
/// open across engine calls. Returned by
/// <see cref="ICdpEngine.CreateSessionAsync"/>.
/// </summary>
public interface ICdpAnalysisSession : IDisposable
{
    /// <summary>Hierarchy levels of the loaded rule.</summary>
    IReadOnlyList<CdpHierarchyLevel> Levels { get; }

    /// <summary>Criteria at the rule's lowest hierarchy level.</summary>
    IReadOnlyList<CdpLeafCriterion> LowestCriteria { get; }

    /// <summary>
    /// Criteria addressable by <see cref="GetContributionsAsync"/>. Empty by default.
    /// </summary>
    IReadOnlyList<CdpContributionCriterion> ContributionCriteria
        => Array.Empty<CdpContributionCriterion>();

    /// <summary>
    /// Per-criterion weighted contributions for a target block and level.
    /// </summary>
    Task<DataTable> GetContributionsAsync(
        int targetBlockId = 0,
        int targetLevelId = -99,
        CancellationToken ct = default);

    /// <summary>
    /// Score perturbation across lowest-level criteria.
    /// </summary>
    Task<DataTable> GetSensitivityAsync(
        int focusAltRank = 1,
        CancellationToken ct = default);

    /// <summary>
    /// Trade-offs of the lowest-level criteria relative to a reference block.
    /// </summary>
    Task<DataTable> GetTradeOffsAsync(
        int refBlockId,
        CancellationToken ct = default);

    /// <summary>
    /// The contribution table for a target block, wrapped with the query parameters.
    /// </summary>
    public async Task<CdpContributionResult> QueryContributionsAsync(
        int targetHBlockId,
        int sourceLevelId,
        CancellationToken ct = default)
    {
        // The source level is passed as GetContributionsAsync's targetLevelId, so that method's
        // -99 default never applies on this path.
        var table = await GetContributionsAsync(targetHBlockId, sourceLevelId, ct);
        // The error fields are always 0 and empty here. A failure inside GetContributionsAsync
        // surfaces as an exception from the await, not in the result.
        return new CdpContributionResult(table, targetHBlockId, sourceLevelId, 0, "");
    }
}
