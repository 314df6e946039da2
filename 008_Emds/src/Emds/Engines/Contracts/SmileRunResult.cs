using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// Outcome of an optimizer engine run: a <see cref="DataTable"/> plus a free-form metadata map.
/// </summary>
public sealed record SmileRunResult(
    DataTable Output,
    IReadOnlyDictionary<string, string> Metadata);
