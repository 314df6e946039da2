namespace Emds.AddIn.Services;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

using Emds.Core.Domain;

/// <summary>
/// Classifies a study overlay by comparing its certificate to the existing datasets. Hosts see exactly
/// one of four states:
/// <list type="bullet">
/// <item><description><see cref="StudyOverlayState.Ready"/> — the dataset exists.</description></item>
/// <item><description><see cref="StudyOverlayState.Failed"/> — no dataset found AND the study's own certificate
/// records an outcome of failed or cancelled.</description></item>
/// <item><description><see cref="StudyOverlayState.Missing"/> — no dataset, no recorded failure. A host just
/// generates again.</description></item>
/// <item><description><see cref="StudyOverlayState.Unknown"/> — no dataset listing to compare against and no
/// recorded failure. A host must treat this as NO information.</description></item>
/// </list>
/// The ladder is probe-before-certificate deliberately: a recorded 'failed' can describe a predecessor whose
/// dataset is intact.
/// </summary>
internal static class StudyOverlayReadiness
{
    public const string Succeeded = "succeeded";
    public const string Failed    = "failed";
    public const string Cancelled = "cancelled";

    public static StudyOverlayState Evaluate(Study study, IReadOnlyCollection<string>? existingDatasets)
    {
        ArgumentNullException.ThrowIfNull(study);
        var outcome = ReadOutcome(study.Metadata);
        // The match is exact and case-sensitive. "succeeded", a missing status, "Failed" or any
        // other string all count as not failed.
        var failed  = outcome is Failed or Cancelled;

        // Without a dataset listing only a recorded failure gives an answer; otherwise the state is Unknown.
        if (existingDatasets is null)
        {
            return failed ? StudyOverlayState.Failed : StudyOverlayState.Unknown;
        }

        // An existing dataset wins over a recorded failure.
        if (StudyOverlayName.FindIn(study, existingDatasets) is not null)
        {
            return StudyOverlayState.Ready;
        }

        return failed ? StudyOverlayState.Failed : StudyOverlayState.Missing;
    }

    /// <summary>The certificate's recorded outcome, or null when it has none.</summary>
    public static string? ReadOutcome(string? metadata)
    {
        // A non-object root, a missing key or a non-string value such as a number all give null.
        return Parse(metadata)?["overlay_status"] is JsonValue value
            && value.TryGetValue<string>(out var text)
                ? text
                : null;
    }

    /// <summary>
    /// Returns <paramref name="metadata"/> with the outcome recorded.
    /// </summary>
    public static string WithOutcome(string? metadata, string status, string? dataset, string? error, DateTime utcNow)
    {
        // Existing keys are kept. Blank, unparseable or non-object metadata is replaced by a fresh
        // object, and its content is lost.
        var node = Parse(metadata) ?? new JsonObject();
        node["overlay_status"] = status;
        // Written as given with "O"; the trailing Z appears only when utcNow has Kind Utc.
        node["overlay_completed_utc"] = utcNow.ToString("O");

        // A blank dataset leaves any earlier overlay_dataset in place, and StudyOverlayName still
        // reads it as the first candidate.
        if (!string.IsNullOrWhiteSpace(dataset))
        {
            node["overlay_dataset"] = dataset;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            node["overlay_error"] = error;
        }
        else
        {
            // A write without an error removes any earlier one, so a new status never sits beside
            // a stale message.
            node.Remove("overlay_error");
        }

        return node.ToJsonString();
    }

    private static JsonObject? Parse(string? metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(metadata) as JsonObject;
        }
        catch (JsonException)
        {
            // Unparseable metadata is replaced rather than propagated: the outcome record is
            // pure bookkeeping.
            return null;
        }
    }
}
