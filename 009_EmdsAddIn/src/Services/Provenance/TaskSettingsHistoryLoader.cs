namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Gather the recorded runs of one task and diff its current settings against the vector
/// last used — feeding the pre-Run warnings.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="TaskSettingsHistory"/> because this half touches the database
/// and that half does not.
/// </remarks>
internal static class TaskSettingsHistoryLoader
{
    /// <summary>
    /// How many step-run rows to consider for one task. Runs record their parameters on the
    /// step, so a task accrues several per execution; this bound keeps a long-lived task's
    /// query fast while leaving every plausible "since" comparison reachable.
    /// </summary>
    internal const int MaximumRevisions = 500;
}
