/*
 * Produces a JSON fingerprint of a workflow run that is used to check whether a checkpoint still
 * fits the run. Build walks the step tree depth-first and turns each step into an entry with its
 * id, type, flags, config and the SHA-256 of any files named by model_path or script_path. It adds
 * the run identifiers, the normalized run kind and failure mode, version values and the runtime
 * inputs, then passes the whole JSON through
 * WorkflowCheckpointContracts.CanonicalizeVariablesJson. Because file contents are hashed, editing
 * a referenced model or script file changes the fingerprint even when the config text stays the
 * same.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Emds.Core.Domain;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

/// <summary>Canonical run-relevant workflow snapshot used only for checkpoint compatibility.</summary>
public static class WorkflowExecutionFingerprintBuilder
{
    public static string Build(WorkflowDefinitionPayload payload, Guid workspaceId, Guid workflowDefinitionId,
        Guid workflowDefinitionRevisionId, string workflowDefinitionRevisionSha256, string runKind,
        string failureMode, Guid? scenarioId, IReadOnlyDictionary<string, object> runtimeInputs)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The input_table_json key is dropped in any letter case, so input table data never
        // affects the fingerprint; the remaining keys go into an ordinal dictionary.
        var steps = Flatten(payload.Steps).Select(step => new
        {
            id = step.Id,
            step_type = step.StepType,
            enabled = step.Enabled,
            continue_on_error = step.ContinueOnError,
            config = step.Config.Where(pair => !string.Equals(pair.Key, "input_table_json", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            model_path_sha256 = ContentHash(step.Config, "model_path"),
            script_path_sha256 = ContentHash(step.Config, "script_path")
        }).ToArray();
        // A null runKind throws here, while null runtimeInputs becomes an empty object.
        // Environment.Version also ties the result to the running .NET version.
        return WorkflowCheckpointContracts.CanonicalizeVariablesJson(JsonSerializer.Serialize(new
        {
            fingerprint_schema_version = 1,
            workspace_id = workspaceId, workflow_definition_id = workflowDefinitionId,
            workflow_definition_revision_id = workflowDefinitionRevisionId,
            revision_sha256 = workflowDefinitionRevisionSha256, run_kind = runKind.Trim().ToLowerInvariant(),
            failure_mode = WorkflowFailureMode.Normalize(failureMode), scenario_id = scenarioId,
            emds_version = "2026.11.0", dotnet_version = Environment.Version.ToString(),
            runtime_inputs = runtimeInputs ?? new Dictionary<string, object>(), evaluator_version = 1,
            checkpoint_schema_version = 1, steps
        }));
    }

    /// <summary>
    /// Yields steps in pre-order: each step first, then its Children subtree, then its ElseChildren
    /// subtree. For example, step A with child B and else-child C yields A, B, C.
    /// </summary>
    private static IEnumerable<WorkflowDefinitionStep> Flatten(IEnumerable<WorkflowDefinitionStep> steps)
    {
        foreach (var step in steps)
        {
            yield return step;
            foreach (var child in Flatten(step.Children)) yield return child;
            foreach (var child in Flatten(step.ElseChildren)) yield return child;
        }
    }

    private static string? ContentHash(IReadOnlyDictionary<string, object> config, string key)
    {
        // A missing key, a null value or a whitespace-only value all give null, and the field is
        // serialized as null.
        if (!config.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw?.ToString())) return null;
        var value = raw!.ToString()!;
        // A path that does not exist gives a marker that includes the path, so it still affects
        // the fingerprint instead of throwing.
        if (!File.Exists(value)) return "missing:" + value;
        using var stream = File.OpenRead(value);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
