using Emds.AddIn.Properties;

namespace Emds.AddIn.Services;

/// <summary>
/// Single source of truth for the logical-topic → TOC layer name mapping used for result layers.
/// The display format comes from the resources.
/// </summary>
public static class ResultLayerNaming
{
    /// <summary>
    /// Null task or topic names format as empty text. IsTopicLayer matches this name ignoring case,
    /// so a change to the resource format still finds layers through the legacy name.
    /// </summary>
    public static string TopicLayerName(string taskName, string topicName) =>
        Resources.Format("NetWeaverTopicLayerNameFormat", taskName ?? string.Empty, topicName ?? string.Empty);

    /// <summary>
    /// Earlier layer name ("NW Results - {Task}: {Topic}"), still recognised by <see cref="IsTopicLayer"/>.
    /// </summary>
    public static string LegacyTopicLayerName(string taskName, string topicName) =>
        "NW Results - " + taskName + ": " + topicName;

    /// <summary>
    /// True when an existing TOC layer is one of ours for the given logical topic — the current name or the
    /// legacy name.
    /// </summary>
    public static bool IsTopicLayer(string layerName, string taskName, string topicName) =>
        string.Equals(layerName, TopicLayerName(taskName, topicName), StringComparison.OrdinalIgnoreCase)
        || string.Equals(layerName, LegacyTopicLayerName(taskName, topicName), StringComparison.OrdinalIgnoreCase);
}
