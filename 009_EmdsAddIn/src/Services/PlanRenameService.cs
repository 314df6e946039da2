namespace Emds.AddIn.Services
{
    /// <summary>
    /// One locator group rewritten to the plan's new name.
    /// </summary>
    /// <param name="Role">Which locator the group belongs to.</param>
    /// <param name="Id">The group being renamed.</param>
    /// <param name="NewName">The plan name the group is given.</param>
    internal sealed record GroupRename(string Role, Guid Id, string NewName);

    /// <summary>
    /// What renaming a plan's problem amounted to.
    /// </summary>
    /// <param name="Renamed">True when the problem took the plan's name; false when nothing changed.</param>
    /// <param name="ProblemKey">The key of the problem row that was renamed.</param>
    /// <param name="OldName">The name before the change.</param>
    /// <param name="Groups">Each locator group rewritten.</param>
    internal sealed record RenameOutcome(bool Renamed, string ProblemKey, string OldName, IReadOnlyList<GroupRename> Groups);
}
