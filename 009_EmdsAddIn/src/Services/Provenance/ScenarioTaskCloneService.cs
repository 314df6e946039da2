using Emds.Core;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// ParentRunId defaults to null and TreatWorkflowTaskAsUnit to true, so callers may omit both.
/// </summary>
public sealed record ScenarioTaskCloneRequest(
    Guid SourceTaskId,
    string ScenarioName,
    ScenarioTaskCloneMode Mode,
    Guid? ParentRunId = null,
    bool TreatWorkflowTaskAsUnit = true);

public sealed record ScenarioTaskCloneResult(
    Guid ScenarioRootTaskId,
    Guid SourceTaskId,
    Guid? SourceParentTaskId,
    IReadOnlyDictionary<Guid, Guid> SourceToCloneTaskIds,
    IReadOnlyList<Guid> HiddenOrReplacedSourceTaskIds);
