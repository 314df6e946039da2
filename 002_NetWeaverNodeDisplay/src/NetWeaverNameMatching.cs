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
}
