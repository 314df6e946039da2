using System.Text.RegularExpressions;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// Normalised matching of model (target) field names against engine table column names.
/// Engine tables are wide: join-expanded columns carry assorted table prefixes
/// (<c>GeographiesgeographyId</c>, <c>input_id_Code</c>, <c>input_id_Name</c>, …) and engine
/// prefixes (<c>cdpOut1__</c>), and long names may be stored truncated, so matching here is
/// prefix stripping plus a restricted truncation test.
/// </summary>
public static class FieldNameMatcher
{
    /// <summary>Engine output-prefix convention: a group of letters followed by digits and
    /// <c>__</c> (<c>cdpOut1__</c>, <c>zallevexOut1__</c>, <c>bigsmyleOut1__</c>…).</summary>
    private static readonly Regex EnginePrefix = new(@"^[A-Za-z]+\d+__", RegexOptions.CultureInvariant);

    /// <summary>
    /// Derive the relationship-table name prefixes a given column set carries, from its
    /// <c>fid_attr</c> columns: each <c>{Table}_fid_attr</c> column marks table <c>Table</c>
    /// (<c>input_fid_attr</c> → <c>input_</c>, <c>method_fid_attr</c> → <c>method_</c>,
    /// <c>Geographies_fid_attr</c> → <c>Geographies_</c>). <c>input_</c> and <c>method_</c> are
    /// always included. The result is ordered longest first.
    /// </summary>
    public static IReadOnlyList<string> OverlayTablePrefixes(IEnumerable<string> columns)
    {
        // Example: "Geographies_fid_attr" ends with "_fid_attr", so cutting the 8 suffix
        // characters leaves "Geographies_", trailing underscore kept.
        const string Suffix = "fid_attr";
        // Case-insensitive set, so "Input_fid_attr" adds nothing beyond the built-in "input_".
        HashSet<string> prefixes = new(StringComparer.OrdinalIgnoreCase) { "input_", "method_" };
        foreach (string column in columns)
        {
            // Guards the slice below; a column no longer than the suffix can't carry a table name.
            if (string.IsNullOrEmpty(column) || column.Length <= Suffix.Length)
            {
                continue;
            }
            if (column.EndsWith("_" + Suffix, StringComparison.OrdinalIgnoreCase))
            {
                prefixes.Add(column[..^Suffix.Length]);
            }
        }
        // Longest first matters because StripColumnPrefixes takes the first matching prefix and
        // stops, so a longer prefix beats a shorter one it begins with.
        return prefixes.OrderByDescending(p => p.Length).ToList();
    }

