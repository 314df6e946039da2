using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Emds.AddIn.Services;

/// <summary>
/// One existing sibling group. Candidate stamps always take precedence over the
/// visible name. That distinction is the guard against renamed and reverted data.
/// </summary>
public sealed record ArcGisGroupCandidate(
    int Index,
    string Name,
    IReadOnlyDictionary<string, string> Stamps);

/// <summary>
/// A reuse decision: the index of the sibling group to reuse, if any, and whether
/// that group must be renamed and stamped with the segment's identity.
/// </summary>
public sealed record ArcGisGroupChoice(
    int? Index,
    bool Rename,
    bool Stamp);

/// <summary>
/// Pure, identity-first ArcGIS layer organisation rules used by the add-in and tests.
/// The actual group mutation remains in the ArcGIS Pro add-in so the rules can be
/// tested without the Pro SDK.
/// </summary>
public static class ArcGisLayerOrganization
{
    public const string BaseLayersGroupName = "Base Layers";
    public const string LegacyBaseLayersGroupName = "BaseLayers";
    public const string StudyAreasGroupName = "Study Areas";
    public const string AnalysisResultsGroupName = "Analysis Results";
    public const string BaselineGroupName = "Baseline";
    public const string ScenariosGroupName = "Scenarios";
    public const string ComparisonsGroupName = "Comparisons";
    public const string ResultGroupPrefix = "EMDS · ";
    public const string StudyOverlayRole = "assessment";

    /// <summary>
    /// Builds Baseline publication below its study: Study › Analysis › Task.
    /// </summary>
    public static ArcGisLayerPlacement CreateBaselineResultPlacement(
        string studyAreaName,
        string analysisName,
        string taskName)
        => new(
            CleanSegment(studyAreaName, "Study Area"),
            [CleanSegment(analysisName, "Analysis"), CleanSegment(taskName, "Task")]);

    /// <summary>
    /// Builds Scenario publication below its study and analysis:
    /// Study › Analysis › Scenarios › Task.
    /// </summary>
    public static ArcGisLayerPlacement CreateScenarioResultPlacement(
        string studyAreaName,
        string analysisName,
        string taskName)
        => new(
            CleanSegment(studyAreaName, "Study Area"),
            [
                CleanSegment(analysisName, "Analysis"),
                ScenariosGroupName,
                CleanSegment(taskName, "Task"),
            ]);

    /// <summary>
    /// Names the root analysis group by its own baseline and its distinguishing
    /// scenario. Secondary analyses under the same study therefore retain scenario
    /// context instead of becoming identically named siblings.
    /// </summary>
    public static string AnalysisGroupName(string analysisName, string? rootBaselineName)
    {
        var analysis = CleanSegment(analysisName, "Analysis");
        if (string.IsNullOrWhiteSpace(rootBaselineName))
        {
            // Without a baseline the name is just the prefix plus the analysis, for example "EMDS
            // · Forest Plan".
            return ResultGroupPrefix + analysis;
        }

        var baseline = rootBaselineName.Trim();
        // For example, analysis "Forest Plan – Dry" with baseline "Forest Plan" gives "EMDS ·
        // Forest Plan [Dry]".
        return $"{ResultGroupPrefix}{baseline} [{ScenarioLabel(analysis, baseline)}]";
    }

