using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.Core.Domain;
using Emds.Data;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Writes a scenario's model edits (a JSON <see cref="ScenarioModelEdits"/>) onto the scenario
/// task: the edits go to metadata under <c>scenario_model_edits</c> and the task gets its own
/// working directory for the edited model files.
/// </summary>
public static class ScenarioTaskModelEditWriter
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A blank payload, or one without edits, leaves the task unchanged.</summary>
    public static void ApplyToTaskMetadata(
        EmdsDbContext ctx,
        EmdsTask task,
        Guid? analysisId,
        Guid scenarioTaskId,
        string? modelEditPayload,
        string relativeWorkingDirectory)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(task);
        var edits = Read(modelEditPayload);
        if (edits is null)
            return;

        if (!ctx.Tasks.Local.Contains(task))
            ctx.Tasks.Attach(task);

        var metadata = ParseObject(task.Metadata);
        metadata["scenario_model_edits"] = new JsonObject
        {
            ["analysis_id"] = analysisId?.ToString("D"),
            ["task_id"] = scenarioTaskId.ToString("D"),
            ["model_kind"] = edits.ModelKind,
            ["working_directory"] = relativeWorkingDirectory,
            ["edits"] = JsonNode.Parse(modelEditPayload!),
        };
        task.Metadata = metadata.ToJsonString();
        task.WorkingDirectory = relativeWorkingDirectory;
        task.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>True when the payload carries at least one CDP weight override.</summary>
    public static bool CdpHasScenarioOverrides(string modelEditPayload) =>
        Read(modelEditPayload)?.CdpWeightOverrides.Count > 0;

    /// <summary>Null for a blank or unreadable payload, or one with no edits.</summary>
    internal static ScenarioModelEdits? Read(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            var edits = JsonSerializer.Deserialize<ScenarioModelEdits>(payload, ReadOptions);
            if (edits is null)
                return null;
            edits = edits with
            {
                ModelKind = edits.ModelKind ?? string.Empty,
                CdpWeightOverrides = edits.CdpWeightOverrides ?? Array.Empty<CdpWeightOverride>(),
                NetWeaverIgnoreOverrides = edits.NetWeaverIgnoreOverrides ?? Array.Empty<NetWeaverIgnoreOverride>(),
            };
            return edits.HasEdits ? edits : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static JsonObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject { ["source_metadata"] = json };
        }
        catch (JsonException)
        {
            return new JsonObject { ["source_metadata"] = json };
        }
    }
}
