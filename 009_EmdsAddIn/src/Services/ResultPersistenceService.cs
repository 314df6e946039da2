using System.Collections.Generic;
using System.Data;
using Emds.Core.Domain;
using Emds.AddIn.Services.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// Inputs for persisting an engine run's output table as a Result row and an
/// output feature class. Identifies the workspace, study, analysis and task the
/// result belongs to, the engine that produced it, and the FGDB and input
/// feature class the output relates to.
/// </summary>
public sealed record ResultPersistenceRequest(System.Guid WorkspaceId,
                                              System.Guid StudyId,
                                              System.Guid AnalysisId,
                                              System.Guid TaskId,
                                              string TaskName,
                                              string EngineKind,
                                              string FgdbPath,
                                              string InputFeatureClassName,
                                              DataTable EngineOutput,
                                              string PrimaryScoreField,
                                              string? ModelPath = null,
                                              string? DisplayField = null,
                                              string? PrimaryKey = null,
                                              IReadOnlyDictionary<string, string>? FieldMappings = null,
                                              IReadOnlyDictionary<string, string>? TopicColumns = null,
                                              IReadOnlyDictionary<string, string>? TopicDissatisfactionColumns = null,
                                              string? AnalysisOutputName = null,
                                              System.IProgress<string>? Progress = null,
                                              IReadOnlyDictionary<string, string>? EngineMetadata = null,
                                              ProvenanceContext? Provenance = null,
                                              System.Guid? UpstreamResultId = null,
                                              System.Guid? DerivedFromResultId = null,
                                              string? OutputNameSuffix = null);

/// <summary>
/// Outcome of persisting an engine run: the Result row together with the
/// output feature class path and name, the output layer display name and the
/// primary score field.
/// </summary>
public sealed record ResultPersistenceOutcome(
    Result    Result,
    string    OutputFcPath,
    string    OutputFcName,
    string    OutputLayerDisplayName,
    string    PrimaryScoreField);

/// <summary>
/// Per-run record of how a study area overlay clip was performed.
/// Diagnostics-only.
/// </summary>
public sealed class StudyAreaOverlayReport
{
    /// <summary>
    /// Mode the caller / config requested.
    /// </summary>
    public string Mode { get; set; } = string.Empty;

    /// <summary>
    /// Engine that actually ran the clip.
    /// </summary>
    public string Engine { get; set; } = string.Empty;

    /// <summary>
    /// Feature class name that holds the overlaid study area.
    /// </summary>
    public string OverlayFeatureClass { get; set; } = string.Empty;

    /// <summary>
    /// Absolute path of the FGDB the overlay ran under.
    /// </summary>
    public string FgdbPath { get; set; } = string.Empty;

    /// <summary>Free-form fall-back reasons when GDAL is missing or too old.</summary>
    public string? FallbackReason { get; set; }

    /// <summary>
    /// Detected GDAL version on the host (<c>null</c> when GDAL is missing).
    /// </summary>
    public string? GdalVersion { get; set; }

    /// <summary>
    /// True when GDAL was not discoverable.
    /// </summary>
    public bool GdalMissing { get; set; }

    /// <summary>
    /// Detected GDAL version string when GDAL is reachable but older than the
    /// required minimum.
    /// </summary>
    public string? GdalTooOldVersion { get; set; }

    /// <summary>
    /// Hard failures that aborted the overlay.
    /// </summary>
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Non-fatal observations.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Per-operation timeline.
    /// </summary>
    public List<string> StepLog { get; } = new();

    /// <summary>
    /// Captured stdout from GDAL subprocesses.
    /// </summary>
    public List<string> GdalStandardOutput { get; } = new();

    /// <summary>
    /// Captured stderr from the same subprocesses. Same wiring as
    /// <see cref="GdalStandardOutput"/>.
    /// </summary>
    public List<string> GdalStandardError { get; } = new();
}
