using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Emds.AddIn.Services.Provenance;
using Emds.Data.Repositories;
using Emds.Engines;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.AddIn.Services;

public sealed partial class CompositeTaskRunner
{
    // EngineRoutingTaskRunner has no Python branch (it returns null for unknown engines), so
    // Python script steps are routed here.
    private readonly IPythonScriptEngine _pythonRunner = new PythonScriptRunner();

    /// <summary>
    /// Runs one task step: resolves its input and model snapshot, records the task row and the
    /// step run, calls the engine, then persists artifact outputs and the step's result.
    /// Failures are recorded on the step run and the task row, then rethrown unless the failure
    /// mode is "continue".
    /// </summary>
    private async Task<object?> RunTaskScopedAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct)
    {
        var engineType = ExtractEngineType(step);
        // Kept before a materialized snapshot replaces model_path for the engine call.
        var hadModelPath = step.Config.TryGetValue("model_path", out var authoredModelPath);
        var originalModelPath = ExtractString(step, "model_path");
        Guid? childTaskId = null;
        WorkflowStepRunContext? stepRun = null;
        var stepRunCompleted = false;
        try {
            // Input first: the step run records the input facts and the seed artifact is cut
            // from the resolved input_table_json.
            var runVariables = MaterializeArtifactVariables(variables);
            ResolveInputFromPreviousOrVariable(step, runVariables);
            await ResolveInputTableNameAsync(step, ct).ConfigureAwait(false);
            ApplyPreviewLimitToInput(step);

            var modelSnapshotId = await EnsureStepModelSnapshotAsync(
                step, engineType, originalModelPath, ct).ConfigureAwait(false);
            childTaskId = await ResolveTaskRowAsync(step, modelSnapshotId, ct).ConfigureAwait(false);
            stepRun = await StartWorkflowStepRunAsync(
                step, childTaskId.Value, modelSnapshotId, engineType, ct).ConfigureAwait(false);
            var seedOutput = await EnsureSeedArtifactAsync(step, stepRun, runVariables, ct)
                .ConfigureAwait(false);

            object? rawResult;
            if (ShouldMaterializeModelSnapshot(engineType, modelSnapshotId)) {
                // The engine reads the snapshot copy, with any scenario edits applied, rather than
                // the live model file. The copy is deleted when the engine call returns.
                await using var db = _dbFactory();
                await using var snapshotFile = await new ModelSnapshotMaterializer(new ProvenanceRepository(db))
                    .MaterializeAsync(modelSnapshotId!.Value, ExtractScenarioModelEdits(step, engineType), ct)
                    .ConfigureAwait(false);
                step.Config["model_path"] = snapshotFile.TempPath;
                rawResult = await RunEngineAsync(step, engineType, runVariables, stepRun, seedOutput, ct)
                    .ConfigureAwait(false);
            } else {
                rawResult = await RunEngineAsync(step, engineType, runVariables, stepRun, seedOutput, ct)
                    .ConfigureAwait(false);
            }

            var outcome = BuildWorkflowOutcome(step, engineType, rawResult);
            outcome = await PersistArtifactOutputsAsync(
                step, engineType, outcome, stepRun, runVariables, seedOutput, ct).ConfigureAwait(false);
            // The engine's own result carries the Output table and Metadata the persistence and
            // the step-run completion read.
            stepRunCompleted = await TryPersistStepResultAsync(
                step, engineType, rawResult, childTaskId.Value, stepRun, originalModelPath, ct)
                .ConfigureAwait(false);
            if (!stepRunCompleted) {
                await CompleteWorkflowStepRunAsync(stepRun, rawResult, null, ct).ConfigureAwait(false);
                stepRunCompleted = true;
            }
            await StampChildTaskCompletedAsync(childTaskId.Value, ct).ConfigureAwait(false);
            return outcome;
        } catch (Exception ex) {
            if (!stepRunCompleted) {
                await CompleteWorkflowStepRunAsync(stepRun, null, ex, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            if (childTaskId is { } failedTaskId) {
                await StampChildTaskFailedAsync(failedTaskId, ex, CancellationToken.None).ConfigureAwait(false);
            }
            if (ex is OperationCanceledException || !ShouldSwallow(_failureMode)) {
                throw;
            }
            return null;
        } finally {
            if (hadModelPath) {
                step.Config["model_path"] = authoredModelPath;
            } else {
                step.Config.Remove("model_path");
            }
        }
    }

    private async Task<object?> RunEngineAsync(
        WorkflowDefinitionStep step,
        string engineType,
        IReadOnlyDictionary<string, object?> variables,
        WorkflowStepRunContext? stepRun,
        WorkflowArtifactOutput? seedOutput,
        CancellationToken ct)
    {
        if (engineType is not ("PYTHONSCRIPT" or "PYTHON_SCRIPT")) {
            return await _engineRunner.RunTaskAsync(step, variables, ct).ConfigureAwait(false);
        }
        var scriptPath = ExtractString(step, "script_path") ?? string.Empty;
        if (!string.Equals(ExtractString(step, "python_contract"), "emds.python_task/v2", StringComparison.OrdinalIgnoreCase)) {
            // v1: workflow variables in, the script's stdout JSON object out.
            return (await _pythonRunner.RunAsync(
                new PythonScriptRequest(scriptPath, WorkflowVariables: variables), ct: ct)
                .ConfigureAwait(false)).ToTaskResult();
        }

        // v2: the resolved input artifacts go in as SQLite tables; the declared artifact_outputs
        // come back as tables keyed by port, the shape PersistArtifactOutputsAsync commits.
        var scalars = JsonSerializer.Deserialize<Dictionary<string, object>>(BuildIterationVariablesJson(variables))!;
        var inputs = ResolveInputArtifacts(step, variables, seedOutput)
            .Where(input => _artifactValueCache.ContainsKey(input.Reference.ArtifactId))
            .GroupBy(input => input.Port, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(input => {
                var table = _artifactValueCache[input.Reference.ArtifactId];
                var key = table.Columns.Count > 0 ? table.Columns[0].ColumnName : string.Empty;
                return new PythonTaskV2Input(input.Port, input.Reference.ArtifactId,
                    new PythonTableSchemaManifest(1, table.Columns.Cast<DataColumn>()
                        .Select(column => new PythonTableColumnManifest(column.ColumnName,
                            ToArtifactLogicalType(column.DataType), column.ColumnName != key))
                        .ToList(), new[] { key }), table);
            }).ToList();
        var declared = ReadArtifactOutputPorts(step);
        var ports = declared.Count > 0 ? declared : new[] { "next_input", "interpreted_result" };
        var outputs = ports.Select(port => new PythonTaskV2OutputDeclaration(port, "exact",
            declared.Count > 0 && ReadArtifactOutputConfiguration(step, port).Required)).ToList();
        var iteration = variables.TryGetValue("__emds_iteration_index", out var index) && index is int i && i >= 0
            ? i
            : _artifactIterationByStep.GetValueOrDefault(step.Id);
        var result = await _pythonRunner.RunV2Async(new PythonTaskV2Request {
            ScriptPath = scriptPath,
            ExecutionDirectory = Path.Combine(Path.GetTempPath(), "emds-python-tasks"),
            AllowedScriptRoots = new[] { Path.GetDirectoryName(Path.GetFullPath(scriptPath))! },
            Context = new PythonTaskV2Context(_workflowRunContext?.RunId ?? Guid.Empty,
                stepRun?.StepRunId ?? Guid.Empty, iteration, scalars),
            WorkflowVariables = scalars,
            Inputs = inputs,
            Outputs = outputs
        }, ct: ct).ConfigureAwait(false);
        return result.Outputs.ToDictionary(
            pair => pair.Key, pair => (object?)pair.Value.Table, StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> ReadArtifactOutputPorts(WorkflowDefinitionStep step)
    {
        if (!step.Config.TryGetValue("artifact_outputs", out var raw) || raw == null) {
            return Array.Empty<string>();
        }
        try {
            using var document = JsonDocument.Parse(raw as string ?? JsonSerializer.Serialize(raw));
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().Select(property => property.Name).ToList()
                : Array.Empty<string>();
        } catch (JsonException) {
            return Array.Empty<string>();
        }
    }
}
