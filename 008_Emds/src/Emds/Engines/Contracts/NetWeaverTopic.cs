/*
 * Describes topics either as plain names or as a recursive tree of nodes with display names,
 * children and a selectable flag.
 */
using System.Collections.Generic;
using System.Data;

namespace Emds.Engines.Contracts;

public sealed record NetWeaverTopic(string Name);

public sealed record NetWeaverTopicNode(
    string Name,
    string DisplayName,
    IReadOnlyList<NetWeaverTopicNode> Children,
    bool IsSelectable);
