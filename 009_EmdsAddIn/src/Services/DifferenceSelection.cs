/*
 * Holds one side of a difference comparison: a named source table, the field compared, and
 * optional table name and provenance.
 */
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

public sealed record DifferenceSelection(
    string SourceName,
    System.Data.DataTable Table,
    string FieldName,
    string? TableName = null,
    ProvenanceSummary? Provenance = null);
