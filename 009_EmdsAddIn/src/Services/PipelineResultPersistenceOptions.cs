/*
 * Immutable records that carry the settings and the outcome of saving a pipeline run: service
 * factories built from a database context, plus storage paths and names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Emds.AddIn.Services.Provenance;
using Emds.Data;

namespace Emds.AddIn.Services;
/// <summary>
/// Each factory call gets the caller's context and run recorder, so every persistence service works
/// on that context.
/// </summary>
public sealed record PipelineResultPersistenceOptions(
    Func<EmdsDbContext, IWorkflowRunRecorder, IResultPersistenceService> ServiceFactory,
    string FgdbPath,
    string DefaultInputFeatureClassName);

public sealed record PipelinePersistedResult(
    Guid ResultId,
    Guid TaskId,
    Guid AnalysisId,
    string? TaskName,
    string EngineKind,
    string FgdbPath,
    string FcName,
    string LayerDisplayName,
    string PrimaryScoreField);

/// <summary>
/// InitialArtifactValues is null when omitted; otherwise it maps Guid keys to tables.
/// </summary>
public sealed record PipelineArtifactPersistenceOptions(
    Func<EmdsDbContext, IWorkflowArtifactCommitService> CommitServiceFactory,
    WorkflowArtifactStoreLocation Location,
    IReadOnlyDictionary<Guid, DataTable>? InitialArtifactValues = null);
