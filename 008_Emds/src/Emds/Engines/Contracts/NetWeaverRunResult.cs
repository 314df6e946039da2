using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// Result of a netWeaver EMDS_v1 run. Mirrors <see cref="ZallevexRunResult"/>'s shape:
/// the BN materializes a (candidate × weightingType × aggregationType) DataTable for
/// the existing weighting/aggregation paths to consume.
/// </summary>
public sealed record NetWeaverRunResult(
    DataTable Output,
    IReadOnlyDictionary<string, string> Metadata);
