/*
 * Compares two provenance summaries field by field and returns a fixed list of eighteen labelled
 * entries grouped by category, in the order listed in Compare. Plain values are trimmed, blanks
 * become null, and they are compared ignoring case. JSON values go through CanonicalJson before an
 * ordinal comparison, and fall back to trimmed text when that throws. The returned summary reports
 * whether any entry differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emds.Core.Provenance;

namespace Emds.AddIn.Services.Provenance;

public sealed class ProvenanceComparisonService
{
    public static RunComparisonSummary Compare(ProvenanceSummary left, ProvenanceSummary right)
    {
        // Every entry is produced even when both sides match, so callers must filter on
        // IsDifferent rather than on list length.
        var differences = new List<ProvenanceDifference>
        {
            Difference("Run", "Run kind", left.RunKind, right.RunKind),
            Difference("Run", "Parent run", left.ParentRunId?.ToString(), right.ParentRunId?.ToString()),
            Difference("Workflow", "Workflow definition", left.WorkflowDefinitionId?.ToString(), right.WorkflowDefinitionId?.ToString()),
            Difference("Workflow", "Workflow revision", left.WorkflowRevisionNumber?.ToString(), right.WorkflowRevisionNumber?.ToString()),
            Difference("Workflow", "Workflow revision id", left.WorkflowDefinitionRevisionId?.ToString(), right.WorkflowDefinitionRevisionId?.ToString()),
            Difference("Model", "Model name", left.ModelDisplayName, right.ModelDisplayName),
            Difference("Model", "Model kind", left.ModelKind, right.ModelKind),
            Difference("Model", "Model snapshot", left.ModelSnapshotId?.ToString(), right.ModelSnapshotId?.ToString()),
            Difference("Model", "Model hash", left.ModelSha256, right.ModelSha256),
            Difference("Model", "Model canonical hash", left.ModelCanonicalSha256, right.ModelCanonicalSha256),
            Difference("Model", "Model registry id", left.ModelRegistryId, right.ModelRegistryId),
            Difference("Model", "Model registry version", left.ModelRegistryVersion, right.ModelRegistryVersion),
            Difference("Engine", "Engine type", left.EngineType, right.EngineType),
            Difference("Engine", "Engine version", left.EngineVersion, right.EngineVersion),
            JsonDifference("Task", "Parameters", left.ParametersJson, right.ParametersJson),
            JsonDifference("Task", "Field mappings", left.FieldMappingsJson, right.FieldMappingsJson),
            JsonDifference("Task", "Inputs", left.InputRefsJson, right.InputRefsJson),
            JsonDifference("Model", "Model summary", left.ModelSummaryJson, right.ModelSummaryJson)
        };

        return new RunComparisonSummary(left, right, differences);
    }

    private static ProvenanceDifference Difference(string category, string label, string? left, string? right)
    {
        // Normalising blanks first makes null, empty and whitespace-only equal; for example " abc"
        // against "ABC" trims and then matches case-insensitively, so IsDifferent is false.
        left = BlankToNull(left);
        right = BlankToNull(right);
        return new ProvenanceDifference(
            category,
            label,
            left,
            right,
            !string.Equals(left, right, StringComparison.OrdinalIgnoreCase));
    }

    private static ProvenanceDifference JsonDifference(string category, string label, string? left, string? right)
    {
        // The comparison uses the canonical forms, but the recorded Left/Right values are only
        // trimmed raw text, so the displayed JSON can differ in layout while IsDifferent is false.
        var leftNormalized = NormalizeJson(left);
        var rightNormalized = NormalizeJson(right);
        return new ProvenanceDifference(
            category,
            label,
            BlankToNull(left),
            BlankToNull(right),
            !string.Equals(leftNormalized, rightNormalized, StringComparison.Ordinal));
    }

    private static string? NormalizeJson(string? value)
    {
        value = BlankToNull(value);
        if (value is null)
            return null;

        try
        {
            // Two texts that Canonicalize maps to the same string count as equal.
            return CanonicalJson.Canonicalize(value);
        }
        catch
        {
            // Any exception from canonicalising falls back to the trimmed text, so unparsable JSON
            // is still compared, ordinally and case-sensitively.
            return value.Trim();
        }
    }

    private static string? BlankToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

public sealed record ProvenanceDifference(
    string Category,
    string Label,
    string? Left,
    string? Right,
    bool IsDifferent);

public sealed record RunComparisonSummary(
    ProvenanceSummary Left,
    ProvenanceSummary Right,
    IReadOnlyList<ProvenanceDifference> Differences)
{
    /// <summary>
    /// False for an empty list, and true as soon as one entry is flagged.
    /// </summary>
    public bool HasDifferences => Differences.Any(d => d.IsDifferent);
}
