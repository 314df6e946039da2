namespace Emds.Core.Domain
{
    /// <summary>
    /// Failure strategy for a <see cref="WorkflowDefinition"/>: what happens to the
    /// already-created sibling tasks when one task in the Workflow fails.
    /// </summary>
    public static class WorkflowFailureMode
    {
        /// <summary>Any task failure fails the Workflow and cancels the rest.</summary>
        public const string Rollback = "rollback";
        /// <summary>Siblings untouched; caller retries only the failed task.</summary>
        public const string Continue = "continue";
        /// <summary>Siblings cancelled but their output tables kept.</summary>
        public const string StopPartial = "stop_partial";

        /// <summary>Trims and lowercases; null or blank reads as the stored default, stop_partial.</summary>
        public static string Normalize(string? value)
            => string.IsNullOrWhiteSpace(value) ? StopPartial : value.Trim().ToLowerInvariant();
    }
}
