/*
 * Decides whether a pipeline definition can run by mapping it to one readiness state plus a capped
 * list of issues. JSON text goes through EvaluateJson, which deserializes it and passes the
 * payload to Evaluate. Evaluate runs PipelineValidationService.Validate and hands the issues to
 * EvaluateIssues, which picks the state. Each result is built by Result, which keeps only the
 * first few issues but records how many there were, and each entry point checks the limit before
 * anything else.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Emds.AddIn.Presentation;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>
/// Issues holds at most the reporting limit, while TotalIssueCount is the count before truncation,
/// so a caller can show that more exist.
/// </summary>
public sealed record PipelineReadinessEvaluation(
    PipelineReadinessState State,
    IReadOnlyList<PipelineValidationIssue> Issues,
    int TotalIssueCount)
{
    /// <summary>
    /// For example, five issues with a limit of three give three entries in Issues, TotalIssueCount
    /// 5, and true here.
    /// </summary>
    public bool HasMoreIssues => TotalIssueCount > Issues.Count;
}

/// <summary>
/// Converts validation issues into a bounded readiness summary. Warnings do not
/// affect readiness, which is exactly one of Incomplete, Invalid, Ready, and Empty.
/// </summary>
public static class PipelineReadinessEvaluator
{
    public const int DefaultMaximumReportedIssues = 3;

    public static PipelineReadinessEvaluation EvaluateJson(
        string payloadJson,
        int maximumReportedIssues = DefaultMaximumReportedIssues)
    {
        EnsureValidLimit(maximumReportedIssues);

        // Null, empty or whitespace-only text counts as no pipeline at all rather than a broken
        // one.
        if (string.IsNullOrWhiteSpace(payloadJson))
            return Result(
                PipelineReadinessState.Empty,
                System.Array.Empty<PipelineValidationIssue>(),
                maximumReportedIssues);

        try
        {
            var payload = JsonSerializer.Deserialize<WorkflowDefinitionPayload>(payloadJson);

            // The literal JSON null deserializes to a null payload and is reported as Invalid
            // here, whereas a null payload passed straight to Evaluate gives Empty.
            if (payload is null)
                return Result(
                    PipelineReadinessState.Invalid,
                    [InvalidDefinitionIssue()],
                    maximumReportedIssues);

            return Evaluate(payload, maximumReportedIssues);
        }
        catch (JsonException)
        {
            return Result(
                PipelineReadinessState.Invalid,
                [new PipelineValidationIssue(
                    "Pipeline definition JSON could not be read.",
                    Severity: "error")
                {
                    Code = PipelineValidationIssueCode.InvalidDefinitionJson
                }],
                maximumReportedIssues);
        }
        catch (System.NotSupportedException)
        {
            // The serializer raises NotSupportedException for types it cannot handle; this path
            // reports the generic structure issue rather than the unreadable-JSON one.
            return Result(
                PipelineReadinessState.Invalid,
                [InvalidDefinitionIssue()],
                maximumReportedIssues);
        }
    }

    public static PipelineReadinessEvaluation Evaluate(
        WorkflowDefinitionPayload payload,
        int maximumReportedIssues = DefaultMaximumReportedIssues)
    {
        EnsureValidLimit(maximumReportedIssues);

        if (payload is null)
            return Result(
                PipelineReadinessState.Empty,
                System.Array.Empty<PipelineValidationIssue>(),
                maximumReportedIssues);

        // A payload without a Steps list is rejected before validation, so the later Steps.Count
        // check can rely on it being non-null.
        if (payload.Steps is null)
            return Result(
                PipelineReadinessState.Invalid,
                [InvalidDefinitionIssue()],
                maximumReportedIssues);

        IReadOnlyList<PipelineValidationIssue> issues;

        try
        {
            // Only argument, invalid-operation and null-reference failures from validation become
            // an Invalid result; any other exception propagates to the caller.
            issues = PipelineValidationService.Validate(payload);
        }
        catch (System.Exception exception)
            when (exception is System.ArgumentException
                || exception is System.InvalidOperationException
                || exception is System.NullReferenceException)
        {
            return Result(
                PipelineReadinessState.Invalid,
                [InvalidDefinitionIssue()],
                maximumReportedIssues);
        }

        // Zero steps gives Empty even when validation returned errors, and those issues are still
        // reported because validation has already run.
        if (payload.Steps.Count is 0)
            return Result(PipelineReadinessState.Empty, issues, maximumReportedIssues);

        return EvaluateIssues(issues, maximumReportedIssues);
    }

    internal static PipelineReadinessEvaluation EvaluateIssues(
        IReadOnlyList<PipelineValidationIssue> issues,
        int maximumReportedIssues = DefaultMaximumReportedIssues)
    {
        EnsureValidLimit(maximumReportedIssues);

        // Warnings, matched case-insensitively on Severity, are dropped only for choosing the
        // state; Result below still receives the full list, so warnings appear in Issues and
        // TotalIssueCount.
        var readinessIssues = issues
            .Where(issue => !string.Equals(
                issue.Severity,
                "warning",
                System.StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Ready when only warnings remain, Incomplete when every remaining issue has a
        // missing-configuration code, otherwise Invalid; for example, a PipelineNameRequired error
        // plus an InvalidDefinition error gives Invalid.
        var state = readinessIssues.Length is 0
            ? PipelineReadinessState.Ready
            : readinessIssues.All(IsIncompleteConfigurationIssue)
                ? PipelineReadinessState.Incomplete
                : PipelineReadinessState.Invalid;

        return Result(state, issues, maximumReportedIssues);
    }

    /// <summary>
    /// Any code not listed, including InvalidDefinition and InvalidDefinitionJson, makes the
    /// pipeline Invalid rather than Incomplete.
    /// </summary>
    private static bool IsIncompleteConfigurationIssue(PipelineValidationIssue issue) =>
        issue.Code switch
        {
            PipelineValidationIssueCode.PipelineNameRequired
                or PipelineValidationIssueCode.PipelineStepsRequired
                or PipelineValidationIssueCode.VariableNameRequired
                or PipelineValidationIssueCode.LogMessageRequired
                or PipelineValidationIssueCode.TryBodyRequired
                or PipelineValidationIssueCode.EngineTypeRequired
                or PipelineValidationIssueCode.ScriptPathRequired
                or PipelineValidationIssueCode.ModelReferenceRequired
                or PipelineValidationIssueCode.NamedResultVariableRequired
                or PipelineValidationIssueCode.PrimaryKeyRequired
                or PipelineValidationIssueCode.DisplayFieldRequired
                or PipelineValidationIssueCode.CriterionMappingsIncomplete
                or PipelineValidationIssueCode.CriterionMappingsRequired
                or PipelineValidationIssueCode.ArtifactInputRequired
                or PipelineValidationIssueCode.ArtifactStableKeyRequired
                or PipelineValidationIssueCode.ArtifactOutputRequired
                or PipelineValidationIssueCode.LoopVariableRequired
                or PipelineValidationIssueCode.LoopListRequired
                or PipelineValidationIssueCode.ConditionVariableRequired
                or PipelineValidationIssueCode.ConditionValueRequired
                or PipelineValidationIssueCode.ConditionUpperBoundRequired
                or PipelineValidationIssueCode.TaskConfigurationMissing
                or PipelineValidationIssueCode.AssessmentInputRequired
                or PipelineValidationIssueCode.PortfolioParametersRequired
                or PipelineValidationIssueCode.PortfolioCostFieldRequired
                or PipelineValidationIssueCode.PortfolioBudgetRequired => true,

            _ => false
        };

    private static PipelineValidationIssue InvalidDefinitionIssue() =>
        new(
            "Pipeline definition has an invalid structure.",
            Severity: "error")
        {
            Code = PipelineValidationIssueCode.InvalidDefinition
        };

    /// <summary>
    /// Keeps the leading issues in their original order up to the limit and stores the untruncated
    /// count.
    /// </summary>
    private static PipelineReadinessEvaluation Result(
        PipelineReadinessState state,
        IReadOnlyList<PipelineValidationIssue> issues,
        int maximumReportedIssues) =>
        new(
            state,
            issues.Take(maximumReportedIssues).ToArray(),
            issues.Count);

    /// <summary>
    /// Because each entry point calls this first, a zero or negative limit throws even for empty
    /// input.
    /// </summary>
    private static void EnsureValidLimit(int maximumReportedIssues)
    {
        if (maximumReportedIssues <= 0)
            throw new System.ArgumentOutOfRangeException(
                nameof(maximumReportedIssues),
                "At least one issue must be reportable.");
    }
}
