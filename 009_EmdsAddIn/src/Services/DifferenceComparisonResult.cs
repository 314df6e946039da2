/*
 * Groups a DataTable with its DifferenceColumns, Warnings and an optional RunComparisonSummary
 * into one record.
 */
using System.Collections.Generic;
using System.Data;
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// ProvenanceComparison defaults to null when a caller omits it.
/// </summary>
public sealed record DifferenceComparisonResult(DataTable Table, IReadOnlyList<string> DifferenceColumns, IReadOnlyList<string> Warnings, RunComparisonSummary? ProvenanceComparison = null);
