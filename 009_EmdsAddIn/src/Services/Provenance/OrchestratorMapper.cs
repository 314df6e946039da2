using System.Text.Json.Nodes;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Maps workflow orchestrator tasks to their hidden child tasks through named attachments kept in
/// the task metadata under <c>attachments</c>.
/// </summary>
public static class OrchestratorMapper
{
    /// <summary>
    /// Sets attachments[name] to the id (or removes it for null) and keeps every other key. Text
    /// that is not a JSON object is kept under <c>source_metadata</c>.
    /// </summary>
    public static string SetNamedAttachment(string? metadata, string name, Guid? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        JsonObject root;
        try
        {
            root = string.IsNullOrWhiteSpace(metadata)
                ? new JsonObject()
                : JsonNode.Parse(metadata) as JsonObject ?? new JsonObject { ["source_metadata"] = metadata };
        }
        catch (System.Text.Json.JsonException)
        {
            root = new JsonObject { ["source_metadata"] = metadata };
        }

        var attachments = root["attachments"] as JsonObject ?? new JsonObject();
        if (value.HasValue)
            attachments[name] = value.Value.ToString("D");
        else
            attachments.Remove(name);
        root["attachments"] = attachments;
        return root.ToJsonString();
    }
}
