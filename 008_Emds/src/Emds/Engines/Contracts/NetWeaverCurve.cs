namespace Emds.Engines.Contracts;

/// <summary>A summary topic (group, goal or calc) of a NetWeaver knowledge base.</summary>
public sealed record NetWeaverSummaryTopic(string Name);

/// <summary>The points of the input curve that reads <paramref name="Variable"/>.</summary>
public sealed record NetWeaverCurve(
    string Variable,
    IReadOnlyList<NetWeaverCurvePoint> Points);

/// <summary>
/// One curve point: a numeric x, or the name of the node that supplies x.
/// </summary>
public sealed record NetWeaverCurvePoint(
    double? X,
    string? XName);
