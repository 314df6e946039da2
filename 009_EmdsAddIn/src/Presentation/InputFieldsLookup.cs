namespace Emds.AddIn.Presentation;

// The enumeration of one map layer's live input fields. It carries its own loading /
// unavailable state, so a caller can tell "still enumerating" from "enumerated but the
// layer is gone" instead of relying on a single boolean.
internal sealed record InputFieldsLookup(
    InputFieldsState State,
    IReadOnlyList<InputFieldInfo> Fields)
{
    /// <summary>
    /// Shared instance while enumeration is still running; its empty list says nothing yet about
    /// the layer.
    /// </summary>
    public static InputFieldsLookup Loading { get; } = new(
        InputFieldsState.Loading, Array.Empty<InputFieldInfo>());

    /// <summary>
    /// Shared instance for a failed lookup; the builder shows an unavailable note instead of field
    /// rows.
    /// </summary>
    public static InputFieldsLookup Unavailable { get; } = new(
        InputFieldsState.Unavailable, Array.Empty<InputFieldInfo>());

    // A completed enumeration. Even an empty field list counts as Known; Unavailable is
    // kept for a lookup that failed.
    public static InputFieldsLookup Known(IReadOnlyList<InputFieldInfo> fields) =>
        new(InputFieldsState.Known, fields);
}
