namespace Emds.AddIn.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Emds.Core.Domain;

// Names the candidate overlay datasets of a study — the metadata entries, the output layer name,
// and the study-named convention — as one query. Pure mapping, no geodatabase handle: the caller
// supplies the set of existing dataset names.
internal static class StudyOverlayName
{
    public const string Suffix = "__Overlay";

    /// <summary>
    /// Null becomes empty, and only spaces are replaced after trimming: " My Study " becomes
    /// "My_Study".
    /// </summary>
    public static string ToDatasetName(string? name) =>
        (name ?? string.Empty).Trim().Replace(' ', '_');

    // Order is the resolution priority: an explicit dataset, then an explicit overlay name,
    // then the output layer name, then the convention.
    public static IReadOnlyList<string> Candidates(Study study)
    {
        ArgumentNullException.ThrowIfNull(study);

        // The suffix is added to the trimmed raw name before mapping, so "My Study" yields
        // "My_Study__Overlay". A blank name gives no convention candidate.
        return new[]
        {
            ReadMetadataString(study.Metadata, "overlay_dataset"),
            ReadMetadataString(study.Metadata, "overlay_name"),
            study.OutputLayerName,
            string.IsNullOrWhiteSpace(study.Name) ? null : study.Name.Trim() + Suffix,
        }
        .Where(n => !string.IsNullOrWhiteSpace(n))
        // Dedupe AFTER mapping, case-insensitively: 'My_Study' and 'My Study' are the same
        // dataset once spaces become underscores.
        .Select(n => ToDatasetName(n!))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    /// <summary>
    /// The highest-priority candidate, whether it exists or not. Null when the study yields no
    /// candidate.
    /// </summary>
    public static string? Resolve(Study study) => Candidates(study).FirstOrDefault();

    // Pure membership test: the first candidate that exists, compared case-insensitively.
    public static string? FindIn(Study study, IEnumerable<string> existingDatasetNames)
    {
        ArgumentNullException.ThrowIfNull(existingDatasetNames);

        // A caller's ISet keeps its own comparer, which may be case-sensitive. The Any fallback
        // below keeps matching case-insensitive either way.
        var existing = existingDatasetNames as ISet<string>
            ?? new HashSet<string>(existingDatasetNames, StringComparer.OrdinalIgnoreCase);

        return Candidates(study).FirstOrDefault(c =>
            existing.Contains(c)
            || existing.Any(e => string.Equals(e, c, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? ReadMetadataString(string? metadataJson, string key)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(metadataJson!);
            // Only a string value on a top-level object counts. Numbers, nested objects and
            // non-object roots give null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(key, out var property)
                && property.ValueKind == JsonValueKind.String
                    ? property.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // Free-form metadata is a normal shape; the convention candidate still applies.
            return null;
        }
    }
}
