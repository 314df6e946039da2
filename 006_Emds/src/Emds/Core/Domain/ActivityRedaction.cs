using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Emds.Core.Domain;

/// <summary>
/// Removes credentials, tokens and connection secrets from text BEFORE it can reach a durable
/// store. Allowlist-plus-deny: unknown keys are kept (a lineage summary that lost information
/// would be useless), but anything name-recognized as secret-bearing is replaced wholesale.
///
/// Bearer values redact when the token carries a digit. JSON credential pairs redact
/// structurally when the name is recognized as secret-bearing and the value is not an empty
/// string; assignments redact whenever the name is recognized as secret-bearing.
/// </summary>
public static class ActivityRedaction
{
    public const string Removed = "[removed]";

    const RegexOptions Options = RegexOptions.CultureInvariant;

    static readonly string[] SecretNameParts =
    [
        "password", "passwd", "passphrase", "secret", "token", "apikey", "accesskey",
        "accountkey", "privatekey", "credential", "connectionstring", "connstr",
        "authorization", "cookie"
    ];

    static readonly string[] SecretNames = ["pwd", "pass", "sig", "signature", "auth"];

    static readonly Regex PrivateKey = new(
        @"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", Options);

    static readonly Regex UrlUserInfo = new(
        @"\b([a-z][a-z0-9+.\-]*://)[^\s/@?#]+@", RegexOptions.IgnoreCase | Options);

    static readonly Regex Bearer = new(
        @"\b(bearer)\s+(?=[A-Za-z0-9._~+/\-]*[0-9])[A-Za-z0-9._~+/=\-]{8,}",
        RegexOptions.IgnoreCase | Options);

    static readonly Regex JsonPair = new(
        "\"([^\"\\\\\\r\\n]{1,100})\"(\\s*:\\s*)(\"(?:[^\"\\\\]|\\\\.)*\"|-?[0-9][0-9.eE+\\-]*|true|false)",
        Options);

    // Bounded: a name is at most 64 characters, and a longer name is not redacted at all.
    // A value is `"..."`, `'...'`, or a run with no separator; the JSON-named pair above
    // redacts structurally and does not depend on this pattern.
    static readonly Regex Assignment = new(
        @"(?<![A-Za-z0-9_.\-])([A-Za-z][A-Za-z0-9_.\-]{0,63})(\s*=\s*)(""[^""]*""|'[^']*'|[^;&\s,""'…]+)",
        Options);

    static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>True when a name is recognized as secret-bearing by the fixed lexicon below.</summary>
    public static bool IsSecretName(string name)
    {
        // Keeps only lowercased ASCII letters and digits, so "API_Key" and "api-key" both become
        // "apikey".
        var squashed = new string([.. name.ToLowerInvariant().Where(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'))]);
        // Short names must match whole so "sig" misses "design"; parts match anywhere, so
        // "access_token" hits "token".
        return Array.Exists(SecretNames, squashed.Equals)
            || Array.Exists(SecretNameParts, squashed.Contains);
    }

    /// <summary>
    /// Redacts free text: private-key blocks, URL userinfo, bearer values and secret-named
    /// pairs/assignments. Ambiguous bare values are left intact rather than over-redacted.
    /// </summary>
    public static string? RedactText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // The key block is replaced first and whole, so the later patterns never see pieces of it.
        text = PrivateKey.Replace(text, Removed);
        text = UrlUserInfo.Replace(text, m => m.Groups[1].Value + Removed + "@");
        // The token needs 8 or more characters including a digit: "Bearer abc12345" is redacted,
        // "Bearer settings" is not.
        text = Bearer.Replace(text, m => m.Groups[1].Value + " " + Removed);
        // An empty string value stays. Numbers and booleans become the quoted marker, so "token":
        // 42 turns into "token": "[removed]".
        text = JsonPair.Replace(text, m =>
            IsSecretName(m.Groups[1].Value) && m.Groups[3].Value != "\"\""
                ? $"\"{m.Groups[1].Value}\"{m.Groups[2].Value}\"{Removed}\""
                : m.Value);
        // "Password=abc;User=x" becomes "Password=[removed];User=x". A bare value also stops at
        // "…", so a clip marker is not swallowed into it.
        return Assignment.Replace(text, m =>
            IsSecretName(m.Groups[1].Value) ? m.Groups[1].Value + m.Groups[2].Value + Removed : m.Value);
    }

    /// <summary>
    /// Redacts JSON object values value-level. Keys are never rewritten (lineage summaries key
    /// on them); secret-named scalars are replaced by <see cref="Removed"/>; nested containers
    /// are walked; non-secret strings are regex-redacted. Malformed JSON falls back to
    /// <see cref="RedactText"/>.
    /// </summary>
    public static string? RedactJson(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { return RedactText(text); }

        if (node is null) return text;

        var changed = false;
        node = Redact(node, ref changed);
        return changed ? node.ToJsonString(Compact) : text;
    }

    static JsonNode Redact(JsonNode node, ref bool changed)
    {
        switch (node)
        {
            case JsonObject obj:
                {
                    // ToList: assigning back while enumerating the object itself would invalidate
                    // the iterator; the snapshot survives mutation.
                    foreach (var (key, child) in obj.ToList())
                    {
                        // Any non-null value under a secret key is replaced whole, objects and
                        // arrays included. An empty string, or one already equal to Removed,
                        // stays, so a second pass reports no change.
                        if (IsSecretName(key) && child is not null
                            && (child is not JsonValue value || !value.TryGetValue<string>(out var scalar)
                                || (scalar.Length != 0 && scalar != Removed)))
                        {
                            obj[key] = Removed; changed = true; continue;
                        }
                        var childChanged = false;
                        var redacted = Redact(child!, ref childChanged);
                        // Containers are edited in place and return themselves, so only a new
                        // scalar needs writing back. A null child hits the default case and comes
                        // back as null.
                        if (childChanged && !ReferenceEquals(redacted, child)) obj[key] = redacted;
                        changed |= childChanged;
                    }
                    return obj;
                }
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    var childChanged = false;
                    var redacted = Redact(arr[i]!, ref childChanged);
                    if (childChanged && !ReferenceEquals(redacted, arr[i])) arr[i] = redacted;
                    changed |= childChanged;
                }
                return arr;
            case JsonValue scalar when scalar.TryGetValue<string>(out var raw):
                {
                    var clean = RedactText(raw);
                    if (clean == raw) return scalar;
                    changed = true;
                    return JsonValue.Create(clean)!;
                }
            default:
                return node;
        }
    }
}
