namespace Emds.Engines.Contracts;

/// <summary>
/// A leaf (Criterion-level) row from the HierarchyBlock table.
/// CDP only considers these for influence-diagram edges; the parent-child
/// structure of the HierarchyBlock table is ignored.
/// </summary>
public sealed record CdpLeafCriterion(
    int HBlockId,
    string Name,
    string Description = "",
    string Notes = "");
