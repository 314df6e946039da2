using Emds.Core;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// ParentRunId defaults to null and TreatWorkflowTaskAsUnit to true, so callers may omit both.
/// ParentRunId names the baseline run the scenario starts from; the analysis is the source task's. The edit payloads are JSON; a null
/// payload leaves that part of the clone unchanged.
/// </summary>
public sealed record ScenarioTaskCloneRequest(
    Guid SourceTaskId,
    string NewTaskName,
    ScenarioTaskCloneMode Mode,
    Guid? ParentRunId = null,
    bool TreatWorkflowTaskAsUnit = true,
    bool FreezeBaseline = false,
    Guid? ScopeTaskId = null,
    bool ScopeDescendants = false,
    string? ModelEditPayload = null,
    string? FieldMappingPayload = null,
    string? SourceInputFilePayload = null,
    bool UseUpdatedSourceFile = false,
    bool IncludeByproducts = false);

public sealed record ScenarioTaskCloneResult(
    Guid ScenarioRootTaskId,
    int ClonedTaskCount,
    IReadOnlyList<Guid> HiddenTaskIds,
    IReadOnlyDictionary<Guid, Guid> SourceToCloneTaskIds,
    string? ScenarioRootMetadata,
    string? BackupWorkingDirectory,
    bool BackupCreatedFromSource,
    bool ChangesFieldsProgrammatically,
    string? FieldMappingSummary,
    string? FieldMappingPayloadNormalized,
    SourceInputFileResult SourceInputFiles,
    IReadOnlyList<ArtifactPathRewrite> ArtifactRewrites)
{
    /// <summary>The source task whose clone is the scenario root.</summary>
    public Guid SourceRootTaskId =>
        SourceToCloneTaskIds.First(pair => pair.Value == ScenarioRootTaskId).Key;

    public IReadOnlyList<Guid> CloneTaskIds => SourceToCloneTaskIds.Values.ToList();
}
