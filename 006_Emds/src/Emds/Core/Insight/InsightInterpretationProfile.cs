using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Emds.Core.Insight
{
    /// <summary>
    /// The per-model interpretation profile: the model author's fixed explanation-and-constraint
    /// layer. It answers "what should I know about this
    /// variable/state before reading the results", and it lives in a sidecar
    /// (<c>&lt;model&gt;.insight.json</c>) rather than the model file.
    /// </summary>
    /// <remarks>
    /// The profile layers over the model's own metadata, field by field, through <see cref="Merge"/>
    /// alone.
    /// </remarks>
    public static class InsightInterpretationProfile
    {
        /// <summary>
        /// Written as schema_version into every derived profile; Merge never changes it.
        /// </summary>
        public const string ProfileSchemaVersion = "insight-profile/1";

        /// <summary>Documentation free text lifted from the engine, capped so a pathological one
        /// cannot bloat the system prompt.</summary>
        private const int DocTextLimit = 500;

        /// <summary>Canonical join of model metadata and documentation: lowercase, underscores
        /// replacing spaces and hyphens — the one place that rule lives.</summary>
        public static string Normalize(string name)
        {
            // Trimmed and lowercased first, so " Rain Fall " and "rain fall" both become
            // "rain_fall".
            string key = (name ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
            // A bare '.Replace(" ", "_")' keeps "a  b" -> "a__b".
            while (key.Contains("__", StringComparison.Ordinal))
            {
                key = key.Replace("__", "_", StringComparison.Ordinal);
            }
            return key.Replace('-', '_');
        }

        /// <summary>Sidecar path for a BN model: same directory, same stem, '.insight.json'.</summary>
        public static string? SidecarPathForModel(string? modelFile)
        {
            if (string.IsNullOrWhiteSpace(modelFile))
            {
                return null;
            }
            // Only the last extension is dropped, so "dir/net.v2.nwk" gives
            // "dir/net.v2.insight.json".
            string stem = Path.GetFileNameWithoutExtension(modelFile);
            // A bare file name has an empty directory, so the sidecar path stays relative just
            // like the model path.
            return Path.Combine(Path.GetDirectoryName(modelFile) ?? "", stem + ".insight.json");
        }

        /// <summary>Load and parse the sidecar JSON, or <see langword="null" /> when absent or
        /// unparsable. A malformed sidecar is the model author's problem to fix, not a hard error to
        /// throw at every briefing read.</summary>
        public static Dictionary<string, object?>? LoadSidecar(string? modelFile)
        {
            // A null or blank model path means no sidecar, and the disk is never touched.
            string? path = SidecarPathForModel(modelFile);
            if (path == null)
            {
                return null;
            }
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                // A root that is an array or scalar is not a dictionary, so the cast yields null,
                // the same result as a missing file.
                return ToPlain(doc.RootElement) as Dictionary<string, object?>;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Assemble the auto layer from the topic tree plus documentation text the
        /// engine actually carries. NOT derived: descriptions, units, prohibited-claims
        /// — those stay null/empty until the sidecar supplies them; nothing is invented.
        /// </summary>
        /// <param name="modelFile">Only its file name is stored into model_file.</param>
        public static Dictionary<string, object?> Derive(
            string modelFile = "",
            IReadOnlyList<InsightHierarchyNode>? topicTree = null,
            IReadOnlyDictionary<string, string>? documentationByNode = null)
        {
            var docsByKey = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in documentationByNode ?? new Dictionary<string, string>())
            {
                // Blank or whitespace-only documentation is dropped rather than stored as an empty
                // string.
                string text = (pair.Value ?? "").Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                if (text.Length > DocTextLimit)
                {
                    // Keeps 499 characters plus the ellipsis, so a 700-character text ends up
                    // exactly 500 long.
                    text = text.Substring(0, DocTextLimit - 1) + "…";
                }
                // Keys that normalize alike, such as "Soil Moisture" and "soil-moisture", share
                // one entry, and the later one wins.
                docsByKey[Normalize(pair.Key)] = text;
            }

            var topics = new Dictionary<string, object?>();
            foreach (InsightHierarchyNode node in topicTree ?? Array.Empty<InsightHierarchyNode>())
            {
                string name = node.Name?.Trim() ?? "";
                if (name.Length == 0)
                {
                    continue;
                }
                // Two nodes whose names normalize alike share a key, and the later node's entry
                // replaces the earlier one.
                string key = Normalize(name);
                var entry = new Dictionary<string, object?> { ["name"] = name };
                // The parent is stored as its trimmed display name, not as a normalized key.
                string parent = node.Parent?.Trim() ?? "";
                if (parent.Length > 0 && parent != name)
                {
                    entry["parent"] = parent; // the root is its own parent in the engine; skip it
                }
                if (docsByKey.TryGetValue(key, out string? doc))
                {
                    entry["documentation"] = doc;
                }
                // Human fields (description/units/prohibited-claims) intentionally stay null/empty.
                topics[key] = entry;
            }

            // Surface any doc node whose key didn't match a topic (defensive; shouldn't occur).
            foreach (KeyValuePair<string, string> pair in docsByKey)
            {
                // These entries get a name rebuilt from the key, so original case and hyphens are
                // lost: "soil_moisture" shows as "soil moisture".
                if (!topics.ContainsKey(pair.Key))
                {
                    topics[pair.Key] = new Dictionary<string, object?>
                    {
                        ["name"] = pair.Key.Replace('_', ' '),
                        ["documentation"] = pair.Value,
                    };
                }
            }

            // Value classes over the engine truth scale [-1, 1]: -1 = no support (false),
            // +1 = full support (true).
            var classes = new List<Dictionary<string, object?>>
            {
                new() { ["label"] = "Very low", ["lower"] = -9000.0, ["upper"] = -0.6 },
                new() { ["label"] = "Low", ["lower"] = -0.6, ["upper"] = -0.2 },
                new() { ["label"] = "Medium", ["lower"] = -0.2, ["upper"] = 0.2 },
                new() { ["label"] = "High", ["lower"] = 0.2, ["upper"] = 0.6 },
                new() { ["label"] = "Very high", ["lower"] = 0.6, ["upper"] = 1.0 },
            };

            return new Dictionary<string, object?>
            {
                ["schema_version"] = ProfileSchemaVersion,
                ["source"] = "auto-derived",
                // Stored as the file NAME alone; callers resolve directories from their own state.
                ["model_file"] = string.IsNullOrWhiteSpace(modelFile) ? "" : Path.GetFileName(modelFile),
                // Semantics a consumer MUSTN'T have to guess: what "true" means on the engine's value
                // scale, and what data_dissatisfaction measures.
                ["value_semantics"] = new Dictionary<string, object?>
                {
                    ["netweaver_truth"] = new Dictionary<string, object?>
                    {
                        ["range"] = new List<object?> { -1.0, 1.0 },
                        ["meaning"] = "engine truth value: -1 = no support (false), +1 = full support (true)",
                        ["classes"] = classes,
                    },
                    ["data_dissatisfaction"] = new Dictionary<string, object?>
                    {
                        ["range"] = new List<object?> { 0.0, 1.0 },
                        ["meaning"] = "share of the result influenced by missing data — higher means less trustworthy",
                    },
                },
                ["topics"] = topics,
                ["prohibited_claims"] = new List<object?>(),
            };
        }

        /// <summary>
        /// Deep-merge a model author's sidecar onto the auto layer (sidecar wins per key); the result
        /// carries source "auto-derived+sidecar" when a sidecar is present, so the citation says
        /// exactly what it is. Prohibited claims are unioned (either layer can add one), deduplicated
        /// and sorted ordinally; topics absent from the auto layer join it. Always returns a fresh
        /// dictionary — the auto layer is never mutated.
        /// </summary>
        public static Dictionary<string, object?> Merge(
            Dictionary<string, object?> auto, Dictionary<string, object?>? sidecar)
        {
            // Round-trip via canonical JSON to deep-copy the auto layer and retype its numbers
            // uniformly.
            var merged = (Dictionary<string, object?>)ToPlain(
                JsonDocument.Parse(InsightCanonicalJson.Serialize(auto)).RootElement)!;
            // A null sidecar returns the copy as it is, with source still "auto-derived".
            if (sidecar == null)
            {
                return merged;
            }

            // A missing or non-object topics value is replaced by an empty one so that sidecar
            // topics can still be added.
            var topics = merged.GetValueOrDefault("topics") as Dictionary<string, object?>
                         ?? new Dictionary<string, object?>();
            merged["topics"] = topics;

            if (sidecar.GetValueOrDefault("topics") is Dictionary<string, object?> sidecarTopics)
            {
                foreach (KeyValuePair<string, object?> pair in sidecarTopics)
                {
                    // Topic values that are not JSON objects are ignored.
                    if (pair.Value is not Dictionary<string, object?> custom)
                    {
                        continue;
                    }
                    // Sidecar keys go through the same Normalize as derived topics, so "Soil
                    // Moisture" in the sidecar targets the "soil_moisture" topic.
                    string key = Normalize(pair.Key);
                    // An existing value under the key that is not a dictionary is also replaced by
                    // a fresh entry.
                    var existing = topics.GetValueOrDefault(key) as Dictionary<string, object?>
                                   ?? (Dictionary<string, object?>)(topics[key] = new Dictionary<string, object?>
                                   {
                                       // seed the display name so a sidecar-only topic carries it
                                       // even when it doesn't override 'name' explicitly.
                                       ["name"] = pair.Key,
                                   });
                    // Only these two fields and prohibited_claims are taken from a sidecar topic.
                    // Any other field in it is not copied.
                    foreach (string field in new[] { "description", "units" })
                    {
                        // Non-string or blank values leave the derived value in place, and the
                        // stored text is trimmed.
                        if (custom.GetValueOrDefault(field) is string text && text.Trim().Length > 0)
                        {
                            existing[field] = text.Trim();
                        }
                    }
                    // Per-topic claims are unioned with the topic's existing ones, the same way as
                    // the top-level merge below.
                    List<string> sidecarClaims = StringList(custom.GetValueOrDefault("prohibited_claims"));
                    if (sidecarClaims.Count > 0)
                    {
                        List<string> union = StringList(existing.GetValueOrDefault("prohibited_claims"));
                        union.AddRange(sidecarClaims);
                        existing["prohibited_claims"] = union
                            .Distinct(StringComparer.Ordinal)
                            .OrderBy((string text) => text, StringComparer.Ordinal)
                            .Cast<object?>()
                            .ToList();
                    }
                }
            }

            List<string> allClaims = StringList(sidecar.GetValueOrDefault("prohibited_claims"));
            if (allClaims.Count > 0)
            {
                List<string> union = StringList(merged.GetValueOrDefault("prohibited_claims"));
                union.AddRange(allClaims);
                merged["prohibited_claims"] = union
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy((string text) => text, StringComparer.Ordinal)
                    .Cast<object?>()
                    .ToList();
            }
            // Only top-level notes are taken, and blank notes leave the field absent.
            if (sidecar.GetValueOrDefault("notes") is string notes && notes.Trim().Length > 0)
            {
                merged["notes"] = notes.Trim();
            }
            // Set whenever a sidecar object is given, even one that changes nothing.
            merged["source"] = "auto-derived+sidecar";
            return merged;
        }

        /// <summary>
        /// Items are stringified and trimmed, and blanks are dropped. A bare string yields an empty
        /// list, so a single claim has to be given as an array.
        /// </summary>
        private static List<string> StringList(object? value)
        {
            var result = new List<string>();
            // A string is itself an IEnumerable of chars and is excluded so it is not split into
            // characters.
            if (value is System.Collections.IEnumerable enumerable and not string)
            {
                foreach (object? item in enumerable)
                {
                    string text = item?.ToString()?.Trim() ?? "";
                    if (text.Length > 0)
                    {
                        result.Add(text);
                    }
                }
            }
            return result;
        }

        private static object? ToPlain(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) < 0
                    && element.TryGetInt64(out long whole) ? (object)whole : element.GetDouble(),
                JsonValueKind.Array => element.EnumerateArray().Select(ToPlain).ToList(),
                JsonValueKind.Object => element.EnumerateObject()
                    .ToDictionary((JsonProperty prop) => prop.Name, prop => ToPlain(prop.Value)),
                _ => null,
            };
        }
    }
}
