/*
 * Records describing a scenario run: which Task to clone and how, an optional parent run, optional
 * model edits and settings overrides, and preview or test flags.
 */
using System;
using System.Collections.Generic;
using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>A single-model scenario run request: clone existing Tasks, optionally apply model-normal edits/settings, then run the chosen Task.</summary>
public sealed record ScenarioSandboxExecutionRequest(
    Guid SourceTaskId,
    string ScenarioName,
    ScenarioTaskCloneMode CloneMode,
    Guid? ParentRunId,
    ScenarioModelEdits? ModelEdits = null,
    ScenarioTaskSettingsOverride? TaskSettingsOverride = null,
    int? PreviewLimit = null,
    bool IsTest = false)
{
    /// <summary>
    /// A test run is never a preview. For example, PreviewLimit 50 with IsTest false gives true,
    /// while a null or zero limit gives false.
    /// </summary>
    public bool IsPreview => !IsTest && PreviewLimit is > 0;
}

public sealed record ScenarioTaskSettingsOverride(
    string? EngineType,
    string? TaskName,
    string? ModelPath,
    IReadOnlyDictionary<string, object?>? TaskParameters);

public sealed record ScenarioModelEdits(
    string ModelKind,
    IReadOnlyList<CdpWeightOverride> CdpWeightOverrides,
    IReadOnlyList<NetWeaverIgnoreOverride> NetWeaverIgnoreOverrides)
{
    /// <summary>
    /// True when either override list has an entry. ModelKind is not checked.
    /// </summary>
    public bool HasEdits => CdpWeightOverrides.Count > 0 || NetWeaverIgnoreOverrides.Count > 0;
}

/// <summary>
/// Weight is the value applied. CriterionName and OriginalWeight may be null.
/// </summary>
public sealed record CdpWeightOverride(
    int HBlockId,
    string? CriterionName,
    double? OriginalWeight,
    double Weight);
