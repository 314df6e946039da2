/*
 * Describes a table offered for difference comparison, with its data, optional workspace through
 * result ids, geodatabase path and provenance.
 */
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

public sealed record DifferenceTableCandidate(
    string DisplayName,
    string TableName,
    System.Data.DataTable Table,
    Guid? WorkspaceId = null,
    Guid? StudyId = null,
    Guid? AnalysisId = null,
    Guid? TaskId = null,
    Guid? ResultId = null,
    string? FgdbPath = null,
    ProvenanceSummary? Provenance = null);
