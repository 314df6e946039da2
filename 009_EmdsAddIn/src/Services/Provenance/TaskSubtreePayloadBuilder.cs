using System.Collections.ObjectModel;
using System.Text.Json;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Builds the single-task replay payload: the seed task and everything it feeds. A downstream
/// task is fed when it reads, through <c>named_result</c>, a result that a task already in the
/// run stores under that name.
///
/// A task nested beneath parent tasks that reads its "previous result" is rebound to the
/// parent's output table; without such a table the replay is refused. A task beneath a
/// control-flow step, or a downstream reader that only runs under control flow, refuses the
/// replay as well.
/// </summary>
internal static class TaskSubtreePayloadBuilder
{
    // Bounds the nesting an authored payload can declare, and the walk's own work, so a
    // cyclic definition cannot keep the walk going.
    private const int MaxDepth = 64;
    private const int MaxVisitedSteps = 10_000;

    /// <summary>
    /// Returns either a plan with no payload and the refusal reason, or a copy of the pipeline
    /// whose top-level steps are the seed task followed by its readers, in the order they were
    /// brought in.
    /// </summary>
    public static TaskSubtreePlan Build(
        WorkflowDefinitionPayload analysisPipeline,
        Guid taskId,
        string? parentOutputTable)
    {
        ArgumentNullException.ThrowIfNull(analysisPipeline);

        // The JSON round trip gives a deep copy, so rebinding the seed's config and replacing
        // Steps never touch the caller's pipeline.
        var payload =
            WorkflowDefinitionJson.Deserialize(WorkflowDefinitionJson.Serialize(analysisPipeline))
            ?? throw new InvalidOperationException("The analysis pipeline could not be copied.");

        // The path runs from a top-level step down to the task itself; ids are matched in "D"
        // form, ignoring case.
        var path = FindPath(payload.Steps, taskId.ToString("D"), depth: 0);
        if (path is null)
        {
            return new TaskSubtreePlan(null, TaskSubtreeRefusal.TaskNotInPipeline);
        }

        // Every ancestor must be a task; a control-flow ancestor cannot be replayed around.
        var containers = path.Take(path.Count - 1).ToList();
        if (containers.Any(step => !IsTaskStep(step)))
        {
            return new TaskSubtreePlan(null, TaskSubtreeRefusal.InsideControlFlow);
        }

        var root = path[path.Count - 1];

        // A missing or blank input_source counts as reading the previous result; a top-level seed
        // keeps its own input unless a parent output is given (a child task added after its parent
        // is placed at the top level).
        if (ReadsPreviousResult(root) && (containers.Count > 0 || !string.IsNullOrWhiteSpace(parentOutputTable)))
        {
            if (string.IsNullOrWhiteSpace(parentOutputTable))
            {
                return new TaskSubtreePlan(null, TaskSubtreeRefusal.ParentHasNoResult);
            }

            root.Config["input_source"] = "assessment";
            root.Config["input_table_name"] = parentOutputTable;
        }

        // The seed keeps its nested children, so they replay with it without being listed
        // separately.
        var run = new ObservableCollection<WorkflowDefinitionStep> { root };
        if (!AppendDownstreamReaders(payload.Steps, root, run))
        {
            return new TaskSubtreePlan(null, TaskSubtreeRefusal.DownstreamInsideControlFlow);
        }

        payload.Steps = run;
        return new TaskSubtreePlan(payload, TaskSubtreeRefusal.None);
    }

    public static int CountTasks(WorkflowDefinitionPayload? payload)
    {
        if (payload is null)
        {
            return 0;
        }

        var count = 0;
        foreach (var (step, _) in PreOrder(payload.Steps))
        {
            if (IsTaskStep(step))
            {
                count += 1;
            }
        }

        return count;
    }

