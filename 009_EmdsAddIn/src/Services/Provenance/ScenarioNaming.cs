/*
 * Suggests a scenario name not yet in use and reports why a proposed name is rejected. Both
 * methods compare against the same set of existing names, trimmed, case-insensitive and with blank
 * names skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Suggests unused scenario names and validates names against existing ones, ignoring case
/// and surrounding whitespace.
/// </summary>
public static class ScenarioNaming
{
    public const string RequiredKey = "ScenarioNameRequired";
    public const string TakenKey = "ScenarioNameTaken";

    public static string Suggest(IEnumerable<string> existingNames, string format = "Scenario {0}")
    {
        HashSet<string> names = Normalized(existingNames);
        // Numbering starts at 2. With existing "Scenario 2" and " scenario 3", the loop returns
        // "Scenario 4".
        for (int i = 2; ; i++)
        {
            string candidate = string.Format(CultureInfo.InvariantCulture, format, i);
            if (!names.Contains(candidate.Trim()))
                return candidate;
        }
    }

    /// <summary>
    /// Returns a problem key, or null when the name is acceptable.
    /// </summary>
    public static string? Problem(string? name, IEnumerable<string> existingNames)
    {
        if (string.IsNullOrWhiteSpace(name))
            return RequiredKey;
        return Normalized(existingNames).Contains(name.Trim()) ? TakenKey : null;
    }

    private static HashSet<string> Normalized(IEnumerable<string> names) =>
        names.Where(name => !string.IsNullOrWhiteSpace(name))
             .Select(name => name.Trim())
             .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
