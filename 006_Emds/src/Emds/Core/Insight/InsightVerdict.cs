namespace Emds.Core.Insight;

/// <summary>One deterministic reason a document was refused. Never a score.</summary>
/// <param name="Check">Stable check identity, for example <c>file_size</c>; unknown metadata values
/// count under one shared, explicit bucket rather than under their raw value.</param>
/// <param name="Detail">Bounded, non-sensitive proof text. It must not echo a filename, path, folder,
/// displayed name, curve mnemonic, unit, coordinate, service detail, versioned schema URI, library
/// path, product name, table row content, native exception text, or other caller-supplied text.</param>
public sealed record InsightRejection(string Check, string Detail);

/// <summary>The recorded result of one deterministic evaluation.</summary>
/// <param name="Accepted"><c>true</c> only when <see cref="Rejections"/> is empty.</param>
/// <param name="Rejections">Every invariant that failed, in a fixed order so the same input yields the
/// same record on every run.</param>
/// <param name="Warnings">Non-blocking observations; never a reason to refuse.</param>
public sealed record InsightVerdict(
    bool Accepted,
    IReadOnlyList<InsightRejection> Rejections,
    IReadOnlyList<string> Warnings);
