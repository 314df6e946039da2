namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// One entry of the study-area wizard's per-layer role picker: the role, the label the picker
/// shows and the explanation shown as its tooltip.
/// </summary>
public sealed record LayerRoleOption(LayerRole Role, string Label, string Description)
{
    /// <summary>The picker shows the label.</summary>
    public override string ToString() => Label;
}
