/*
 * Derives scenario badges, captions and detail text for every task under an analysis node, plus a
 * summary line for the analysis itself. Apply walks task descendants with Tasks and reads each
 * task's authored config from the snapshots. It indexes which tasks store named results and
 * compares each scenario task's config with its baseline's config. It passes one ScenarioTaskInfo
 * per task to ScenarioTaskBadges.Compute, then writes the returned statuses back onto the nodes
 * through Caption and Detail.
 */
using System.Globalization;
using System.Linq;
using Emds.AddIn.Services.Provenance;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Presentation;

/// <summary>Applies pure scenario-task metadata to an analysis projection.</summary>
internal static class MainPaneScenarioBadges
{
    internal static void Apply(
        WorkspaceTreeNode analysis,
        IReadOnlyDictionary<Guid, MainPaneTaskSnapshot> snapshots,
        Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var tasks = Tasks(analysis).ToList();
        // With no tasks, the analysis summary is reset to empty, so text from an earlier
        // projection does not remain.
        if (tasks.Count == 0)
        {
            analysis.PaneScenarioDetail = string.Empty;
            return;
        }

        // A value is null when a task has no snapshot or its snapshot has no authored config.
        var configs = tasks.ToDictionary(
            entry => entry.Node.Id,
            entry => snapshots.GetValueOrDefault(entry.Node.Id)?.AuthoredStepConfig);
        // Keeps every task that stores a given variable, case-sensitively, so several producers of
        // one name are all kept.
        var producers = new Dictionary<string, List<Guid>>(StringComparer.Ordinal);
        foreach (var (node, _) in tasks)
        {
            var variable = Read(configs[node.Id], "store_result_as");
            if (variable is { Length: > 0 })
                (producers.TryGetValue(variable, out var ids) ? ids : producers[variable] = []).Add(node.Id);
        }
        var statuses = ScenarioTaskBadges.Compute(tasks.Select(entry =>
        {
            var (node, parent) = entry;
            var config = configs[node.Id];

            ScenarioEditSet? edits = null;
            // Edits stay null unless the task names a baseline, the baseline has a config, and the
            // task has a config.
            if (node.ScenarioBaselineTaskId is { } baselineId &&
                snapshots.GetValueOrDefault(baselineId)?.AuthoredStepConfig is { } baseline &&
                config is not null)
            {
                edits = ScenarioTaskConfigComparer.Compare(baseline, config);
            }

            Guid[] upstream;
            // Upstream tasks are those that store the variable this task reads, excluding the task
            // itself. For example, if A stores "x" and reads "x", A has no upstream unless another
            // task also stores "x".
            if (string.Equals(Read(config, "input_source"), "named_result", StringComparison.OrdinalIgnoreCase) &&
                Read(config, "named_result_variable") is { Length: > 0 } variable &&
                producers.TryGetValue(variable, out var producedBy))
            {
                upstream = [.. producedBy.Where(id => id != node.Id)];
            }
            else upstream = [];

            // Parent is null for tasks that sit directly under the analysis.
            return new ScenarioTaskInfo(
                node.Id,
                parent?.Id,
                node.ScenarioBaselineTaskId,
                edits,
                node.Runs.Any(node.IsOwnCompletedRun),
                upstream);
        }).ToList());

        var differing = new List<string>();
        var notRun = new List<string>();
        foreach (var (node, _) in tasks)
        {
            // A task missing from the result falls back to None, which yields an empty caption and
            // detail.
            var status = statuses.GetValueOrDefault(node.Id) ?? ScenarioTaskStatus.None;
            node.PaneScenarioBadge = status.Badge;
            node.PaneScenarioCaption = Caption(status, text);
            node.PaneScenarioDetail = Detail(status, text);

            if (status.Badge == ScenarioTaskBadge.Edited)
                differing.Add(MainPaneProjectionBuilder.FriendlyTitle(node));
            // Not-run tasks are listed only when they carry a badge.
            if (status.Badge != ScenarioTaskBadge.None && status.NotRunHere)
                notRun.Add(MainPaneProjectionBuilder.FriendlyTitle(node));
        }

        // Empty lines are dropped, so the summary has zero, one or two lines.
        analysis.PaneScenarioDetail = string.Join(Environment.NewLine, new[]
        {
            differing.Count == 0
                ? string.Empty
                : Format(text("MainPaneScenarioEditedTasksFormat"), string.Join(", ", differing)),
            notRun.Count == 0
                ? string.Empty
                : Format(text("MainPaneScenarioNotRunTasksFormat"), string.Join(", ", notRun))
        }.Where(line => line.Length > 0));
    }

