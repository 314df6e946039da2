using System.Collections.Generic;
using System.Data;

namespace Emds.Engines.Contracts;

public sealed record NetWeaverRunResult(DataTable Output, IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// TopicTree holds the root nodes; Topics is a flat list.
/// </summary>
public sealed record NetWeaverModelMetadata(
    IReadOnlyList<NetWeaverInputVariable> InputVariables,
    IReadOnlyList<NetWeaverTopic> Topics,
    IReadOnlyList<NetWeaverTopicNode> TopicTree);

public sealed record NetWeaverInputVariable(string Name);

public sealed record NetWeaverTopic(string Name);

/// <summary>
/// Recursive node; leaves have an empty Children list, and IsSelectable marks which nodes may be
/// picked.
/// </summary>
public sealed record NetWeaverTopicNode(
    string Name,
    string DisplayName,
    IReadOnlyList<NetWeaverTopicNode> Children,
    bool IsSelectable);
