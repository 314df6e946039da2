namespace Emds.AddIn.Services.Provenance
{
    /// <summary>
    /// How much of a selected NetWeaver task to duplicate.
    /// </summary>
    public enum ScenarioTaskCloneMode
    {
        /// <summary>
        /// This member is explicitly 0, so a default ScenarioTaskCloneMode means cloning only the
        /// selected task.
        /// </summary>
        SelectedTaskOnly = 0,
        SelectedTaskAndDescendants,
        ReplaceVisiblePath,
    }

    /// <summary>
    /// Content-category of a revision-content difference.
    /// </summary>
    public enum ScenarioEditCategory
    {
        Model,
        ModelEdits,
        FieldMappings,
        Topics,
        Parameters,
        Input,
        Other,
    }

    public enum ScenarioTaskBadge
    {
        None,
        Edited,
        UpstreamEdited,
        Unchanged,
        Unknown,
    }
}
