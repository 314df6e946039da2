namespace Emds.AddIn.Services;

/// <summary>
/// Bounds result map-layer publication: every persisted run up to <see cref="PublishAllUpTo"/>,
/// otherwise only the first and the latest run.
/// </summary>
internal static class ResultMapPublication
{
    public const int PublishAllUpTo = 3;

    public static IReadOnlyList<T> Select<T>(IReadOnlyList<T> persisted)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        // With five runs, only runs 0 and 4 are returned. Three or fewer are all returned, and an
        // empty list stays empty.
        return persisted.Count > PublishAllUpTo ? [persisted[0], persisted[^1]] : persisted;
    }
}
