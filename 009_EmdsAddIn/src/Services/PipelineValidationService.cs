using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>
/// One finding of pipeline validation: the English message, the step it concerns (null for the pipeline
/// itself) and its severity ("error" or "warning"); <see cref="Code"/> names it, and
/// <see cref="ResourceKey"/> is the text key the screens show for it.
/// </summary>
public sealed record PipelineValidationIssue(string Message, string? StepId = null, string Severity = "error")
{
    public PipelineValidationIssueCode Code { get; init; }

    public string ResourceKey => "PipelineValidation" + Code;
}

/// <summary>Checks a pipeline (workflow definition) before it is saved or run.</summary>
public static class PipelineValidationService
{
    /// <summary>Every step, depth first: a step, then its children, then its else-children.</summary>
    public static IReadOnlyList<WorkflowDefinitionStep> Flatten(IEnumerable<WorkflowDefinitionStep> steps)
    {
        var list = new List<WorkflowDefinitionStep>();
        void Walk(IEnumerable<WorkflowDefinitionStep> level)
        {
            foreach (var step in level)
            {
                list.Add(step);
                Walk(step.Children);
                Walk(step.ElseChildren);
            }
        }
        Walk(steps);
        return list;
    }

    public static IReadOnlyList<PipelineValidationIssue> Validate(WorkflowDefinitionPayload payload)
    {
        var issues = new List<PipelineValidationIssue>();
        if (string.IsNullOrWhiteSpace(payload.Name))
            issues.Add(new("The pipeline needs a name.") { Code = PipelineValidationIssueCode.PipelineNameRequired });
        if (payload.Steps.Count == 0)
            issues.Add(new("The pipeline needs at least one step.") { Code = PipelineValidationIssueCode.PipelineStepsRequired });
        return issues;
    }
}
