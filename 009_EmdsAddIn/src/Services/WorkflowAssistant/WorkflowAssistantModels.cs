/*
 * Immutable records: a scope naming workspace, study, analysis and selection; models, scripts and
 * help entries that a context gathers with that scope and a fingerprint; and generated content
 * with its finish reason.
 */
using System;
using System.Collections.Generic;

namespace Emds.AddIn.Services.WorkflowAssistant;

internal sealed record WorkflowAssistantScope(
    Guid WorkspaceId,
    Guid StudyId,
    Guid AnalysisId,
    string SelectionKind,
    Guid SelectedId,
    string RevisionFingerprint = "");

/// <summary>
/// Topics and SnapshotId default to null when omitted, so readers must check for null rather than
/// expect empty values.
/// </summary>
internal sealed record WorkflowAssistantModel(
    string EngineType,
    string ModelPath,
    IReadOnlyList<string> ModelFields,
    IReadOnlyList<string> Topics = null,
    string SnapshotId = null);

internal sealed record WorkflowAssistantScript(string ScriptPath);

internal sealed record WorkflowAssistantHelp(string Id, string Title, string Body);

/// <summary>
/// Record equality compares list members with their own Equals, which for ordinary lists means
/// reference equality, not contents.
/// </summary>
internal sealed record WorkflowAssistantContext(
    WorkflowAssistantScope Scope,
    IReadOnlyList<WorkflowAssistantModel> Models,
    IReadOnlyList<string> InputFields,
    IReadOnlyList<WorkflowAssistantScript> Scripts,
    IReadOnlyList<WorkflowAssistantHelp> Help,
    IReadOnlyList<string> ApprovedMappingLines,
    IReadOnlyList<string> ApprovedPortfolioParameters,
    string Fingerprint);

internal sealed record WorkflowAssistantGeneration(string Content, string FinishReason);
