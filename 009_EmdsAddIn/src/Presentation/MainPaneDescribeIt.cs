using Emds.Workflow;

namespace Emds.AddIn.Presentation;

/// <summary>
/// Plain-text reasons for the Describe it action's availability.
/// Kept outside the UI layer so the selection rules are directly testable.
/// </summary>
internal static class MainPaneDescribeIt
{
    /// <summary>
    /// Returns null when insight is disabled and an empty string when nothing blocks the action.
    /// Otherwise it returns the reason text; text is only used for the missing-selection message.
    /// </summary>
    public static string? Reason(
        bool insightEnabled,
        bool runtimeConfigured,
        string localAiStatus,
        string assistantAvailability,
        bool hasAnalysis,
        Func<string, string> text)
    {
        if (!insightEnabled)
            return null;

        if (runtimeConfigured)
        {
            // Nothing is wrong once the user has chosen an analysis.
            return hasAnalysis
                ? string.Empty
                : text("MainPaneDraftNeedsSelection");
        }

        // Prefer the specific local status over the generic availability message.
        return string.IsNullOrEmpty(localAiStatus)
            ? assistantAvailability
            : localAiStatus;
    }
}
