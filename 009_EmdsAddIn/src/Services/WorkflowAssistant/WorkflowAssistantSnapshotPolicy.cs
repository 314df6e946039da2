/*
 * Captures a bounded snapshot of canonical task nodes for the workflow assistant. Tasks are
 * de-duplicated by id, and a SHA-style hash is computed over every id and its definition
 * fingerprint sorted by id, so the revision identity covers all tasks regardless of input order.
 * Separately, a display sample of at most maximumMetadataTasks nodes is taken with the selected
 * pipeline first, and IsTruncated reports when the sample is smaller than the task set.
 */
using System.Text.Json;
using Emds.AddIn.ViewModels;

namespace Emds.AddIn.Services.WorkflowAssistant;

internal sealed record WorkflowAssistantAnalysisSnapshot(
    IReadOnlyList<WorkspaceTreeNode> MetadataTasks,
    string RevisionFingerprint,
    bool IsTruncated);

internal static class WorkflowAssistantSnapshotPolicy
{
    public const int MaximumInputTasks = 10_000;

    public static WorkflowAssistantAnalysisSnapshot Capture(
        IEnumerable<WorkspaceTreeNode> analysisTaskNodes,
        WorkspaceTreeNode? selectedPipelineNode,
        IReadOnlyDictionary<Guid, string> definitionFingerprints,
        int maximumMetadataTasks = 500)
    {
        ArgumentNullException.ThrowIfNull(analysisTaskNodes);
        ArgumentNullException.ThrowIfNull(definitionFingerprints);
        if (maximumMetadataTasks <= 0) throw new ArgumentOutOfRangeException(nameof(maximumMetadataTasks));
        if (selectedPipelineNode is not null && !selectedPipelineNode.IsWorkflowTask)
            throw new ArgumentException("The selected authoring node must be a pipeline task.", nameof(selectedPipelineNode));

        // Identity and fingerprint generation are deliberately independent from the display
        // sample. In particular, a selected pipeline must never escape by taking list position 500.
        var tasks = new Dictionary<Guid, WorkspaceTreeNode>();
        var inputCount = 0;
        // Taking one more than the cap lets an oversized input be detected without enumerating it
        // all, and the 10,001st node throws instead of silently truncating identity.
        foreach (var node in analysisTaskNodes.Take(MaximumInputTasks + 1)) {
            if (++inputCount > MaximumInputTasks) {
                throw new ArgumentException(
                    "The authoring snapshot exceeds its bounded task input; revision identity was not truncated.",
                    nameof(analysisTaskNodes));
            }
            AddUnique(node);
        }
        // The selected pipeline joins the set even if absent from the list, so a new id can push
        // the count to 10,001, which the next check rejects.
        if (selectedPipelineNode is not null) AddUnique(selectedPipelineNode);
        if (tasks.Count > MaximumInputTasks) {
            throw new ArgumentException(
                "The selected pipeline exceeds the bounded analysis snapshot; revision identity was not truncated.",
                nameof(selectedPipelineNode));
        }

        // Sorting by Guid makes the fingerprint independent of enumeration order. A task without a
        // definition fingerprint is serialized with null.
        var ordered = tasks.Values.OrderBy(node => node.Id).ToArray();
        var identityPayload = new {
            selectedPipelineId = selectedPipelineNode?.Id.ToString("D"),
            tasks = ordered.Select(node => new {
                id = node.Id.ToString("D"),
                definitionFingerprint = definitionFingerprints.TryGetValue(node.Id, out var value) ? value : null
            }).ToArray()
        };
        var fingerprint = WorkflowAssistantContextBuilder.Hash(
            JsonSerializer.Serialize(identityPayload));

        // With 800 tasks and the default 500, the sample is the selected pipeline plus the first
        // 499 other tasks by id, and IsTruncated is true.
        var selected = selectedPipelineNode is null ? ordered.AsEnumerable()
            : Enumerable.Concat([selectedPipelineNode], ordered.Where(node => node.Id != selectedPipelineNode.Id));
        var sample = selected.Take(maximumMetadataTasks).ToArray();
        return new(Array.AsReadOnly(sample), fingerprint, ordered.Length > sample.Length);

        void AddUnique(WorkspaceTreeNode node)
        {
            // Null or non-task nodes throw. The same id may appear twice only as the same
            // instance, which is harmlessly re-stored, while a different instance under one id
            // throws.
            if (node is null || node.Kind != WorkspaceTreeNodeKind.Task)
                throw new ArgumentException("Authoring snapshots contain canonical task nodes only.", nameof(analysisTaskNodes));
            if (tasks.TryGetValue(node.Id, out var existing) && !ReferenceEquals(existing, node))
                throw new ArgumentException("A task identity refers to different canonical nodes.", nameof(analysisTaskNodes));
            tasks[node.Id] = node;
        }
    }
}
