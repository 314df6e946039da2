/*
 * Builds column names for engine output tables that never exceed the 64-character field limit and,
 * when a set of used names is passed in, never repeat. Over-long or colliding names are cut short
 * and given an underscore plus an 8-character hash of a seed string. Because the hash depends on
 * the seed, the same inputs always produce the same names. NetWeaver topics each get a score
 * column and a paired dissatisfaction column. All score names are allocated before any
 * dissatisfaction name, so score names claim the free slots first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Emds.Engines.Contracts;

namespace Emds.Engines.Schema;

public static class EngineFieldNaming
{
    public const int FileGeodatabaseFieldLimit = 64;
    public const string NetWeaverDissatisfactionSuffix = "__dd";

    /// <summary>
    /// Whitespace characters become underscores and other punctuation is dropped. For example, "
    /// Road Safety! " becomes "road_safety". A result with no usable characters falls back to
    /// "field".
    /// </summary>
    public static string NormalizeLogicalName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "field";
        }

        StringBuilder builder = new StringBuilder(value.Length);
        foreach (char c in value.Trim().ToLowerInvariant())
        {
            if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
            {
                builder.Append('_');
                continue;
            }

            if (char.IsLetterOrDigit(c) || c == '_')
            {
                builder.Append(c);
            }
        }

        return builder.Length == 0 ? "field" : builder.ToString();
    }

    /// <summary>
    /// The caller's usedNames set is updated in place, so repeated calls that share one set keep
    /// names distinct.
    /// </summary>
    public static string CdpPriorityScoreField(string prefix, ISet<string> usedNames = null)
    {
        return AllocatePhysicalName((prefix ?? string.Empty) + "priority_scores", "cdp|priority_scores|" + (prefix ?? string.Empty), usedNames);
    }

    /// <summary>
    /// Returns one entry per distinct trimmed topic, keeping the first spelling and the input
    /// order. Matching ignores case, so "Roads" and "roads" count as one topic. Blank or null
    /// topics are skipped. The reserved names are copied into a new set, so the caller's collection
    /// is never changed.
    /// </summary>
    public static IReadOnlyList<NetWeaverTopicFields> NetWeaverTopicFieldsFor(IEnumerable<string> selectedTopics, string prefix, IEnumerable<string> reservedNames = null)
    {
        HashSet<string> reserved = new HashSet<string>(reservedNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> topics = new List<string>();
        foreach (string topic in selectedTopics)
        {
            string value = topic?.Trim() ?? string.Empty;
            if (value.Length > 0 && seen.Add(value))
            {
                topics.Add(value);
            }
        }

        Dictionary<string, string> scoreByTopic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Allocation runs in a sorted order, by normalized name and then by raw text, so each
        // topic gets the same column name however the caller orders the topics.
        foreach (string topic in topics.OrderBy(NormalizeLogicalName, StringComparer.Ordinal).ThenBy(t => t, StringComparer.Ordinal))
        {
            string scoreName = AllocatePhysicalName((prefix ?? string.Empty) + NormalizeLogicalName(topic), "nw|score|" + topic, reserved);
            scoreByTopic[topic] = scoreName;
        }

        Dictionary<string, string> dissatisfactionByTopic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string topic in topics.OrderBy(NormalizeLogicalName, StringComparer.Ordinal).ThenBy(t => t, StringComparer.Ordinal))
        {
            string scoreName = scoreByTopic[topic];
            dissatisfactionByTopic[topic] = AllocateDissatisfactionName(scoreName, "nw|dd|" + topic + "|" + scoreName, reserved);
        }

        return topics
            .Select(topic => new NetWeaverTopicFields(topic, scoreByTopic[topic], dissatisfactionByTopic[topic]))
            .ToList();
    }

    public static string DataDissatisfactionField(string scoreColumn)
    {
        // A blank score column gives plain "dd" with no suffix. This path does no collision check
        // against other names.
        return string.IsNullOrWhiteSpace(scoreColumn) ? "dd" : DataDissatisfactionBaseName(scoreColumn);
    }

    public sealed record NetWeaverTopicFields(string Topic, string ScoreColumn, string DissatisfactionColumn);

    /// <summary>
    /// With no usedNames set, only the length limit applies. On a collision, the counter is added
    /// to the seed until the set accepts the name. From then on every candidate is hashed, even
    /// short ones, so a taken "depth" becomes "depth_" followed by 8 hex characters.
    /// </summary>
    public static string AllocatePhysicalName(string requestedName, string uniquenessSeed, ISet<string> usedNames = null)
    {
        string requested = string.IsNullOrWhiteSpace(requestedName) ? "field" : requestedName.Trim();
        string candidate = LimitWithHash(requested, uniquenessSeed, FileGeodatabaseFieldLimit);
        if (usedNames == null)
        {
            return candidate;
        }

        if (usedNames.Add(candidate))
        {
            return candidate;
        }

        int collisionCounter = 0;
        do
        {
            collisionCounter++;
            candidate = AppendHash(requested, uniquenessSeed + "|" + collisionCounter.ToString(CultureInfo.InvariantCulture), FileGeodatabaseFieldLimit);
        }
        while (!usedNames.Add(candidate));

        return candidate;
    }

    private static string DataDissatisfactionBaseName(string scoreColumn)
    {
        string normalized = string.IsNullOrWhiteSpace(scoreColumn) ? "dd" : scoreColumn.Trim();
        // A score column of up to 60 characters takes "__dd" directly, since 60 + 4 = 64. A
        // 61-character column falls through to the hashed form.
        if (normalized.Length + NetWeaverDissatisfactionSuffix.Length <= FileGeodatabaseFieldLimit)
        {
            return normalized + NetWeaverDissatisfactionSuffix;
        }

        return AppendHash(normalized, "nw|dd-base|" + normalized, FileGeodatabaseFieldLimit, NetWeaverDissatisfactionSuffix);
    }

    private static string AllocateDissatisfactionName(string scoreColumn, string uniquenessSeed, ISet<string> usedNames)
    {
        string candidate = DataDissatisfactionBaseName(scoreColumn);
        if (usedNames.Add(candidate))
        {
            return candidate;
        }

        int collisionCounter = 0;
        do
        {
            collisionCounter++;
            candidate = AppendHash(scoreColumn, uniquenessSeed + "|" + collisionCounter.ToString(CultureInfo.InvariantCulture), FileGeodatabaseFieldLimit, NetWeaverDissatisfactionSuffix);
        }
        while (!usedNames.Add(candidate));

        return candidate;
    }

    private static string LimitWithHash(string value, string seed, int limit)
    {
        if (value.Length <= limit)
        {
            return value;
        }

        return AppendHash(value, seed, limit);
    }

    private static string AppendHash(string value, string seed, int limit, string suffix = "")
    {
        string hash = ShortHash(seed);
        // The prefix length leaves room for the separator, the hash and the suffix. With no suffix
        // it is 64 - 8 - 1 = 55, giving exactly 64 characters. With "__dd" it is 51, and 51 + 1 +
        // 8 + 4 = 64.
        int prefixLength = Math.Max(1, limit - hash.Length - suffix.Length - 1);
        string prefix = value.Length <= prefixLength ? value : value.Substring(0, prefixLength);
        return prefix + "_" + hash + suffix;
    }

    private static string ShortHash(string value)
    {
        // Takes the first 4 bytes of the SHA-256 digest of the UTF-8 seed and writes them as 8
        // lowercase hex characters.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes, 0, 4).ToLowerInvariant();
    }
}