    internal static string Caption(ScenarioTaskStatus status, Func<string, string> text)
    {
        if (status.Badge == ScenarioTaskBadge.None) return string.Empty;
        // Not-run takes precedence over the badge, and an Edited task gets an empty caption unless
        // it is not run here.
        if (status.NotRunHere) return text("MainPaneScenarioNotRunHere");
        return status.Badge switch
        {
            ScenarioTaskBadge.UpstreamEdited => text("MainPaneScenarioUpstreamEdited"),
            ScenarioTaskBadge.Unchanged => text("MainPaneScenarioInputsUnchanged"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// For Edited, each edit category becomes a text key by prefixing "MainPaneEditCategory".
    /// </summary>
    internal static string Detail(ScenarioTaskStatus status, Func<string, string> text) => status.Badge switch
    {
        ScenarioTaskBadge.Edited => Format(
            text("MainPaneScenarioDiffersFormat"),
            string.Join(", ", status.Edits!.Categories.Select(category =>
                text("MainPaneEditCategory" + category)))),
        ScenarioTaskBadge.UpstreamEdited or ScenarioTaskBadge.Unchanged =>
            text("MainPaneScenarioSameAsBaseline"),
        ScenarioTaskBadge.Unknown => text("MainPaneScenarioBaselineUnknown"),
        _ => string.Empty
    };

    private static IEnumerable<(WorkspaceTreeNode Node, WorkspaceTreeNode? Parent)> Tasks(
        WorkspaceTreeNode analysis)
    {
        // Depth-first task order, visiting every node once even for duplicate references;
        // depth and node limits bound malformed trees.
        var pending = new Stack<(WorkspaceTreeNode Node, WorkspaceTreeNode? Parent, int Depth)>(
            analysis.Children.Where(child => child.Kind == WorkspaceTreeNodeKind.Task).Reverse()
                .Select(child => (child, (WorkspaceTreeNode?)null, 0)));
        // Reference equality means a node reached through two parents is yielded once, with the
        // parent of the first visit.
        var seen = new HashSet<WorkspaceTreeNode>(ReferenceEqualityComparer.Instance);
        const int MaximumTaskDepth = 64;
        const int MaximumNodes = 10000;
        // Top-level tasks start at depth 0, so at most 65 levels are visited. Children are pushed
        // in reverse so that pops come out in child order.
        while (pending.Count > 0 && seen.Count < MaximumNodes)
        {
            var (node, parent, depth) = pending.Pop();
            if (depth > MaximumTaskDepth || !seen.Add(node)) continue;
            yield return (node, parent);
            foreach (var child in node.Children.Where(child => child.Kind == WorkspaceTreeNodeKind.Task).Reverse())
                pending.Push((child, node, depth + 1));
        }
    }

    private static string? Read(IReadOnlyDictionary<string, object>? config, string key)
    {
        // A missing config, a missing key or a null value all read as null.
        if (config is null || !config.TryGetValue(key, out var value) || value is null) return null;
        // JSON strings are unwrapped and trimmed, other JSON kinds use their raw text (the number
        // 3 becomes "3"), and plain strings are trimmed.
        return value is System.Text.Json.JsonElement strongRepresentation
            ? strongRepresentation.ValueKind == System.Text.Json.JsonValueKind.String
                ? strongRepresentation.GetString()?.Trim()
                : strongRepresentation.ToString()
            : value is string text ? text.Trim() : value.ToString();
    }

    /// <summary>
    /// Uses the current culture for the localized format strings.
    /// </summary>
    private static string Format(string format, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, format, values);
}
