using System.Data;

namespace Emds.Engines.Contracts;

/// <summary>One level of the loaded rule's value hierarchy.</summary>
public sealed record CdpHierarchyLevel(
    int LevelId,
    string Name);

/// <summary>A criterion addressable by <see cref="ICdpAnalysisSession.GetContributionsAsync"/>.</summary>
public sealed record CdpContributionCriterion(
    int HBlockId,
    int LevelId,
    string Name);

/// <summary>Outcome of a scoped contribution query.</summary>
public sealed record CdpContributionResult(
    DataTable Table,
    int TargetHBlockId,
    int SourceLevelId,
    int ErrorNumber = 0,
    string ErrorDescription = "");

/// <summary>
/// Metadata is string-to-string only, so any numeric run detail must be formatted by the engine and
/// parsed by the reader.
/// </summary>
public sealed record CdpRunResult(
    DataTable Output,
    IReadOnlyDictionary<string, string> Metadata);
