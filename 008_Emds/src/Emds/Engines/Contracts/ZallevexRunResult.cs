using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// Result of an ZALLEVEX ACE-R v4 run. Mirrors <see cref="CdpRunResult"/>'s <see cref="DataTable"/>
/// shape: ZallevexRunner materializes a (Candidate × Type) input table for the existing
/// weighting/aggregation engines, which produce outputs in the same shape.
/// </summary>
public sealed record ZallevexRunResult(
    DataTable Output,
    IReadOnlyDictionary<string, string> Metadata);
