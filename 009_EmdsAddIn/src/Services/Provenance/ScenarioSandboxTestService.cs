/*
 * Runs one task's step on a capped sample of its input rows and records the outcome only in the
 * staging store. RunAsync loads the task and its capped input, then BuildTestStepAsync assembles a
 * step config from the workflow definition or a fallback, scenario overrides and task metadata.
 * When needed, a model snapshot is materialized to a temp file before the engine runner executes
 * the step. The result table or error is saved through StagingResultsStore, and the temp model
 * file is disposed in a finally block. Failures before the try block, such as a missing task,
 * reach the caller without any staging record.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Engines;
using Emds.Workflow.Steps;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Runs a capped scenario sandbox test against Staging only. Never calls
/// TaskResultWriter or version/projection code.
/// </summary>
public sealed class ScenarioSandboxTestService
{
    /// <summary>
    /// Upper bound on input rows for a test; a request can ask for fewer rows but never more.
    /// </summary>
    public const int MaxTestLimit = 200;

    public async Task<ScenarioSandboxTestResult> RunAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        EngineRoutingTaskRunner engineRunner,
        ScenarioSandboxExecutionRequest request,
        StagingResultsStore staging,
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        if (!request.IsTest)
            throw new ArgumentException("Scenario sandbox test requests must set IsTest=true.", nameof(request));

        // A null PreviewLimit becomes 200, 50 stays 50, and 1000 is clamped to 200.
        var limit = Math.Min(request.PreviewLimit ?? MaxTestLimit, MaxTestLimit);
        var started = DateTime.UtcNow;
        var executionId = Guid.NewGuid().ToString("D");

        // Progress<T> captures the current SynchronizationContext, so reports are posted back to
        // the caller's context even though later awaits use ConfigureAwait(false) and may resume
        // on pool threads.
        if (progress is not null && SynchronizationContext.Current is not null)
            progress = ((IProgress<string>)new Progress<string>(progress)).Report;

        await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await ctx.Tasks.AsNoTracking()
                       .FirstOrDefaultAsync(t => t.TaskId == request.SourceTaskId, ct).ConfigureAwait(false)
                   ?? throw new InvalidOperationException($"Task '{request.SourceTaskId}' was not found.");

        progress?.Invoke($"Loading up to {limit} input rows...");
        var inputTable = await ScenarioSandboxInputLoader
            .LoadCappedInputAsync(dbFactory, task, limit, ct)
            .ConfigureAwait(false);

        // An empty sample is recorded in staging as a failed execution with zero input rows.
        if (inputTable is null || inputTable.Rows.Count == 0)
            return Failed(executionId, task.TaskId, started, "Could not load input data for a test.", staging);

        progress?.Invoke("Preparing test workflow step...");
        // Step building runs outside the try block, so its exceptions propagate without a staging
        // record.
        var step = await BuildTestStepAsync(ctx, task, request, ct).ConfigureAwait(false);
        SerializeInput(step, inputTable);
        ModelSnapshotTempFile? materializedModelFile = null;

        try
        {
            // Engine and snapshot are read from the built step first, because overrides may have
            // replaced them; the task's own values are the fallback.
            var engine = ExtractString(step, "engine_type") ?? task.EngineType;
            var snapshotId = TryGetGuid(step, "model_snapshot_id") ?? task.ModelSnapshotId;
            if (ShouldMaterializeModelSnapshot(engine, snapshotId))
            {
                var materializer = new ModelSnapshotMaterializer(new ProvenanceRepository(ctx));
                materializedModelFile = await materializer
                    .MaterializeAsync(snapshotId!.Value, request.ModelEdits, ct)
                    .ConfigureAwait(false);
                // Points the runner at the materialized copy, which includes the request's model
                // edits, instead of any configured model path.
                step.Config["model_path"] = materializedModelFile.TempPath;
            }

            progress?.Invoke("Running test...");
            var rawResult = await engineRunner.RunTaskAsync(step, new Dictionary<string, object>(), ct).ConfigureAwait(false);
            var outputTable = ExtractOutputTable(rawResult);
            if (outputTable is null || outputTable.Rows.Count == 0)
                return Failed(executionId, task.TaskId, started, "Test produced no result rows.", staging);

            // The only place a successful result is written, and it goes to staging.
            staging.SaveExecution(executionId, task.TaskId, "completed", outputTable, null, started, DateTime.UtcNow);
            var summary = $"Test ran on {inputTable.Rows.Count} rows → {outputTable.Rows.Count} result rows (staging only).";
            return new ScenarioSandboxTestResult(executionId, task.TaskId, true, summary, outputTable, inputTable.Rows.Count, null);
        }
        catch (Exception ex)
        {
            // inputTable is non-null here because empty or missing input returned before the try
            // block.
            staging.SaveExecution(executionId, task.TaskId, "failed", null, ex.Message, started, DateTime.UtcNow);
            return new ScenarioSandboxTestResult(executionId, task.TaskId, false, $"Test failed: {ex.Message}",
                null, inputTable.Rows.Count, ex.Message);
        }
        finally
        {
            // Runs on success, failure and the early no-output return alike.
            if (materializedModelFile is not null)
                await materializedModelFile.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a failed execution and returns a result that reports zero input rows.
    /// </summary>
    private static ScenarioSandboxTestResult Failed(string executionId, Guid taskId, DateTime started, string message, StagingResultsStore staging)
    {
        staging.SaveExecution(executionId, taskId, "failed", null, message, started, DateTime.UtcNow);
        return new ScenarioSandboxTestResult(executionId, taskId, false, message, null, 0, message);
    }

    /// <summary>
    /// Builds the step in layers: a cloned first task step from the workflow definition (or a
    /// fallback step), then scenario settings, then model edits, then allowed metadata keys.
    /// Missing defaults are filled after that. Metadata is copied after the overrides, so a
    /// metadata key such as input_table_name wins over the same key from TaskParameters.
    /// </summary>
    private static async Task<WorkflowDefinitionStep> BuildTestStepAsync(
        EmdsDbContext ctx,
        Core.Domain.EmdsTask task,
        ScenarioSandboxExecutionRequest request,
        CancellationToken ct)
    {
        WorkflowDefinitionStep step;
        if (task.WorkflowDefinitionId is { } workflowDefinitionId)
        {
            var definition = await ctx.WorkflowDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkflowDefinitionId == workflowDefinitionId, ct)
                .ConfigureAwait(false);
            // A missing definition row or a payload that deserializes to null yields a null source
            // step and falls back.
            var sourceStep = FirstTaskStep(definition is null
                ? null
                : JsonSerializer.Deserialize<WorkflowDefinitionPayload>(definition.Payload));
            step = CloneStep(sourceStep ?? BuildFallbackStep(task));
        }
        else
        {
            step = BuildFallbackStep(task);
        }

        if (request.TaskSettingsOverride is not null)
            ApplyScenarioTaskSettingsOverride(step, request.TaskSettingsOverride);

        if (request.ModelEdits is not null && request.ModelEdits.HasEdits)
            ApplyScenarioModelEdits(step, request.ModelEdits);

        CopyTaskConfigFromMetadata(task.Metadata, step.Config);

        if (!step.Config.ContainsKey("task_id"))
            step.Config["task_id"] = task.TaskId.ToString();
        if (!step.Config.ContainsKey("engine_type"))
            step.Config["engine_type"] = task.EngineType;
        if (!step.Config.ContainsKey("model_path") && !string.IsNullOrWhiteSpace(task.ModelPath))
            step.Config["model_path"] = task.ModelPath!;
        // Always overwrites any snapshot id already in the step whenever the task has one.
        if (task.ModelSnapshotId is { } snapshotId)
            step.Config["model_snapshot_id"] = snapshotId.ToString();

        // A non-blank name from the task's InputTables replaces any input_table_name that came
        // from metadata.
        var inputTable = FirstInputTableName(task.InputTables);
        if (!string.IsNullOrWhiteSpace(inputTable))
            step.Config["input_table_name"] = inputTable;

        if (!step.Config.ContainsKey("input_source"))
            step.Config["input_source"] = "assessment";

        return step;
    }

    /// <summary>
    /// Minimal single-task step; a task without a model path gets an empty string rather than a
    /// missing key.
    /// </summary>
    private static WorkflowDefinitionStep BuildFallbackStep(Core.Domain.EmdsTask task) => new()
    {
        Id = task.TaskId.ToString(),
        Name = task.Name,
        StepType = "task",
        Enabled = true,
        Config = new Dictionary<string, object?>
        {
            ["task_id"] = task.TaskId.ToString(),
            ["engine_type"] = task.EngineType,
            ["model_path"] = task.ModelPath ?? string.Empty,
            ["input_source"] = "assessment",
        },
    };

    /// <summary>
    /// Deep copy by JSON round trip; if that yields null, a fallback step with a new random id, the
    /// source name and engine type "TASK" is used.
    /// </summary>
    private static WorkflowDefinitionStep CloneStep(WorkflowDefinitionStep source)
        => JsonSerializer.Deserialize<WorkflowDefinitionStep>(JsonSerializer.Serialize(source))
           ?? BuildFallbackStep(new Core.Domain.EmdsTask
           {
               TaskId = Guid.NewGuid(),
               Name = source.Name,
               EngineType = "TASK"
           });

    /// <summary>
    /// Works on a copy, so renaming the table does not touch the caller's DataTable.
    /// </summary>
    private static void SerializeInput(WorkflowDefinitionStep step, DataTable inputTable)
    {
        using var writer = new StringWriter();
        var tableToWrite = inputTable.Copy();
        // DataTable.WriteXml cannot serialize a table without a name, hence the default.
        if (string.IsNullOrWhiteSpace(tableToWrite.TableName))
            tableToWrite.TableName = "Input";
        // The value stored under input_table_json is DataTable XML that includes its schema.
        tableToWrite.WriteXml(writer, XmlWriteMode.WriteSchema);
        step.Config["input_table_json"] = writer.ToString();
        step.Config["scenario_test"] = true;
        // Records the rows actually loaded, not the requested limit.
        step.Config["preview_limit"] = inputTable.Rows.Count;
    }

    /// <summary>Engine runners return either a bare <see cref="DataTable"/>
    /// or an object exposing the result table as an <c>Output</c> property.</summary>
    private static DataTable? ExtractOutputTable(object? value)
    {
        // Returns null when the value is neither a table nor exposes a DataTable Output property;
        // RunAsync treats that as producing no rows.
        if (value is DataTable dt) return dt;
        return value?.GetType().GetProperty("Output", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?.GetValue(value) as DataTable;
    }

    /// <summary>
    /// False with no snapshot id; otherwise only engine kinds normalized to "cdp" or "netweaver"
    /// are materialized.
    /// </summary>
    private static bool ShouldMaterializeModelSnapshot(string engineType, Guid? modelSnapshotId)
    {
        if (modelSnapshotId is null) return false;
        var kind = ModelSnapshotService.NormalizeModelKind(engineType ?? string.Empty);
        return kind is "cdp" or "netweaver";
    }

    /// <summary>
    /// Prefers the first step whose type is "task" in any casing, else the first step of any type,
    /// else null when there are no steps.
    /// </summary>
    private static WorkflowDefinitionStep? FirstTaskStep(WorkflowDefinitionPayload? payload)
    {
        if (payload is null) return null;
        foreach (var step in payload.Steps)
        {
            if (string.Equals(step.StepType, "task", StringComparison.OrdinalIgnoreCase))
                return step;
        }
        return payload.Steps.FirstOrDefault();
    }

    /// <summary>
    /// Only non-blank settings replace values. An engine type of " cdp " is stored as "CDP".
    /// TaskParameters are copied last and unfiltered, so they can overwrite engine_type or
    /// model_path set just above.
    /// </summary>
    private static void ApplyScenarioTaskSettingsOverride(WorkflowDefinitionStep step, ScenarioTaskSettingsOverride settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.TaskName))
            step.Name = settings.TaskName;
        if (!string.IsNullOrWhiteSpace(settings.EngineType))
            step.Config["engine_type"] = settings.EngineType.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(settings.ModelPath))
            step.Config["model_path"] = settings.ModelPath;

        foreach (var kv in settings.TaskParameters)
            step.Config[kv.Key] = kv.Value;
    }

    /// <summary>
    /// The whole edits object is always stored, while each override dictionary is added only when
    /// it has entries.
    /// </summary>
    private static void ApplyScenarioModelEdits(WorkflowDefinitionStep step, ScenarioModelEdits modelEdits)
    {
        if (modelEdits.CdpWeightOverrides.Count > 0)
            step.Config["cdp_weight_overrides"] = modelEdits.CdpWeightOverrides;

        if (modelEdits.NetWeaverIgnoreOverrides.Count > 0)
            step.Config["netweaver_ignore_overrides"] = modelEdits.NetWeaverIgnoreOverrides;

        step.Config["scenario_model_edits"] = modelEdits;
    }

    /// <summary>
    /// Copies allowed root-level keys first, then the same keys from a nested workflow_step_config
    /// object, so nested values win.
    /// </summary>
    private static void CopyTaskConfigFromMetadata(string? metadataJson, IDictionary<string, object?> config)
    {
        if (string.IsNullOrWhiteSpace(metadataJson)) return;
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            CopyConfigObject(doc.RootElement, config);
            if (doc.RootElement.TryGetProperty("workflow_step_config", out var nested)
                && nested.ValueKind == JsonValueKind.Object)
            {
                CopyConfigObject(nested, config);
            }
        }
        catch
        {
            // Metadata is optional; scenario overrides still drive execution.
        }
    }

    /// <summary>
    /// Key matching ignores case, but each key is stored with the spelling used in the JSON.
    /// </summary>
    private static void CopyConfigObject(JsonElement element, IDictionary<string, object?> config)
    {
        if (element.ValueKind != JsonValueKind.Object) return;

        var allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "field_mappings",
            "mapping_lines",
            "selected_topics",
            "primary_key",
            "display_field",
            "portfolio_parameters",
            "output_column_prefix",
            "validation_settings",
            "model_registry_path",
            "model_registry_version_id",
            "input_table_name",
        };

        foreach (var prop in element.EnumerateObject())
        {
            if (!allowedKeys.Contains(prop.Name)) continue;
            config[prop.Name] = NormalizeJsonValue(prop.Value);
        }
    }

    /// <summary>
    /// Integral numbers that fit in Int64 become long and others become double, so 3 gives 3L and
    /// 3.5 gives 3.5. Objects and arrays are cloned so they stay valid after the parsed
    /// JsonDocument is disposed.
    /// </summary>
    private static object? NormalizeJsonValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.Object => element.Clone(),
        JsonValueKind.Array => element.Clone(),
        JsonValueKind.Null => null,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// Expects a JSON array of names and returns the first non-blank one. Input that is not a
    /// string array, such as "Parcels" with quotes or a bare Parcels, falls into the catch block
    /// and yields Parcels.
    /// </summary>
    private static string? FirstInputTableName(string? inputTablesJson)
    {
        if (string.IsNullOrWhiteSpace(inputTablesJson)) return null;
        try
        {
            var names = JsonSerializer.Deserialize<List<string>>(inputTablesJson);
            return names?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }
        catch
        {
            return inputTablesJson.Trim().Trim('"');
        }
    }

    /// <summary>
    /// Null when the key is missing or its value does not parse as a Guid.
    /// </summary>
    private static Guid? TryGetGuid(WorkflowDefinitionStep step, string key)
    {
        var s = ExtractString(step, key);
        return Guid.TryParse(s, out var id) ? id : null;
    }

    /// <summary>
    /// Handles plain strings and string JsonElements; any other value, such as a Guid or a number,
    /// goes through ToString.
    /// </summary>
    private static string? ExtractString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw) || raw is null) return null;
        if (raw is string s) return s;
        if (raw is JsonElement el && el.ValueKind == JsonValueKind.String) return el.GetString();
        return raw.ToString();
    }
}
