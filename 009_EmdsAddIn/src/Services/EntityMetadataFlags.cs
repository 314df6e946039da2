using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Services;

/// <summary>
/// Reads and writes structured flags on Entity.Metadata JSON
/// </summary>
internal static class EntityMetadataFlags
{
    public const string ArchivedReason = "archived";

    // True only when hidden for the archive reason.
    public static bool IsArchived(string? metadata)
    {
        // A legacy flat-key hide carries no reason, so it is never treated as archived.
        if (!IsHidden(metadata))
        {
            return false;
        }
        if (TryParse(metadata)?["workspace"] is JsonObject workspace &&
            workspace["hidden_reason"] is JsonValue reasonValue &&
            reasonValue.TryGetValue<string>(out var reasonText))
        {
            return string.Equals(reasonText, ArchivedReason, StringComparison.Ordinal);
        }
        return false;
    }

    // Visibility check with legacy flat-key fallback for unmigrated rows.
    public static bool IsHidden(string? metadata)
    {
        var meta = TryParse(metadata);
        if (meta == null)
        {
            return false;
        }

        // Only a JSON boolean true counts; other types are ignored.
        if (meta["workspace"] is JsonObject workspace &&
            workspace["hidden"] is JsonValue canonical &&
            canonical.TryGetValue<bool>(out var canonicalValue) &&
            canonicalValue)
        {
            return true;
        }
        return meta["workspace.hidden"] is JsonValue legacyValue &&
               legacyValue.TryGetValue<bool>(out var flat) &&
               flat;
    }

    // Sets or clears the hidden flag; also removes any legacy "workspace.hidden" flat key so the canonical nested object stays single-sourced.
    public static string SetHidden(string? metadata, bool hidden, string? reason, DateTime utcNow)
    {
        var meta = TryParse(metadata) ?? new JsonObject();
        // Dropping the flat key first matters because IsHidden falls back to it, so unhiding would
        // otherwise still read as hidden.
        meta.Remove("workspace.hidden");
        // A non-object "workspace" value is replaced, not merged.
        var workspace = meta["workspace"] as JsonObject ?? new JsonObject();

        if (hidden)
        {
            workspace["hidden"] = true;
            // A null reason is stored as JSON null, which IsArchived reads as not archived.
            workspace["hidden_reason"] = reason;
            // "O" is the round-trip ISO 8601 format.
            workspace["hidden_at_utc"] = utcNow.ToString("O");
        }
        else
        {
            workspace.Remove("hidden");
            workspace.Remove("hidden_reason");
            workspace.Remove("hidden_at_utc");
        }

        meta["workspace"] = workspace;
        return meta.ToJsonString();
    }

    public static string? PipelineStepId(string? metadata)
    {
        // Whitespace-only ids count as absent.
        return TryParse(metadata)?["pipeline_step"] is JsonObject pipelineStep &&
               pipelineStep["workflow_step_id"] is JsonValue value &&
               value.TryGetValue<string>(out var stepId) &&
               !string.IsNullOrWhiteSpace(stepId)
            ? stepId
            : null;
    }

    // True when the metadata marks the row as produced by a pipeline step.
    public static bool IsPipelineExecutionRow(string? metadata) => PipelineStepId(metadata) is not null;

    public static string MarkPipelineExecutionRow(string? metadata, string workflowStepId)
    {
        var meta = TryParse(metadata) ?? new JsonObject();
        // This replaces the whole "pipeline_step" object, dropping any other keys it held.
        meta["pipeline_step"] = new JsonObject { ["workflow_step_id"] = workflowStepId };
        return meta.ToJsonString();
    }

    // Treats unparseable or non-object metadata as legacy text and folds it into the object instead of discarding it
    private static JsonObject? TryParse(string? metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(metadata) is JsonObject parsed)
            {
                return parsed;
            }
        }
        catch (JsonException)
        {
            // Preserve non-JSON legacy values by moving them into the canonical object instead of discarding caller data.
        }

        // A JSON array or scalar also lands here, so any later write keeps the original text under
        // this key.
        return new JsonObject { ["legacy_metadata_raw"] = metadata };
    }
}