    /// <summary>
    /// Project a column name to its clean-name candidate by peeling engine and table prefixes
    /// repeatedly until a pass changes nothing (layers stacked in either order don't matter); the
    /// result is then compared exactly by the caller.
    /// </summary>
    public static string StripColumnPrefixes(string column, IReadOnlyList<string> tablePrefixes)
    {
        string name = column ?? string.Empty;
        string previous;
        // Terminates because every change strictly shortens the name, so some pass must leave it
        // unchanged.
        do
        {
            previous = name;
            // The pattern is anchored, so at most one engine prefix goes per pass; stacked ones go
            // on later passes.
            name = EnginePrefix.Replace(name, string.Empty);
            // A qualified name keeps only the part after its last dot.
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                name = name[(dot + 1)..];
            }
            // At most one table prefix per pass; the outer loop peels the next. Example:
            // "cdpOut1__input_Code" becomes "input_Code", then "Code".
            foreach (string prefix in tablePrefixes)
            {
                // Strict prefix only (the column is longer): a column equal to the bare table name
                // is left as it is.
                if (name.Length > prefix.Length &&
                    name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name[prefix.Length..];
                    break;
                }
            }
        }
        while (!string.Equals(name, previous, StringComparison.Ordinal));
        return name;
    }

    /// <summary>
    /// First non-blank, not-already-matched column whose <see cref="StripColumnPrefixes"/>
    /// projection equals <c>target</c> — compared after normalisation (alphanumerics only,
    /// lower-cased), so casing and interior separator differences don't matter. Exact, not
    /// fuzzy; unmatched fields stay unmatched. Without table prefixes the raw column is compared.
    /// </summary>
    public static string? FindExactColumn(
        string target,
        IEnumerable<string> columns,
        ISet<string> used,
        IReadOnlyList<string> tablePrefixes)
    {
        string wanted = NormalizeForMatch(target ?? string.Empty);
        if (wanted.Length == 0)
        {
            return null;
        }

        foreach (string column in columns)
        {
            // Columns already matched are skipped so one column is not assigned to two fields;
            // lookup uses the raw column and the set's own comparer.
            if (string.IsNullOrWhiteSpace(column) || used.Contains(column))
            {
                continue;
            }

            string candidate = tablePrefixes is null ? column : StripColumnPrefixes(column, tablePrefixes);
            if (NormalizeForMatch(candidate) == wanted)
            {
                return column;
            }
        }

        return null;
    }

    /// <summary>
    /// First data-source column attached by two or more model fields (compared trimmed and
    /// case-insensitively), with the model fields attached to it.
    /// <c>null</c> when every attachment is one-to-one.
    /// </summary>
    public static (string Column, IReadOnlyList<string> ModelFields)? FindDuplicateColumn(
        IEnumerable<FieldMappingRow> rows)
    {
        // The first group in encounter order wins; its key is the trimmed spelling of that group's
        // first row.
        IGrouping<string, FieldMappingRow>? dup = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.DataSourceField))
            .GroupBy(r => r.DataSourceField!.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        return dup is null ? null : (dup.Key, dup.Select(r => r.ModelField).ToList());
    }

    /// <summary>
    /// Whether a column name is the model field name, or a truncation of it (or the other way
    /// round), after normalisation.
    /// <para>
    /// Prefix or subsequence containment alone over-matches unrelated columns, so it is
    /// restricted: the shorter name must have at least four characters, and both names must
    /// agree on their trailing digits. A pure prefix chop then matches. Otherwise the names
    /// must share their first character, the shorter must reach half the longer's length,
    /// and the shorter must be an ordered subsequence of the longer.
    /// </para>
    /// </summary>
    public static bool IsTruncationMatch(string modelField, string column)
    {
        string a = NormalizeForMatch(modelField);
        string b = NormalizeForMatch(column);
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (a == b)
        {
            return true;
        }

        string shorter = a.Length <= b.Length ? a : b;
        string longer = a.Length <= b.Length ? b : a;

        // Names under four characters, or with different trailing digit runs, never match by
        // truncation.
        if (shorter.Length < 4 || !TrailingDigitsEqual(a, b))
        {
            return false;
        }

        if (longer.StartsWith(shorter, StringComparison.Ordinal))
        {
            return true; // pure prefix chop
        }

        if (shorter[0] != longer[0])
        {
            return false; // first characters must agree
        }

        // Example: "popdensity" (10) vs "populationdensity" (17) gives 10/17 ≈ 0.59 and an ordered
        // subsequence, so they match; "popdens" gives 7/17 ≈ 0.41 and fails.
        return (double)shorter.Length / longer.Length >= 0.5 && IsOrderedSubsequence(shorter, longer);
    }

    /// <summary>
    /// Keeps letters and digits only, lower-cased invariantly: "Pop_Dens 2" becomes "popdens2".
    /// </summary>
    static string NormalizeForMatch(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        System.Text.StringBuilder sb = new(s.Length);
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>Equal trailing digit runs — <c>i114</c> and <c>i1</c> must not match even
    /// though one starts with the other.</summary>
    static bool TrailingDigitsEqual(string a, string b) =>
        TrailingDigits(a) == TrailingDigits(b);

    static string TrailingDigits(string s)
    {
        int end = s.Length;
        while (end > 0 && char.IsDigit(s[end - 1]))
        {
            end--;
        }
        return s[end..];
    }

    /// <summary>
    /// Greedy left-to-right scan; true as soon as every character of sub has been found in order.
    /// </summary>
    static bool IsOrderedSubsequence(string sub, string full)
    {
        int j = 0;
        foreach (char c in full)
        {
            if (j < sub.Length && sub[j] == c)
            {
                j++;
            }
            if (j == sub.Length)
            {
                return true;
            }
        }
        return j == sub.Length;
    }
}
