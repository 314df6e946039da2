using System.Collections.Generic;

namespace Emds.AddIn.Services;

/// <summary>
/// Pure-data description of where a layer should land in the active
/// ArcGIS map's contents.
/// </summary>
/// <remarks>
/// <para>Fields:</para>
/// <list type="bullet">
/// <item><description><see cref="RootGroup"/> — top-level Map-contents group name.</description></item>
/// <item><description><see cref="NestedGroups"/> — ordered nested group segments below the root.</description></item>
/// <item><description><see cref="CollapseSiblings"/> — whether sibling groups should be collapsed.</description></item>
/// </list>
/// </remarks>
public sealed record ArcGisLayerPlacement(
    string RootGroup,
    IReadOnlyList<string> NestedGroups,
    bool CollapseSiblings = false)
{
    /// <summary>
    /// Optional structured group segments for the placement. </summary>
    public IReadOnlyList<ArcGisGroupSegment>? Segments { get; init; }

    /// <summary>
    /// Optional metadata attached to the placed layer. </summary>
    public IReadOnlyDictionary<string, string>? LayerStamps { get; init; }
}

/// <summary>
/// One level of a multi-group ArcGIS folder branch. </summary>
public sealed record ArcGisGroupSegment(
    string                                Name,
    string                                Role,
    string?                               IdKey = null,
    string?                               IdValue = null,
    IReadOnlyList<string>?                LegacyNames = null)
{
    /// <summary>
    /// Each segment gets its own empty dictionary, so the default is never shared between segments.
    /// Unlike the nullable LayerStamps on the placement, this starts non-null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Stamps { get; init; }
        = new Dictionary<string, string>();
}
