/*
 * Picks, for a difference comparison, the scenario and baseline tables among the candidates and
 * one numeric field for each. The scenario is the candidate whose provenance run id matches the
 * preselection. The baseline goes through a chain of fallbacks. Fields named as the key field are
 * dropped from both sides. A field shared by both sides is preferred, otherwise the first field of
 * each. The result is empty when any step finds nothing; otherwise it holds the baseline choice,
 * then the scenario choice.
 */
namespace Emds.AddIn.Services;

public sealed record DifferenceComparisonPreselection(
    Guid? BaselineRunId,
    Guid ScenarioRunId,
    bool AutoCompute = true);

public sealed record DifferenceComparisonPreselectedChoice(
    DifferenceTableCandidate Candidate,
    string FieldName);

public static class DifferenceComparisonPreselectionPlanner
{
    public static IReadOnlyList<DifferenceComparisonPreselectedChoice> Select(
        IReadOnlyList<DifferenceTableCandidate> candidates,
        DifferenceComparisonPreselection preselection)
    {
        // The first match wins when several candidates carry the same run id.
        var scenario = candidates.FirstOrDefault(c =>
            c.Provenance?.WorkflowRunId == preselection.ScenarioRunId);
        if (scenario is null)
        {
            return Array.Empty<DifferenceComparisonPreselectedChoice>();
        }

        // An explicit baseline id takes priority; without one, the scenario's parent run is
        // assumed to be its baseline.
        var baselineRunId = preselection.BaselineRunId ?? scenario.Provenance?.ParentRunId;
        var baseline = baselineRunId is { } id
            ? candidates.FirstOrDefault(c => c.Provenance?.WorkflowRunId == id)
            : null;
        // Second fallback is another candidate tagged "baseline" in any letter case with the same
        // task id; two null task ids also count as equal.
        baseline ??= candidates.FirstOrDefault(c =>
            !ReferenceEquals(c, scenario)
            && string.Equals(c.Provenance?.RunKind, "baseline", StringComparison.OrdinalIgnoreCase)
            && c.Provenance?.TaskId == scenario.Provenance?.TaskId);
        // Last resort is any other candidate, so a list holding only the scenario yields no
        // baseline.
        baseline ??= candidates.FirstOrDefault(c => !ReferenceEquals(c, scenario));
        if (baseline is null)
        {
            return Array.Empty<DifferenceComparisonPreselectedChoice>();
        }

        // The OBJECTID key matches the rows; it is never the compared value.
        var baselineFields = DifferenceComparisonService.GetNumericFields(baseline.Table)
            .Where(f => !string.Equals(f, DifferenceComparisonService.KeyField, StringComparison.OrdinalIgnoreCase)).ToList();
        var scenarioFields = DifferenceComparisonService.GetNumericFields(scenario.Table)
            .Where(f => !string.Equals(f, DifferenceComparisonService.KeyField, StringComparison.OrdinalIgnoreCase)).ToList();
        // Order follows the baseline's fields and names match case-insensitively, so the first
        // baseline field the scenario also has is chosen.
        var common = baselineFields.FirstOrDefault(f =>
            scenarioFields.Contains(f, StringComparer.OrdinalIgnoreCase));
        if (common is not null)
        {
            // Each side keeps its own spelling, e.g. baseline "Area" and scenario "AREA" give
            // choices "Area" and "AREA".
            var scenarioField = scenarioFields.First(f =>
                string.Equals(f, common, StringComparison.OrdinalIgnoreCase));
            return new DifferenceComparisonPreselectedChoice[]
            {
                new(baseline, common),
                new(scenario, scenarioField),
            };
        }

        if (baselineFields.Count == 0 || scenarioFields.Count == 0)
        {
            return Array.Empty<DifferenceComparisonPreselectedChoice>();
        }

        // With no shared name, the first field of each table is paired even though the names
        // differ.
        return new DifferenceComparisonPreselectedChoice[]
        {
            new(baseline, baselineFields[0]),
            new(scenario, scenarioFields[0]),
        };
    }
}
