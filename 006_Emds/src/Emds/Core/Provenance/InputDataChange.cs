namespace Emds.Core.Provenance;

/// <summary>
/// What changed in an analysis's primary input between two runs, reasoned from the two runs'
/// recorded shape — never from comparing the data itself, which the actions never retain.
/// </summary>
/// <param name="Recorded">Both runs carry the shape, so any conclusion is meaningful.</param>
/// <param name="RowsBefore">Row count of the input the earlier run read.</param>
/// <param name="RowsAfter">Row count of the input the latest run read.</param>
/// <param name="Added">Fields present in the latest input but absent from the earlier one.</param>
/// <param name="Removed">Fields present in the earlier input but absent from the latest one.</param>
/// <param name="Retyped">Fields carried by both but now of a different family.</param>
/// <param name="Fields">Field count of the latest input.</param>
public sealed record InputDataChange(
    bool Recorded,
    long RowsBefore = 0,
    long RowsAfter = 0,
    IReadOnlyList<string>? Added = null,
    IReadOnlyList<string>? Removed = null,
    IReadOnlyList<string>? Retyped = null,
    int Fields = 0,
    bool Changed = false);
