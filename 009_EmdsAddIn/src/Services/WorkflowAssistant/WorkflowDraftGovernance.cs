using Emds.AddIn.Properties;

namespace Emds.AddIn.Services.WorkflowAssistant;

/// <summary>
/// The last check before a reviewed draft touches the builder: the workspace facts the draft was
/// generated from (its context fingerprint) must still be the ones recaptured now.
/// </summary>
internal static class WorkflowDraftGovernance
{
    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when the recaptured context is gone, names
    /// another scope, or no longer carries the fingerprint the draft and the current context were
    /// made for.
    /// </summary>
    public static void ThrowIfGovernanceChanged(
        WorkflowDraftValidation validation,
        WorkflowAssistantContext currentContext,
        WorkflowAssistantContext? latestContext)
    {
        ArgumentNullException.ThrowIfNull(validation);
        ArgumentNullException.ThrowIfNull(currentContext);
        if (latestContext is null
            || latestContext.Scope != currentContext.Scope
            || !string.Equals(latestContext.Fingerprint, currentContext.Fingerprint, StringComparison.Ordinal)
            || !string.Equals(validation.Proposal?.ContextFingerprint, latestContext.Fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(Resources.ResourceString("MainPaneAssistantContextChanged"));
        }
    }
}
