namespace Emds.AddIn.Presentation;

// A field of the live input layer as opened in the current project. `Kind` carries the
// layer's true field type, so the numeric-only rules (a portfolio cost must be a number)
// are enforced against the layer rather than guessed from a name.
internal sealed record InputFieldInfo(string Name, InputFieldKind Kind)
{
    // True for the numeric field kinds.
    public bool IsNumeric => Kind is InputFieldKind.Integer
        or InputFieldKind.Double or InputFieldKind.Numeric;
}
