namespace Emds.AddIn.Services.Provenance;

/// <summary>What the pane knows of one task of a scenario analysis: its baseline, its own edits, its runs
/// and the tasks whose results it reads.</summary>
public sealed record ScenarioTaskInfo(
    Guid TaskId,
    Guid? ParentTaskId,
    Guid? BaselineTaskId,
    ScenarioEditSet? Edits,
    bool HasOwnCompletedRun,
    IReadOnlyList<Guid> UpstreamTaskIds);

/// <summary>A task's scenario badge, its own edits (set for Edited) and whether it has no run of its own.</summary>
public sealed record ScenarioTaskStatus(ScenarioTaskBadge Badge, ScenarioEditSet? Edits, bool NotRunHere)
{
    public static readonly ScenarioTaskStatus None = new(ScenarioTaskBadge.None, null, false);
}

/// <summary>
/// Badges the tasks of a scenario analysis against their baselines: Edited when the task's own settings
/// differ, UpstreamEdited when a task it depends on (its parent, or a task whose named result it reads) is
/// edited or upstream-edited, Unchanged otherwise, and Unknown when its baseline could not be compared.
/// A task with no baseline is not a scenario copy and gets no badge.
/// </summary>
public static class ScenarioTaskBadges
{
    public static IReadOnlyDictionary<Guid, ScenarioTaskStatus> Compute(IReadOnlyList<ScenarioTaskInfo> tasks)
    {
        var byId = tasks.ToDictionary(t => t.TaskId);
        var result = new Dictionary<Guid, ScenarioTaskStatus>();
        var visiting = new HashSet<Guid>();

        ScenarioTaskStatus Resolve(ScenarioTaskInfo task)
        {
            if (result.TryGetValue(task.TaskId, out var known)) return known;
            if (!visiting.Add(task.TaskId)) return ScenarioTaskStatus.None; // a cycle reads as no upstream edit
            ScenarioTaskStatus status;
            if (task.BaselineTaskId is null) status = ScenarioTaskStatus.None;
            else if (task.Edits is null) status = new(ScenarioTaskBadge.Unknown, null, !task.HasOwnCompletedRun);
            else if (task.Edits.IsEdited) status = new(ScenarioTaskBadge.Edited, task.Edits, !task.HasOwnCompletedRun);
            else
            {
                var upstream = task.UpstreamTaskIds.Append(task.ParentTaskId ?? Guid.Empty)
                    .Where(byId.ContainsKey)
                    .Select(id => Resolve(byId[id]).Badge);
                status = new(upstream.Any(b => b is ScenarioTaskBadge.Edited or ScenarioTaskBadge.UpstreamEdited)
                    ? ScenarioTaskBadge.UpstreamEdited : ScenarioTaskBadge.Unchanged, task.Edits, !task.HasOwnCompletedRun);
            }
            visiting.Remove(task.TaskId);
            return result[task.TaskId] = status;
        }

        foreach (var task in tasks) Resolve(task);
        return result;
    }
}