    /// <summary>
    /// Extracts the scenario-specific suffix from either ordinary or already-collapsed
    /// analysis/scenario names.
    /// </summary>
    public static string ScenarioLabel(string scenarioName, string? rootBaselineName)
    {
        var scenario = CleanSegment(scenarioName, "Scenario");
        var label = scenario;
        if (!string.IsNullOrWhiteSpace(rootBaselineName)
            && label.StartsWith(rootBaselineName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is cut by the trimmed baseline's length. With baseline "Forest Plan",
            // "Forest Plan (Wet Year)" leaves " (Wet Year)".
            label = label[rootBaselineName.Trim().Length..];
        }

        // Separator marks are stripped, so "Forest Plan - Dry" reduces to "Dry".
        label = label.Trim().TrimStart('-', ':', '·', '–', '—', ',').Trim();
        // One pair of enclosing parentheses is removed, so "(Wet Year)" becomes "Wet Year".
        if (label.Length >= 2 && label[0] == '(' && label[^1] == ')')
        {
            label = label[1..^1].Trim();
        }

        // When nothing is left, for example when the scenario name equals the baseline name, the
        // full cleaned scenario name is used.
        return label.Length == 0 ? scenario : label;
    }

    /// <summary>
    /// Resolves a scenario's baseline by durable analysis id. A bounded pass over the
    /// analysis map avoids depending on a recursive domain projection.
    /// Returning <c>null</c> when the chain is irregular or cyclic preserves the
    /// ordinary analysis/scenario dialog instead of inventing a hierarchy.
    /// </summary>
    public static string? RootBaselineName(
        Guid analysisId,
        IReadOnlyDictionary<Guid, (string Name, Guid? BaselineAnalysisId)> analyses)
    {
        // An unknown analysis, or one with no baseline, is itself a root, so there is nothing to
        // resolve.
        if (!analyses.TryGetValue(analysisId, out var current)
            || current.BaselineAnalysisId is null)
        {
            return null;
        }

        // The starting id is seeded so that a chain leading back to it stops. Each id can be
        // visited once, so the loop ends within the dictionary's size.
        var seen = new HashSet<Guid> { analysisId };
        while (current.BaselineAnalysisId is Guid baselineId)
        {
            if (!seen.Add(baselineId) || !analyses.TryGetValue(baselineId, out var baseline))
            {
                // A repeated id or a missing link ends the walk and the result is null.
                break;
            }
            // The first ancestor without a baseline of its own is the root.
            if (baseline.BaselineAnalysisId is null)
            {
                return baseline.Name;
            }

            current = baseline;
        }

        return null;
    }

    /// <summary>
    /// Finds the durable identity match, if any. A sibling stamped with a different
    /// identity is never reused by its name.
    /// </summary>
    public static ArcGisGroupChoice ChooseGroup(
        IReadOnlyList<ArcGisGroupCandidate> candidates,
        ArcGisGroupSegment segment,
        bool allowLegacy)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(segment);

        // An exact match needs both an id key and an id value on the segment, so an unstamped
        // segment always falls through to the name search. Ids are compared ignoring case.
        var exact = candidates.FirstOrDefault(candidate =>
            segment.IdKey is { } key
            && segment.IdValue is { } value
            && candidate.Stamps.TryGetValue(key, out var actual)
            && string.Equals(actual, value, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            // The visible name of an identity match is left as it is, even if it differs from the
            // segment name.
            return new ArcGisGroupChoice(exact.Index, Rename: false, Stamp: false);
        }

        // A stamp from another entity rejects a same-named group.
        static bool WrongIdentity(
            ArcGisGroupCandidate candidate,
            ArcGisGroupSegment segment)
            => segment.IdKey is { } key
               && candidate.Stamps.TryGetValue(key, out var actual)
               && !string.IsNullOrWhiteSpace(actual)
               && !string.Equals(actual, segment.IdValue, StringComparison.OrdinalIgnoreCase);

        // Candidates carrying a non-blank stamp for this key with another value are skipped. This
        // keeps a renamed or reverted group of another entity from being taken over by name.
        var sameName = candidates.FirstOrDefault(candidate =>
            !WrongIdentity(candidate, segment)
            && string.Equals(candidate.Name, segment.Name, StringComparison.OrdinalIgnoreCase));
        if (sameName is not null)
        {
            // The name is trusted only without a competing identity stamp. Otherwise
            // the same wrong candidate is excluded from the legacy search below.
            return new ArcGisGroupChoice(
                sameName.Index,
                Rename: false,
                Stamp: segment.IdKey is not null);
        }

        // The legacy search runs only when the caller allows it and the segment lists at least one
        // old name.
        if (allowLegacy
            && segment.LegacyNames is { Count: > 0 } legacyNames)
        {
            var legacy = candidates.FirstOrDefault(candidate =>
                !WrongIdentity(candidate, segment)
                && legacyNames.Any(name => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)));
            if (legacy is not null)
            {
                // A group under a legacy name is renamed and stamped.
                return new ArcGisGroupChoice(legacy.Index, Rename: true, Stamp: true);
            }
        }

        // A null index means no sibling fits and a new group is created.
        return new ArcGisGroupChoice(null, Rename: false, Stamp: true);
    }

