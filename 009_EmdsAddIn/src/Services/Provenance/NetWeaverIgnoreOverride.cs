namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// A local operator override of the Ignore flag for one node, bound by explicit node ID.
/// </summary>
public sealed record NetWeaverIgnoreOverride(string NodeId, string NodeName, bool IsIgnored);
