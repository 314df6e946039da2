using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// Each call names the model by its path; analysis that spans several calls goes through the
/// session from CreateSessionAsync.
/// </summary>
public interface ICdpEngine
{
    /// <summary>
    /// Plain run. The validated overload falls back to this one unless an implementation overrides
    /// it, so changing this signature affects both paths.
    /// </summary>
    Task<CdpRunResult> RunAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        string outputColumnPrefix = "",
        CancellationToken ct = default);

    /// <summary>
    /// Rule-validated run. The default implementation ignores
    /// <paramref name="validationSettings"/> and performs a plain run.
    /// </summary>
    Task<CdpRunResult> RunAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CdpValidationSettings validationSettings,
        string outputColumnPrefix = "",
        CancellationToken ct = default)
        => RunAsync(modelCdpxPath, inputTable, fieldMappings, primaryKey, displayField,
            outputColumnPrefix, ct);

    Task<IReadOnlyList<CdpLeafCriterion>> ListLeafCriteriaAsync(
        string modelCdpxPath,
        CancellationToken ct = default);

    /// <summary>
    /// Open an analysis session for one rule over one candidate set.
    /// </summary>
    Task<ICdpAnalysisSession> CreateSessionAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CancellationToken ct = default);
}
