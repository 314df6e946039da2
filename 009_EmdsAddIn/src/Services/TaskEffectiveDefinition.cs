using Emds.Core.Domain;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

// The effective definition together with its provenance, so consumers branch
// on the typed source instead of reconstructing it from raw JSON.
internal sealed record TaskEffectivePayload(string? PayloadJson, TaskDefinitionSource Source);

internal static class TaskEffectiveDefinition
{
    // The pipeline definition is used only when the index locates the task
    // and the task is a pipeline member or sits inside control flow.
    public static TaskEffectivePayload Resolve(
        EmdsTask task,
        bool isPipelineMember,
        string? analysisPipelineJson,
        AnalysisPipelineIndex analysisPipelineIndex,
        string? ownJson)
    {
        // A null task or index is a broken invariant; fail fast instead of
        // silently degrading to None.
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(analysisPipelineIndex);

        // A whitespace-only own definition counts as no definition.
        var own = string.IsNullOrWhiteSpace(ownJson)
            ? new TaskEffectivePayload(null, TaskDefinitionSource.None)
            : new TaskEffectivePayload(ownJson, TaskDefinitionSource.Own);

        // Workflow is a per-task engine, so it never inherits a pipeline blueprint.
        if (string.Equals(task.EngineType, "WORKFLOW", StringComparison.OrdinalIgnoreCase))
        {
            return own;
        }

        // A task found in the pipeline inherits the pipeline's definition.
        if (!string.IsNullOrWhiteSpace(analysisPipelineJson)
            && analysisPipelineIndex.TryLocate(task.TaskId, out var insideControlFlow)
            && (isPipelineMember || insideControlFlow))
        {
            // A task the index locates at top level that is not a pipeline member keeps its own
            // definition.
            return new TaskEffectivePayload(analysisPipelineJson, TaskDefinitionSource.AnalysisPipeline);
        }

        return own;
    }
}

// Index of the saved Analysis Pipeline: one depth-bounded, cycle-guarded walk
// that maps each task step's task_id to whether it sits under a non-task step,
// i.e. executes inside control flow.
internal sealed class AnalysisPipelineIndex
{
    public static readonly AnalysisPipelineIndex Empty = new(
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));

    private readonly IReadOnlyDictionary<string, bool> _insideControlFlowByTaskId;

    private AnalysisPipelineIndex(IReadOnlyDictionary<string, bool> insideControlFlowByTaskId)
    {
        _insideControlFlowByTaskId = insideControlFlowByTaskId;
    }

    public static AnalysisPipelineIndex Build(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return Empty;
        }

        WorkflowDefinitionPayload? payload;
        try
        {
            payload = WorkflowDefinitionJson.Deserialize(payloadJson);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return Empty;
        }

        if (payload?.Steps is null)
        {
            return Empty;
        }

        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<WorkflowDefinitionStep>(ReferenceEqualityComparer.Instance);

        // Iterative pre-order walk (top-level first, children before else
        // children), so the first occurrence of a task_id sets the location
        // fact; the pushes below reverse each sibling block to preserve that.
        var stack = new Stack<(WorkflowDefinitionStep Step, int Depth, bool InsideControlFlow)>(
            payload.Steps.Reverse().Select(step => (step, 0, false)));
        while (stack.Count > 0)
        {
            var (step, depth, inControl) = stack.Pop();
            // Steps deeper than 64 levels, or past 10000 visited steps, are skipped. Reference
            // equality means a step object shared by two parents is indexed once, at its first
            // position.
            if (step is null || depth > 64 || visited.Count >= 10000 || !visited.Add(step))
            {
                continue;
            }

            var isTask = string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase);
            if (isTask)
            {
                var taskId = ConfigString(step, "task_id");
                if (!string.IsNullOrEmpty(taskId))
                {
                    // TryAdd keeps the first position found, so a later duplicate task_id cannot
                    // change it.
                    map.TryAdd(taskId.Trim(), inControl); // first occurrence sets the fact
                }
            }

            // Anything under a non-task step counts as control flow. Children of a task step keep
            // their parent's flag.
            var childControl = inControl || !isTask;
            foreach (var child in (step.ElseChildren ?? new()).Reverse())
            {
                stack.Push((child, depth + 1, childControl));
            }
            foreach (var child in (step.Children ?? new()).Reverse())
            {
                stack.Push((child, depth + 1, childControl)); // run branch first
            }
        }

        return new AnalysisPipelineIndex(map);
    }

    public bool TryLocate(Guid taskId, out bool insideControlFlow)
        => _insideControlFlowByTaskId.TryGetValue(taskId.ToString("D"), out insideControlFlow);

    // String value under a config key (null when absent).
    private static string? ConfigString(WorkflowDefinitionStep step, string key)
    {
        if (step.Config is null || !step.Config.TryGetValue(key, out var raw) || raw is null)
        {
            return null;
        }

        return raw switch
        {
            string text => text,
            System.Text.Json.JsonElement element => element.ValueKind == System.Text.Json.JsonValueKind.String
                ? element.GetString() : element.ToString(),
            _ => raw.ToString()
        };
    }
}

internal static class TaskOutputResolver
{
    public static async Task<string?> ResolveCurrentOutputTableAsync(
        Emds.Data.EmdsDbContext ctx,
        Guid taskId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var task = await ctx.Tasks.AsNoTracking()
            .FirstOrDefaultAsync(t => t.TaskId == taskId, ct)
            .ConfigureAwait(true);
        if (task is null)
        {
            return null;
        }

        // Newest first, so the fallback picks the latest result. Whitespace-only table names still
        // pass this filter.
        var surviving = await ctx.Results.AsNoTracking()
            .Where(r => r.TaskId == taskId && r.TableName != null && r.TableName != "")
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => r.TableName!)
            .ToListAsync(ct)
            .ConfigureAwait(true);

        return ResolveCurrentOutputTable(task.OutputLayerName, surviving);
    }

    public static string? ResolveCurrentOutputTable(EmdsTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Only the results already held on the task are used; the database is not queried.
        var surviving = task.Results
            .Where(result => result.TableName is not null && result.TableName != "")
            .OrderByDescending(result => result.CreatedAt)
            .Select(result => result.TableName!)
            .ToArray();

        return ResolveCurrentOutputTable(task.OutputLayerName, surviving);
    }

    private static string? ResolveCurrentOutputTable(
        string? recordedOutput,
        IReadOnlyList<string> surviving)
    {
        if (string.IsNullOrWhiteSpace(recordedOutput)
            || !surviving.Any(table => string.Equals(
                table,
                recordedOutput,
                StringComparison.OrdinalIgnoreCase)))
        {
            // When the recorded output is blank or matches no surviving result, fall back to the
            // newest surviving table, or null when none survive. For example, recorded "out_a"
            // with surviving ["out_c", "out_b"] returns "out_c".
            return surviving.FirstOrDefault();
        }

        // The match ignores case, and the recorded spelling is what gets returned.
        return recordedOutput;
    }
}
