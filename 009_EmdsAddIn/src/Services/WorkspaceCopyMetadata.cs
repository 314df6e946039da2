using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>
/// Writes the provenance stamp for a copied workspace. The read metadata is kept and extended with:
///
///   table_mapping   — one entry per copied layer: the layer name mapped to the dataset it was written as.
///   database_path   — the geodatabase the datasets were written to.
///   gis_environment — the GIS environment the geodatabase was built under.
///   source_copy[]   — one record per copied layer with its source facts.
/// </summary>
public static class WorkspaceCopyMetadata
{
    /// <summary>The GIS-environment tag the geodatabase was built under.</summary>
    public const string GisEnvironment = "ArcGIS Pro";

    /// <summary>Merges the copied datasets and their source facts into the read metadata.</summary>
    public static string? Build(string? metadata, string? databasePath, IReadOnlyList<WorkspaceCopyItem> copied, DateTime copiedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(copied);
        // Missing, blank, malformed or non-object metadata all start from an empty object, so
        // earlier keys survive only when the input is a JSON object.
        var root = Parse(metadata);
        var mapping = new JsonObject();
        var sourceCopy = new JsonArray();

        foreach (var item in copied)
        {
            // Each copied layer gets its own source_copy record even when its name repeats, so the
            // array can hold more entries than table_mapping.
            var facts = item.Source.Facts;
            // First write wins when two layers share a name — the map order the planner already used.
            if (!mapping.ContainsKey(facts.Name)) mapping[facts.Name] = item.OutputName;

            // Feature count and clipping are only recorded when they apply.
            var fact = new JsonObject
            {
                ["layer"] = facts.Name,
                ["group"] = new JsonArray(facts.GroupPath.Select(group => (JsonNode?)JsonValue.Create(group)).ToArray()),
                ["uri"] = facts.Uri,
                ["dataset"] = item.OutputName,
                ["tool"] = Snake(item.Source.Tool.ToString()),
                ["source_kind"] = Snake(facts.Store.ToString()),
                ["source"] = SafeSource(facts),
                ["notes"] = new JsonArray(item.Source.NoteKeys
                    .Select(key => (JsonNode?)JsonValue.Create(Snake(key.Replace("WorkspaceCopyNote", string.Empty)))).ToArray()),
                ["copied_at"] = copiedAtUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            };
            if (facts.FeatureCount is { } n) fact["feature_count"] = n;
            if (item.ClipToMapExtent) fact["clipped_to_map_extent"] = true;
            sourceCopy.Add(fact);
        }

        // These four keys replace whatever the read metadata held under the same names; every
        // other key is carried through untouched.
        root["table_mapping"] = mapping;
        // Kept so the metadata answers "which geodatabase?" on its own.
        root["database_path"] = databasePath;
        root["gis_environment"] = GisEnvironment;
        root["source_copy"] = sourceCopy;
        return root.ToJsonString();
    }

    /// <summary>
    /// The layer's origin, made safe to write into a library that travels. An enterprise or query
    /// source keeps only its dataset name; a network source keeps scheme+host+port+path with the
    /// user-info, query and fragment stripped, since a token style query parameter would otherwise
    /// ride the metadata into the shared library. Everything then goes through the redactor.
    /// </summary>
    public static string SafeSource(WorkspaceLayerFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var raw = facts.Store switch
        {
            WorkspaceDataStore.Enterprise      => $"enterprise geodatabase: {facts.DatasetName ?? facts.Name}",
            WorkspaceDataStore.FeatureService or WorkspaceDataStore.Wfs or WorkspaceDataStore.ImageService
                => ServiceUrl(facts.SourcePath),
            WorkspaceDataStore.Query           => $"query layer: {facts.DatasetName ?? facts.Name}",
            _                                  => facts.SourcePath ?? string.Empty,
        };
        // A null from the redactor becomes an empty string, so "source" is always a JSON string
        // and never null.
        return ActivityRedaction.RedactText(raw) ?? string.Empty;
    }

    private static string ServiceUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            // Not an absolute URI — drop anything after ? or #, then let the redactor take whatever is left.
            return Regex.Replace(url, @"[?#].*$", string.Empty);
        }
        return uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.UriEscaped);
    }

    private static JsonObject Parse(string? metadata)
    {
        // An empty object here means Build still returns a complete stamp holding only the four
        // written keys.
        if (string.IsNullOrWhiteSpace(metadata)) return [];
        try { return JsonNode.Parse(metadata) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>"FeatureLayers" -> "feature_layers"; "SWreb_Backup" -> "swreb_backup".</summary>
    private static string Snake(string name)
        => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
