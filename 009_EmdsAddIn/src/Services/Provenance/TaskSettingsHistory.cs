using System.Globalization;
using System.Text.Json;
using Emds.Core.Provenance;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>One remembered settings vector.</summary>
/// <param name="AtUtc">When it was recorded (UTC).</param>
/// <param name="Config">The settings as last recorded.</param>
/// <param name="FromRun">
/// <c>true</c> when derived from a recorded run's parameters; <c>false</c> for a settings
/// revision. A revision is preferred as the baseline; a run-derived one is used only when
/// no revision precedes the comparison point.
/// </param>
internal sealed record SettingsObservation(
    DateTime AtUtc,
    IReadOnlyDictionary<string, object?> Config,
    bool FromRun);

/// <summary>
/// What changed about a task before Run. <see cref="HasChanges"/> false means the settings
/// are the same vector as last used — precisely what lets a rerun be cheap, so it is a
/// reassurance to show rather than an absence to wonder about.
/// </summary>
internal sealed record SettingsChangeReport(
    DateTime SinceUtc,
    bool RecordedBefore,
    ScenarioEditSet Changes,
    IReadOnlyList<string> Events)
{
    /// <summary>True when the settings differ from the recorded baseline.</summary>
    public bool HasChanges => Changes.IsEdited;

    /// <summary>The task's input data as it stood for the last result, when known.</summary>
    public InputDataChange? Input { get; init; }
}

/// <summary>
/// Diff a task's current settings against the vector last observed — the comparison
/// reproducibility rests on. Pure over its inputs; the source of observations lives
/// in <see cref="TaskSettingsHistoryLoader"/>.
/// </summary>
internal static class TaskSettingsHistory
{
    /// <summary>
    /// Compare <paramref name="current"/> against what the workflow observed about the task.
    /// </summary>
    /// <param name="observations">Every recorded settings vector for the task.</param>
    /// <param name="current">The task's settings as they stand now.</param>
    /// <param name="sinceUtc">
    /// The point whose settings are the baseline; the latest observation at or before it
    /// is compared.
    /// </param>
    /// <param name="events">Settings-changing activity since then — the human reason behind the diff.</param>
    public static SettingsChangeReport Compare(
        IReadOnlyList<SettingsObservation> observations,
        IReadOnlyDictionary<string, object?> current,
        DateTime sinceUtc,
        IReadOnlyList<(DateTime At, string Summary)> events)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(events);

        // The bound is inclusive, so an observation recorded at exactly sinceUtc is part of the
        // baseline. Events below use a strict bound, so the same instant is never also reported as
        // a change.
        var before = observations.Where(observation => observation.AtUtc <= sinceUtc).ToList();
        var baseline = before
            .Where(observation => !observation.FromRun)
            .OrderBy(observation => observation.AtUtc)
            .LastOrDefault()
            // A run may carry NO parameters at all (a task with no required settings runs
            // with an empty step config, and a note-only/source step records none) — so the
            // run-derived observations resolve to an empty vector. That is a real baseline,
            // and falling straight through to revisions made the very next request look like
            // genuine edits. When no revision explains the vector, the empty run-derived one
            // is the baseline, and the diff is honestly empty.
            ?? before.OrderBy(observation => observation.AtUtc).LastOrDefault();