    /// <summary>
    /// Runs every later task that reads, by name, a result the run produces. Names are collected
    /// as the walk goes, so a task is brought in only when something already in the run feeds it.
    /// The walk repeats until nothing new is added.
    /// </summary>
    private static bool AppendDownstreamReaders(
        IEnumerable<WorkflowDefinitionStep> pipeline,
        WorkflowDefinitionStep target,
        ObservableCollection<WorkflowDefinitionStep> run)
    {
        var ordered = PreOrder(pipeline).ToList();
        // Steps before the seed in pre-order are never brought in; its own descendants follow it
        // directly and are already included.
        var start = ordered.FindIndex(entry => ReferenceEquals(entry.Step, target));

        var included = new HashSet<WorkflowDefinitionStep>(ReferenceEqualityComparer.Instance);

        var produced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Include(target);

        // One pass can miss a reader that comes before the task feeding it. E.g. if B reads X, and
        // a later C stores X and reads the seed's result, the first pass adds C and the second
        // adds B, so the run is seed, C, B.
        var changed = true;
        while (changed)
        {
            changed = false;

            for (var index = start + 1; index < ordered.Count; index++)
            {
                var (step, underControlFlow) = ordered[index];
                if (included.Contains(step) || !IsTaskStep(step))
                {
                    continue;
                }

                var readsName = string.Equals(
                    ConfigString(step, "input_source")?.Trim(),
                    "named_result",
                    StringComparison.OrdinalIgnoreCase);

                if (!readsName)
                {
                    continue;
                }

                var result = ConfigString(step, "named_result_variable")?.Trim();
                if (string.IsNullOrEmpty(result) || !produced.Contains(result))
                {
                    continue;
                }

                // A reader that only runs when control flow takes it cannot be replayed as a
                // plain downstream step, so the whole replay is refused.
                if (underControlFlow)
                {
                    return false;
                }

                // Including the whole subtree lets names stored by its nested tasks feed later
                // readers, and keeps those nested tasks from being appended again.
                Include(step);
                run.Add(step);
                changed = true;
            }
        }

        return true;

        void Include(WorkflowDefinitionStep root)
        {
            foreach (var (node, _) in PreOrder(new[] { root }))
            {
                included.Add(node);
                foreach (var key in new[] { "store_result_as", "collect_rows_into" })
                {
                    var name = ConfigString(node, key)?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        produced.Add(name!);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every step, depth-first, each with whether it sits under a control-flow step — iteratively,
    /// with an explicit stack. <c>if</c> containers carry both branches: either one running makes
    /// the work beneath it conditional. A step already yielded is not expanded again, so a cyclic
    /// graph yields each step once.
    /// </summary>
    private static IEnumerable<(WorkflowDefinitionStep Step, bool UnderControlFlow)> PreOrder(
        IEnumerable<WorkflowDefinitionStep> roots)
    {
        var seen = new HashSet<WorkflowDefinitionStep>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(WorkflowDefinitionStep Step, int Depth, bool UnderControlFlow)>(
            roots.Reverse().Select(step => (step, 0, false)));

        while (pending.Count > 0)
        {
            var (step, depth, underControlFlow) = pending.Pop();
            // Null steps and steps past the depth cap are dropped; after 10,000 distinct steps
            // nothing more is yielded.
            if (step is null || depth > MaxDepth || seen.Count >= MaxVisitedSteps || !seen.Add(step))
            {
                continue;
            }

            yield return (step, underControlFlow);

            // Once under a non-task step, every deeper step stays flagged.
            var underChild = underControlFlow || !IsTaskStep(step);
            // Else children are pushed first and both lists are reversed, so steps pop in authored
            // order with Children before ElseChildren.
            foreach (var child in (step.ElseChildren ?? new ObservableCollection<WorkflowDefinitionStep>()).Reverse())
            {
                pending.Push((child, depth + 1, underChild));
            }

            foreach (var child in (step.Children ?? new ObservableCollection<WorkflowDefinitionStep>()).Reverse())
            {
                pending.Push((child, depth + 1, underChild));
            }
        }
    }

    private static List<WorkflowDefinitionStep>? FindPath(
        IEnumerable<WorkflowDefinitionStep> steps,
        string taskId,
        int depth)
    {
        if (depth > MaxDepth)
        {
            return null;
        }

        foreach (var step in steps)
        {
            if (IsTaskStep(step) && string.Equals(ConfigString(step, "task_id"), taskId, StringComparison.OrdinalIgnoreCase))
            {
                return [step];
            }

            var inner = FindPath(step.Children, taskId, depth + 1) ?? FindPath(step.ElseChildren, taskId, depth + 1);
            if (inner is not null)
            {
                inner.Insert(0, step);
                return inner;
            }
        }

        return null;
    }

    private static bool IsTaskStep(WorkflowDefinitionStep step) =>
        string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase);

    private static bool ReadsPreviousResult(WorkflowDefinitionStep step)
    {
        var source = ConfigString(step, "input_source");
        return string.IsNullOrWhiteSpace(source) ||
               string.Equals(source, "previous_result", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ConfigString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw) || raw is null)
        {
            return null;
        }

        // Deserialized config values arrive as JsonElements; a JSON string yields its text without
        // quotes, and other kinds yield their raw JSON text.
        return raw switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement element => element.ToString(),
            _ => raw.ToString(),
        };
    }
}
