/*
 * Answers help questions from a JSON guide embedded in the assembly, which is parsed once and then
 * kept. A question is split into lowercase, accent-free tokens. Each guide entry is scored by how
 * many distinct question tokens match its keywords in the requested language and in English. The
 * best entries come back with their title and text in the requested language, falling back to
 * English. A keyword of several words counts only when the question matches every one of its
 * words.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Emds.Core.Insight;

public static class EmdsHelpGuide
{
    public const int Top = 3;

    /// <summary>
    /// Reading and parsing wait until the first call to All or the public Find. With Lazy's default
    /// thread-safety mode, an exception from that first attempt is cached and rethrown on later
    /// calls.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<GuideEntry>> Embedded = new(() => Parse(ReadEmbeddedGuide()));

    public static string ReadEmbeddedGuide()
    {
        // The resource name must match exactly, or the call throws.
        using var stream = typeof(EmdsHelpGuide).Assembly.GetManifestResourceStream("emds-help-guide.json")
                           ?? throw new InvalidOperationException("The embedded EMDS guide is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static IReadOnlyList<EmdsHelpEntry> All(string language) =>
        Embedded.Value.Select(entry => In(entry, language)).ToList();

    public static IReadOnlyList<EmdsHelpEntry> Find(string question, string language, int top = Top) =>
        Find(question, language, top, Embedded.Value);

    /// <summary>
    /// Parses the given JSON on every call and skips the cached guide.
    /// </summary>
    internal static IReadOnlyList<EmdsHelpEntry> Find(string question, string language, int top, string guideJson) =>
        Find(question, language, top, Parse(guideJson));

    private static IReadOnlyList<EmdsHelpEntry> Find(string question, string language, int top, IReadOnlyList<GuideEntry> guide)
    {
        // Distinct makes a word repeated in the question count only once in the score.
        var asked = Tokens(question).Distinct(StringComparer.Ordinal).ToList();
        // When language is "en", this leaves a single entry, so English keywords are not searched
        // twice.
        var languages = new[] { language, "en" }.Distinct(StringComparer.Ordinal).ToList();
        var scored = new List<(int Score, int Index, GuideEntry Entry)>();

        for (var index = 0; index < guide.Count; index++)
        {
            var entry = guide[index];
            var terms = new HashSet<string>(StringComparer.Ordinal);
            foreach (var itemLanguage in languages)
            {
                if (!entry.Keywords.TryGetValue(itemLanguage, out var keywords))
                    continue;

                foreach (var keyword in keywords)
                {
                    var parts = Tokens(keyword);
                    // For a keyword "build error", the question "error in build" matches both
                    // parts, so the keyword is used. The question "error" alone skips it.
                    // Single-token keywords are always added.
                    if (parts.Count > 1 && !parts.All(part => asked.Any(word => Matches(word, part))))
                        continue;
                    terms.UnionWith(parts);
                }
            }

            // The score counts question words, not keywords. One word that matches several terms
            // still adds only 1.
            var score = asked.Count(word => terms.Any(term => Matches(word, term)));
            if (score > 0)
                scored.Add((score, index, entry));
        }

        // Equal scores keep guide order. A negative top yields an empty list.
        return scored.OrderByDescending(item => item.Score).ThenBy(item => item.Index)
            .Take(Math.Max(0, top))
            .Select(item => In(item.Entry, language))
            .ToList();
    }

    public static IReadOnlyList<string> Tokens(string text)
    {
        // Portuguese accents are diacritics, not separators. Fold them away so
        // corrigi and corrigí match the same way.
        var normalized = new StringBuilder();
        // A null input is treated as empty. FormD splits an accented letter into its base letter
        // and a combining mark, and the mark is then dropped.
        foreach (var character in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                normalized.Append(character);
        }

        var folded = normalized.ToString().ToLowerInvariant();
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var character in folded)
        {
            if (IsLetterOrNumber(CharUnicodeInfo.GetUnicodeCategory(character)))
            {
                current.Append(character);
                continue;
            }

            // Any character that is not a letter or number ends the current word and is discarded.
            if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
            words.Add(current.ToString());

        // Words of one character are dropped, so they never score.
        return words.Where(word => word.Length >= 2).ToList();
    }

    private static bool IsLetterOrNumber(UnicodeCategory category) =>
        category is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber;

    private static bool Matches(string asked, string term)
    {
        if (string.Equals(asked, term, StringComparison.Ordinal))
            return true;

        // Prefix matching lets inflected forms match. "corrig" and "corrigir" differ by 2 and
        // match. "bug" and "bugs" do not, because the shorter word is under 4 characters. "config"
        // and "configuration" differ by 7 and do not match.
        var shorter = asked.Length <= term.Length ? asked : term;
        var longer = asked.Length <= term.Length ? term : asked;
        return shorter.Length >= 4 && longer.Length - shorter.Length <= 3 &&
               longer.StartsWith(shorter, StringComparison.Ordinal);
    }

    private static EmdsHelpEntry In(GuideEntry entry, string language) =>
        new(entry.Id, Localized(entry.Title, language), Localized(entry.Text, language));

    private static string Localized(IReadOnlyDictionary<string, string> values, string language)
    {
        // Empty text in the requested language also falls back. Every entry needs an "en" value,
        // or the indexer throws.
        return values.TryGetValue(language, out var value) && !string.IsNullOrEmpty(value) ? value : values["en"];
    }

    private static IReadOnlyList<GuideEntry> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // ToList builds every entry before the JsonDocument is disposed, which is required because
        // its elements are unusable afterwards. A missing property throws, and null strings become
        // empty.
        return document.RootElement.GetProperty("entries").EnumerateArray().Select(entry =>
            new GuideEntry(
                entry.GetProperty("id").GetString()!,
                Strings(entry.GetProperty("title")),
                entry.GetProperty("keywords").EnumerateObject().ToDictionary(
                    property => property.Name,
                    property => (IReadOnlyList<string>)property.Value.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToList(),
                    StringComparer.Ordinal),
                Strings(entry.GetProperty("text")))).ToList();
    }

    internal static IReadOnlyDictionary<string, string> Strings(JsonElement element) =>
        element.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.GetString() ?? string.Empty, StringComparer.Ordinal);

    private sealed record GuideEntry(
        string Id,
        IReadOnlyDictionary<string, string> Title,
        IReadOnlyDictionary<string, IReadOnlyList<string>> Keywords,
        IReadOnlyDictionary<string, string> Text);
}