        // Sorting before Distinct keeps the first occurrence of each summary in time order. Blank
        // summaries are dropped so they cannot fill the eight shown slots.
        var eventSummaries = events
            .Where(item => item.At > sinceUtc)
            .OrderBy(item => item.At)
            .Select(item => item.Summary)
            .Where(summary => !string.IsNullOrWhiteSpace(summary))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return baseline is null
            ? new SettingsChangeReport(sinceUtc, false, ScenarioEditSet.None, eventSummaries)
            : new SettingsChangeReport(
                sinceUtc,
                true,
                ScenarioTaskConfigComparer.Compare(baseline.Config, current),
                eventSummaries);
    }

    /// <summary>
    /// The warnings' presentation — behind a delegate so it stays localisable and unit-testable.
    /// </summary>
    public static string Describe(SettingsChangeReport report, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(text);

        // ToLocalTime treats a value with an unspecified Kind as UTC. "g" gives the culture's
        // short date and short time.
        var since = report.SinceUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        var lines = new List<string>();

        // A missing baseline outranks the unchanged or changed text, since without one neither can
        // be claimed.
        if (!report.RecordedBefore)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                text("MainPaneSettingsNotRecordedFormat"), since));
        }
        else if (!report.HasChanges)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                text("MainPaneSettingsUnchangedFormat"), since));
        }
        else
        {
            // The resource key is the fixed prefix plus the category name, so each category needs
            // its own localised entry.
            var categories = string.Join(", ", report.Changes.Categories
                .Select(category => text("MainPaneEditCategory" + category)));
            var keys = string.Join(", ", report.Changes.Keys);
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                text("MainPaneSettingsChangedFormat"), since, categories, keys));
        }

        if (report.Events.Count > 0)
        {
            // Only the first eight events are shown. Because the list is oldest first, these are
            // the earliest eight since the baseline.
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                text("MainPaneSettingsEventsFormat"), string.Join("; ", report.Events.Take(8))));
        }

        // What the task's inputs looked like when the last result was produced.
        lines.AddRange(InputDataFacts.Describe(report.Input, text));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Read one step's settings — parsed from a <c>task</c> step's stored payload.
    /// <para>
    /// Pure so it can be tested without a database. Returns <c>null</c> rather than throwing
    /// on payload the designer did not write, so a broken definition cannot take the pane down
    /// — and so that, for a <em>scenario</em> task, the absence of recorded settings reads as
    /// "unknown" rather than "unchanged".
    /// </para>
    /// </summary>
    /// <param name="payloadJson">The stored workflow payload.</param>
    /// <param name="taskId">The task whose settings are wanted.</param>
    /// <param name="ownsSingleStep">
    /// True when the payload is exactly one step — a task this add-in builds for an ordinary
    /// run. A one-step payload is unambiguously the task's own, and a designer template is
    /// never one, so the payload's id check can be skipped then.
    /// </param>
    internal static IReadOnlyDictionary<string, object?>? StepConfig(
        string? payloadJson, Guid taskId, bool ownsSingleStep)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return null;

        WorkflowDefinitionPayload? payload;
        // Only JSON and unsupported-type failures become null. Any other exception still
        // propagates.
        try { payload = WorkflowDefinitionJson.Deserialize(payloadJson); }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return null;
        }
        // The literal JSON null deserialises to a null payload, which is handled like a missing
        // steps list.
        if (payload?.Steps is null) return null;

        var taskSteps = PipelineValidationService.Flatten(payload.Steps)
            .Where(step => string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var target = taskId.ToString("D");
        // Match on the step's own task_id. A JSON string value is read raw, and any other value
        // goes through ToString. Both are trimmed, and the comparison ignores case, so an
        // upper-case or padded id still matches the "D" form.
        var mine = taskSteps.FirstOrDefault(step =>
            step.Config.TryGetValue("task_id", out var raw)
            && (raw is JsonElement element && element.ValueKind == JsonValueKind.String
                    ? element.GetString()?.Trim()
                    : raw?.ToString()?.Trim()) is { } id
            && string.Equals(id, target, StringComparison.OrdinalIgnoreCase));

        // The id match wins. Only when it fails does a lone task step stand in, and only if the
        // caller vouched for a single-step payload. That lone step is used even if its task_id
        // names a different task.
        return mine?.Config ?? (ownsSingleStep && taskSteps.Count == 1 ? taskSteps[0].Config : null);
    }

    /// <summary>
    /// One locally recorded run's settings — the parameters it was run with plus any field
    /// mappings, normalised to the same shape as a step config so the comparison never needs
    /// to know which source it came from. Pure, because the interesting test targets are the
    /// fallbacks when a designer persisted stale JSON.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?>? RunConfig(string? parametersJson, string? fieldMappingsJson)
    {
        if (string.IsNullOrWhiteSpace(parametersJson)) return null;
        try
        {
            // Values come back as JsonElement, and the literal null yields null. A non-object
            // document throws and is caught below.
            var parameters = JsonSerializer.Deserialize<Dictionary<string, object?>>(parametersJson);
            if (parameters is null) return null;
            if (!string.IsNullOrWhiteSpace(fieldMappingsJson))
            {
                // Field mappings overwrite any parameter already named field_mappings. If the
                // mappings are malformed, the whole run reads as unknown rather than partial.
                parameters["field_mappings"] = JsonSerializer
                    .Deserialize<JsonElement>(fieldMappingsJson);
            }
            return parameters;
        }
        catch (JsonException) { return null; }
    }
}
