using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>
/// Describes one level in the CDP hierarchy.
/// </summary>
public sealed record CdpHierarchyLevel(int LevelId, string Name);

/// <summary>
/// Result of a CDP run. Output is a DataTable, plus metadata.
/// </summary>
public sealed record CdpRunResult(
    DataTable Output,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// A leaf criterion of the CDP hierarchy.
/// </summary>
public sealed record CdpLeafCriterion(
    int HBlockId,
    string Name,
    string Description = "",
    string Notes       = "");
