/*
 * Contract for a CDP model engine. It offers a one-shot RunAsync over a mapped DataTable and a
 * query for a model's leaf criteria. CreateSessionAsync returns an ICdpAnalysisSession that serves
 * follow-up contribution, sensitivity and trade-off tables over the same input.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface ICdpEngine
{
    Task<CdpRunResult> RunAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        string outputColumnPrefix = "",
        CancellationToken ct = default);

    Task<IReadOnlyList<CdpLeafCriterion>> ListLeafCriteriaAsync(
        string modelCdpxPath,
        CancellationToken ct = default);

    Task<ICdpAnalysisSession> CreateSessionAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CancellationToken ct = default);
}

/// <summary>
/// The session is IDisposable, so the caller that created it owns it and must dispose it when
/// finished.
/// </summary>
public interface ICdpAnalysisSession : System.IDisposable
{
    IReadOnlyList<CdpHierarchyLevel> Levels { get; }
    IReadOnlyList<CdpLeafCriterion> LowestCriteria { get; }
    Task<DataTable> GetContributionsAsync(int targetBlockId = 0, int targetLevelId = -99, CancellationToken ct = default);
    Task<DataTable> GetSensitivityAsync(int focusAltRank = 1, CancellationToken ct = default);
    Task<DataTable> GetTradeOffsAsync(int refBlockId, CancellationToken ct = default);
}
