/*
 * Works out everything that deleting one study, analysis or task would remove from a loaded
 * catalog, and returns it as sorted lists of normalized ids. Build goes in a fixed order: studies,
 * then analyses (including scenario children), tasks (including subtasks), results, step runs,
 * runs, and lineage rows that point at any of them. It then works out which definitions and
 * dataset tables lose every surviving user. Last, it lists tasks whose replacement is being
 * deleted and unowned definitions whose text names a deleted task. Key normalizes every id before
 * comparing, and Walk follows parent-to-child maps.
 */
using System.Text.Json;

namespace Emds.Core.Provenance;

/// <summary>The artifact kinds that can be selected for safe deletion.</summary>
public enum DeletableKind
{
    Study,
    Analysis,
    Task,
}

/// <summary>The exact relational and metadata closure of one selected artifact.</summary>
public sealed record DeletionPlan(
    IReadOnlyList<string> Studies,
    IReadOnlyList<string> Analyses,
    IReadOnlyList<string> Tasks,
    IReadOnlyList<string> Results,
    IReadOnlyList<string> StepRuns,
    IReadOnlyList<string> Runs,
    IReadOnlyList<string> Lineage,
    IReadOnlyList<string> Definitions,
    /// <summary>Analysis result/output tables that lose all owning rows or live columns.</summary>
    IReadOnlyList<DatasetDeletion> Datasets,
    /// <summary>Predecessors whose active replacement pointer is cleared.</summary>
    IReadOnlyList<string> UnhideTasks,
    /// <summary>Surviving definitions without a remaining analysis owner whose text references a deleted task.</summary>
    IReadOnlyList<string> Pipelines)
{
    /// <summary>Normalizes an identifier to its trimmed, lowercase form.</summary>
    public static string Key(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// A null or empty Guid gives the empty string; any other Guid gives the lowercase hyphenated
    /// "D" form, which matches what the string overload produces for that text.
    /// </summary>
    public static string Key(Guid? value) => value is { } id && id != Guid.Empty ? id.ToString("D") : string.Empty;

    /// <summary>
    /// Depth-first closure from the roots: empty ids are never followed, and an item already in
    /// found is not expanded again, so cycles end. Roots [a] with a→[b] and b→[a] give {a, b}.
    /// </summary>
    private static HashSet<string> Walk(IEnumerable<string> roots, IReadOnlyDictionary<string, List<string>> children)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>(roots.Where(root => root.Length > 0));
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            if (found.Add(item) && children.TryGetValue(item, out var next))
                foreach (var child in next.Where(child => child.Length > 0)) pending.Push(child);
        }
        return found;
    }

    /// <summary>
    /// An ordinal sort keeps the plan's order the same on every machine and culture.
    /// </summary>
    private static List<string> Sorted(IEnumerable<string> values) => [.. values.OrderBy(value => value, StringComparer.Ordinal)];

    private static void AddTo(Dictionary<string, List<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out var values)) map[key] = values = [];
        values.Add(value);
    }

    /// <summary>Computes the immutable delete set from the loaded catalog, keeping malformed rows inert.</summary>
    public static DeletionPlan Build(DeletionCatalog catalog, DeletableKind kind, string itemId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var key = Key(itemId);
        // This set is empty unless kind is Study and a study with that key exists; duplicate study
        // rows collapse into one entry.
        var studies = catalog.Studies.Select(s => Key(s.Id)).Where(studyKey => kind == DeletableKind.Study && studyKey == key).ToHashSet(StringComparer.Ordinal);
        var analysisRows = new Dictionary<string, CatalogAnalysis>(StringComparer.Ordinal);
        // TryAdd keeps the first row when analysis ids repeat after normalization.
        foreach (var analysis in catalog.Analyses) analysisRows.TryAdd(Key(analysis.Id), analysis);
        // For a Task selection, no analysis is a root, so only that task's subtree and its
        // dependents are removed.
        List<string> roots = kind switch
        {
            DeletableKind.Study => [.. analysisRows.Where(pair => studies.Contains(Key(pair.Value.StudyId))).Select(pair => pair.Key)],
            DeletableKind.Analysis when analysisRows.ContainsKey(key) => [key],
            _ => [],
        };

        var scenarioChildren = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // A scenario edge counts only when its parent exists and belongs to the same study, so
        // walking scenarios never crosses into another study.
        foreach (var (id, analysis) in analysisRows)
            if (analysisRows.TryGetValue(Key(analysis.ScenarioOf), out var parent) && Key(parent.StudyId) == Key(analysis.StudyId))
                AddTo(scenarioChildren, Key(analysis.ScenarioOf), id);
        var analyses = Walk(roots, scenarioChildren);

        var taskRows = new Dictionary<string, CatalogTask>(StringComparer.Ordinal);
        foreach (var task in catalog.Tasks) taskRows.TryAdd(Key(task.Id), task);
        var taskChildren = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Tasks without a parent are filed under the empty key, which Walk never expands.
        foreach (var (id, task) in taskRows) AddTo(taskChildren, Key(task.ParentTaskId), id);
        List<string> taskRoots = kind == DeletableKind.Task && taskRows.ContainsKey(key) ? [key] : [];
        // Every task of a deleted analysis also becomes a root, so its subtasks are reached
        // through ParentTaskId.
        taskRoots.AddRange(taskRows.Where(pair => analyses.Contains(Key(pair.Value.AnalysisId))).Select(pair => pair.Key));
        var tasks = Walk(taskRoots, taskChildren);

        var results = catalog.Results.Where(r => tasks.Contains(Key(r.TaskId)) || analyses.Contains(Key(r.AnalysisId))).Select(r => Key(r.Id)).ToHashSet(StringComparer.Ordinal);
        var stepRuns = catalog.StepRuns.Where(s => tasks.Contains(Key(s.TaskId)) || results.Contains(Key(s.ResultId))).Select(s => Key(s.Id)).ToHashSet(StringComparer.Ordinal);
        // Groups every step run by its run, so each run's full set of owned steps can be checked
        // below.
        var stepsOf = catalog.StepRuns.GroupBy(s => Key(s.RunId), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(s => Key(s.Id)).ToList(), StringComparer.Ordinal);
        // An empty run must not be deleted simply because it is empty. It is
        // removed only when its analysis or study is being removed, or when every
        // step run that it actually owned is already part of the selected closure.
        var runs = catalog.Runs.Where(r => analyses.Contains(Key(r.AnalysisId)) || studies.Contains(Key(r.StudyId))
                || (stepsOf.TryGetValue(Key(r.Id), out var own) && own.Count > 0 && own.All(stepRuns.Contains)))
            .Select(r => Key(r.Id)).ToHashSet(StringComparer.Ordinal);
        // This runs after the run test, so that test saw only the step runs reached through tasks
        // and results. Once a run is selected, all of its step runs go with it.
        stepRuns.UnionWith(catalog.StepRuns.Where(s => runs.Contains(Key(s.RunId))).Select(s => Key(s.Id)));
        var lineage = catalog.Lineage.Where(l => results.Contains(Key(l.ResultId)) || stepRuns.Contains(Key(l.StepRunId)) || runs.Contains(Key(l.RunId))).Select(l => Key(l.Id)).ToHashSet(StringComparer.Ordinal);

        // Definitions still referenced by a surviving analysis or a surviving run.
        var keptOwners = analysisRows.Where(pair => !analyses.Contains(pair.Key)).Select(pair => Key(pair.Value.DefinitionId))
            .Concat(catalog.Runs.Where(r => !runs.Contains(Key(r.Id))).Select(r => Key(r.DefinitionId))).ToHashSet(StringComparer.Ordinal);
        // Every id in analyses came from analysisRows, so the indexer finds it. Blank definition
        // ids are dropped.
        var definitions = analyses.Select(id => Key(analysisRows[id].DefinitionId)).Where(id => id.Length > 0 && !keptOwners.Contains(id)).ToHashSet(StringComparer.Ordinal);

        // Tables still named by a surviving row: studies and tasks through Made and Uses, analyses
        // only through Made, results through Table.
        var survivors = catalog.Studies.Where(s => !studies.Contains(Key(s.Id))).SelectMany(s => s.Made.Concat(s.Uses))
            .Concat(analysisRows.Where(pair => !analyses.Contains(pair.Key)).SelectMany(pair => pair.Value.Made))
            .Concat(taskRows.Where(pair => !tasks.Contains(pair.Key)).SelectMany(pair => pair.Value.Made.Concat(pair.Value.Uses)))
            .Concat(catalog.Results.Where(r => !results.Contains(Key(r.Id))).Select(r => r.Table ?? string.Empty))
            .Select(Key).ToHashSet(StringComparer.Ordinal);
        // Materialized because it is read twice: once for candidate tables and once for raster
        // bands.
        var removedResults = catalog.Results.Where(r => results.Contains(Key(r.Id))).ToList();
        var datasetRemoval = catalog.Studies.Where(s => studies.Contains(Key(s.Id))).SelectMany(s => s.Made)
            .Concat(analysisRows.Where(pair => analyses.Contains(pair.Key)).SelectMany(pair => pair.Value.Made))
            .Concat(taskRows.Where(pair => tasks.Contains(pair.Key)).SelectMany(pair => pair.Value.Made))
            .Concat(removedResults.Select(result => result.Table ?? string.Empty));
        var datasets = new Dictionary<string, DatasetDeletion>(StringComparer.Ordinal);
        foreach (var table in datasetRemoval)
        {
            var tableKey = Key(table);
            // The first spelling seen for a normalized table name is the one kept in the plan.
            if (tableKey.Length == 0 || datasets.ContainsKey(tableKey)) continue;
            // No survivor uses the table, so the whole table is removed, which is shown by an
            // empty column list.
            if (!survivors.Contains(tableKey)) { datasets[tableKey] = new(table, []); continue; }
            // A shared raster can keep the table while deleting only its removed per-step band.
            var columns = new List<string>();
            // The table is shared, so only the columns of removed raster results on it are
            // removed, without repeats. If table T is still used by a surviving task and a deleted
            // raster result on T has columns b1 and b2, the plan holds (T, [b1, b2]). If there are
            // no such columns, T is not listed.
            foreach (var raster in removedResults.Where(r => r.Raster && Key(r.Table) == tableKey))
                columns.AddRange(raster.Columns.Where(column => !columns.Contains(column)));
            if (columns.Count > 0) datasets[tableKey] = new(table, columns);
        }

        // Surviving tasks whose ReplacedByTaskId points at a deleted task.
        var unhide = taskRows.Where(pair => !tasks.Contains(pair.Key) && tasks.Contains(Key(pair.Value.ReplacedByTaskId))).Select(pair => pair.Key);
        var owned = analysisRows.Where(pair => !analyses.Contains(pair.Key)).Select(pair => Key(pair.Value.DefinitionId)).ToHashSet(StringComparer.Ordinal);
        // The task id must appear in the lowercased text wrapped in double quotes, so deleted task
        // t1 matches "t1" and does not match t10.
        var pipelines = catalog.Definitions.Where(d => !definitions.Contains(Key(d.Id)) && !owned.Contains(Key(d.Id))
            && tasks.Any(task => (d.Text ?? string.Empty).ToLowerInvariant().Contains("\"" + task + "\"", StringComparison.Ordinal))).Select(d => d.Name ?? string.Empty);
        // Datasets are ordered by their normalized key, not by the table spelling they keep.
        return new DeletionPlan(Sorted(studies), Sorted(analyses), Sorted(tasks), Sorted(results), Sorted(stepRuns), Sorted(runs), Sorted(lineage), Sorted(definitions), [.. datasets.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value)], Sorted(unhide), Sorted(pipelines));
    }
}
