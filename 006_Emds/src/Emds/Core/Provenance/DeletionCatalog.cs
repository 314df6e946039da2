/*
 * Immutable records: a lineage entry holding four string identifiers, and a catalog that bundles
 * eight read-only lists of entries.
 */
using System.Collections.Generic;

namespace Emds.Core.Provenance;

public sealed record CatalogLineage(string Id, string ResultId, string StepRunId, string RunId);

/// <summary>
/// Record equality compares these lists by reference, so two catalogs with equal contents in
/// separate list instances are not equal.
/// </summary>
public sealed record DeletionCatalog(
    IReadOnlyList<CatalogStudy> Studies,
    IReadOnlyList<CatalogAnalysis> Analyses,
    IReadOnlyList<CatalogTask> Tasks,
    IReadOnlyList<CatalogResult> Results,
    IReadOnlyList<CatalogDefinition> Definitions,
    IReadOnlyList<CatalogRun> Runs,
    IReadOnlyList<CatalogStepRun> StepRuns,
    IReadOnlyList<CatalogLineage> Lineage);
