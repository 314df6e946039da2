using System;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Escalated scenario edits for one source task: model edits and an optional task settings override.
/// </summary>
public sealed record ScenarioEscalation(
    Guid SourceTaskId,
    string ScenarioName,
    ScenarioModelEdits? ModelEdits = null,
    ScenarioTaskSettingsOverride? TaskSettingsOverride = null)
{
    /// <summary>
    /// A settings override counts as an edit just by being present; model edits count only when
    /// they report edits themselves.
    /// </summary>
    public bool HasEdits => (ModelEdits?.HasEdits ?? false) || TaskSettingsOverride is not null;
}
