using NetWeaver2.Engine;

namespace NetWeaverNodeDisplay;

public static partial class NetWeaverNameMatching
{
    /// <summary>
    /// Match a diagram node back to its graph node by comparing the normalized
    /// node key of both sides ordinally.
    /// </summary>
    public static bool KeysMatch(string? left, string? right)
        => string.Equals(NormalizeNodeKey(left), NormalizeNodeKey(right), StringComparison.Ordinal);

    /// <summary>
    /// The key a node name is matched by: lower-cased, spaces as underscores; null gives an empty key.
    /// </summary>
    public static string NormalizeNodeKey(string? name)
        => (name ?? string.Empty).ToLowerInvariant().Replace(' ', '_');
}
