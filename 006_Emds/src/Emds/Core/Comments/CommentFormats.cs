using System.Text.Json.Nodes;

namespace Emds.Core.Comments;

/// <summary>The user's notes/description on a workspace, study or analysis, kept in its Metadata JSON.</summary>
public static class CommentFormats
{
    /// <summary>Key of the plain-text description.</summary>
    public const string PlainKey = "comments";
    /// <summary>Key of the rich-text (HTML) description.</summary>
    public const string HtmlKey = "comments_html";

    /// <summary>
    /// Sets the plain and rich description on the metadata object, keeping its other keys. Null or
    /// blank metadata starts a new object.
    /// </summary>
    public static string WithDescription(string? metadataJson, string plainText, string html)
    {
        var metadata = string.IsNullOrWhiteSpace(metadataJson)
            ? new JsonObject()
            : JsonNode.Parse(metadataJson) as JsonObject ?? new JsonObject();
        metadata[PlainKey] = plainText;
        metadata[HtmlKey] = html;
        return metadata.ToJsonString();
    }
}
