using Emds.Core.Domain;

namespace Emds.AddIn.Services;

/// <summary>A source layer copied into the new workspace's geodatabase, in its map order and group path.</summary>
public sealed record CopiedWorkspaceLayer(
    int Order,
    string SourceLayerName,
    string? SourceUri,
    string FeatureClassName,
    IReadOnlyList<string> GroupPath,
    LayerDataKind DataKind,
    bool IsStandaloneTable);

/// <summary>What a geodatabase copy wrote, so that it can be rolled back.</summary>
public sealed record GeodatabaseProvisioningReport(
    WorkspaceCopyOutcome Outcome,
    string GeodatabasePath,
    IReadOnlyList<string> CopiedDatasets,
    IReadOnlyList<string> Failures);