    /// <summary>
    /// Identifies a group segment using its stamps when present. A stamped group is
    /// never matched by name alone, so renaming and reparenting retain identity.
    /// </summary>
    public static bool MatchesSegment(
        string name,
        IReadOnlyDictionary<string, string> stamps,
        ArcGisGroupSegment segment)
    {
        // A blank stamp counts as no stamp, so such a group can still match by name.
        if (segment.IdKey is { } key
            && stamps.TryGetValue(key, out var actualId)
            && !string.IsNullOrWhiteSpace(actualId))
        {
            // A stamped group belongs to the durable entity id, never merely
            // to its visible name. Name fallback is permitted only when the
            // candidate does not advertise a different entity.
            return string.Equals(actualId, segment.IdValue, StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(name, segment.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Null legacy names count as none. Unlike ChooseGroup, legacy names always apply here.
        return (segment.LegacyNames ?? [])
            .Any(legacy => string.Equals(name, legacy, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Existing result layers with the requested visible name but a different backing
    /// dataset in the target group. The caller deletes these before adding the current
    /// result.
    /// </summary>
    public static IReadOnlyList<MapLayerSnapshot> StaleLayersToReplace(
        IReadOnlyList<MapLayerSnapshot> mapLayers,
        string targetGroupUri,
        string layerName,
        string datasetPath)
        => mapLayers.Where(layer =>
                !layer.IsGroup
                && string.Equals(layer.ParentUri, targetGroupUri, StringComparison.Ordinal)
                && string.Equals(layer.Name, layerName, StringComparison.OrdinalIgnoreCase)
                && !ResultLayerMatcher.SamePath(layer.DatasetPath, datasetPath))
            .ToList();

    /// <summary>
    /// Comparison outputs are grouped as Comparisons › comparison.
    /// </summary>
    public static ArcGisLayerPlacement CreateComparisonPlacement(string comparisonName)
        => new(
            ComparisonsGroupName,
            [CleanSegment(comparisonName, "Comparison")]);

    /// <summary>
    /// This placement has no id stamps, so its group is found only by name.
    /// </summary>
    public static ArcGisLayerPlacement CreateStudyAreaPlacement(string studyAreaName)
        => new(CleanSegment(studyAreaName, "Study Area"), Array.Empty<string>());

    /// <summary>
    /// Places a study's layers in a group stamped with the study id, so the group is
    /// identified by that id rather than by its name.
    /// </summary>
    public static ArcGisLayerPlacement CreateStudyAreaPlacement(
        string studyAreaName,
        Guid studyId)
    {
        var name = CleanSegment(studyAreaName, "Study Area");
        // The "D" format gives the hyphenated form. Stamps are compared ignoring case, so the
        // letter case of the id does not matter.
        var value = studyId.ToString("D");
        return new ArcGisLayerPlacement(name, Array.Empty<string>())
        {
            Segments =
            [
                new ArcGisGroupSegment(name, "study", "emds/assessment_id", value)
                {
                    // The group carries the id and a role, while its layers carry only the id.
                    Stamps = new Dictionary<string, string>
                    {
                        ["emds/assessment_id"] = value,
                        ["emds/group_role"] = "study",
                    },
                },
            ],
            LayerStamps = new Dictionary<string, string>
            {
                ["emds/assessment_id"] = value,
            },
        };
    }

    /// <summary>
    /// The identity stamps of a study-area layer: the study id and the layer's role.
    /// </summary>
    public static IReadOnlyDictionary<string, string> StudyLayerStamps(Guid studyId, string role)
        => new Dictionary<string, string>
        {
            ["emds/assessment_id"] = studyId.ToString("D"),
            ["emds/layer_role"] = role,
        };

    /// <summary>
    /// Builds the ordered group path needed by the ArcGIS host from placement segments.
    /// Empty names are ignored defensively even though validation normally guarantees
    /// one root group.
    /// </summary>
    public static IReadOnlyList<string> BuildGroupPath(ArcGisLayerPlacement? placement)
    {
        // A null placement or a blank root yields an empty path rather than a path that starts
        // with a blank group.
        if (placement is null || string.IsNullOrWhiteSpace(placement.RootGroup))
        {
            return Array.Empty<string>();
        }

        var path = new List<string> { placement.RootGroup.Trim() };
        foreach (var group in placement.NestedGroups)
        {
            // Blank nested names are dropped, so the path never contains an empty level.
            if (!string.IsNullOrWhiteSpace(group))
            {
                path.Add(group.Trim());
            }
        }

        return path;
    }

    /// <summary>
    /// Orders review-layout groups: always Base Layers first.
    /// </summary>
    public static int TopLevelGroupInsertIndex(IReadOnlyList<string> existingTopLevelGroupNames)
        => 0;

    /// <summary>
    /// True if <paramref name="name"/> is the review basemap group root (canonical or a
    /// legacy spelling).
    /// </summary>
    public static bool IsBaseLayersGroupName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Both spellings are compared after trimming and ignoring case, so " baselayers " counts
        // as a match.
        var trimmed = name.Trim();
        return string.Equals(trimmed, BaseLayersGroupName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, LegacyBaseLayersGroupName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when an existing map layer already publishes the requested dataset. The
    /// name plus normalised dataset path is the key.
    /// </summary>
    internal static bool IsSamePublishedLayer(
        string existingName,
        string existingDatasetPath,
        string requestedName,
        string requestedDatasetPath)
        => string.Equals(existingName, requestedName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(
               Path.GetFullPath(existingDatasetPath).TrimEnd('\\', '/'),
               Path.GetFullPath(requestedDatasetPath).TrimEnd('\\', '/'),
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank input falls back to a generic label, so "  " becomes "Study Area" and no group is
    /// created with an empty name.
    /// </summary>
    private static string CleanSegment(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
