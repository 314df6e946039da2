using Emds.Core.Domain;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Which tasks of an analysis the shadow pipeline mirrors: every task that is not hidden
/// (archived, replaced by a scenario, a workflow's hidden child), has no hidden ancestor among
/// the given tasks and is no pipeline step's execution row (those mirror steps, not tasks).
/// </summary>
public static class ShadowPipelineMembership
{
    /// <summary>Keeps the input order.</summary>
    public static IReadOnlyList<EmdsTask> Members(IEnumerable<EmdsTask> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        var list = tasks.ToList();
        var byId = new Dictionary<Guid, EmdsTask>();
        foreach (var task in list)
            byId.TryAdd(task.TaskId, task);

        bool IsVisible(EmdsTask task)
        {
            // The visited set stops a parent cycle from looping.
            var visited = new HashSet<Guid>();
            for (EmdsTask? current = task; current is not null && visited.Add(current.TaskId);
                 current = current.ParentTaskId is { } parentId ? byId.GetValueOrDefault(parentId) : null)
            {
                if (EntityMetadataFlags.IsHidden(current.Metadata))
                    return false;
            }
            return true;
        }

        return list.Where(task => IsVisible(task) && !EntityMetadataFlags.IsPipelineExecutionRow(task.Metadata)).ToList();
    }
}
