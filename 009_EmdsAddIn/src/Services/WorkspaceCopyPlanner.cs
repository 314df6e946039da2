using System.Collections;

namespace Emds.AddIn.Services;

/// <summary>
/// One layer the chooser said to copy, with the name it will carry in the library and what the
/// conversion is expected to weigh. Immutable: the planner builds the whole set before disconnecting
/// the map, and a pane that swaps itself mid-run would take its selection with it.
/// </summary>
public sealed record WorkspaceCopyItem(WorkspaceLayerSource Source, string OutputName, long EstimatedBytes)
{
    /// <summary>Estimated past <see cref="WorkspaceCopyPlanner.SizeCapBytes"/> on a source that has a size cap.</summary>
    public bool ExceedsCap { get; init; }

    /// <summary>The copy is clipped to the visible map extent instead of taking the whole layer.</summary>
    public bool ClipToMapExtent { get; init; }
}

/// <summary>
/// What one generation run is about to do, in the shape the Move step lets the geologist look at
/// before anything is committed.
/// </summary>
/// <param name="RequiredBytes">What the free space needs to be: the estimate with headroom for intermediates and a floor.</param>
public sealed record WorkspaceCopyPlan(
    IReadOnlyList<WorkspaceCopyItem> Items,
    IReadOnlyList<WorkspaceLayerSource> Refused,
    long EstimatedBytes,
    long FeatureCount,
    long NetworkFeatureCount,
    IReadOnlyList<WorkspaceCopyConfirm> ConfirmReasons,
    long RequiredBytes,
    long FreeBytes)
{
    /// <summary>Copying any of this takes longer than arithmetic would suggest, or is hard to walk away from.</summary>
    public bool NeedsConfirmation => ConfirmReasons.Count > 0;

    /// <summary>The free space is less than the copy requires.</summary>
    public bool DiskShortfall => RequiredBytes > FreeBytes;

    /// <summary>
    /// Built fresh on every read, so it always reflects the current Items.
    /// </summary>
    public IReadOnlyList<WorkspaceCopyItem> OverCap => Items.Where(item => item.ExceedsCap).ToList();
}

/// <summary>
/// Sizes a copy before it happens, and holds the numbers the confirm screen and the checks both use.
///
/// Nothing here touches ArcGIS: the planner gets the facts already read, the free space the caller
/// measured on its own drive, and the names taken — so the same inputs give the same plan under test
/// and at campus.
/// </summary>
public static class WorkspaceCopyPlanner
{
    /// <summary>
    /// Binary units: one MiB is 1,048,576 bytes and one GiB is 1,073,741,824 bytes.
    /// </summary>
    public const long MiB = 1L << 20;
    public const long GiB = 1L << 30;

    /// <summary>The per-tool confirm thresholds §5.2 states.</summary>
    public const long ConfirmBytes = 1L * GiB;
    public const long ConfirmFeatures = 500_000;
    public const long ConfirmNetworkFeatures = 100_000;

    /// <summary>§5.5 — a layer estimated past this cannot be copied, only clipped to what is visible.</summary>
    public const long SizeCapBytes = 20L * GiB;

    /// <summary>Headroom left over the estimate for shapefile intermediates and index growth.</summary>
    public const long DiskMarginBytes = 512L * MiB;

    /// <summary>Shapefile intermediates peak larger than the result.</summary>
    public const double DiskFactor = 1.25;

    /// <summary>Rough bytes per feature written out, for the confirm screen's estimate.</summary>
    public const long BytesPerFeature = 1024;

    /// <summary>Rough bytes per table row, for the confirm screen's estimate.</summary>
    public const long BytesPerTableRow = 256;

    public static WorkspaceCopyPlan Plan(
        IReadOnlyList<WorkspaceLayerSource> sources,
        IReadOnlySet<string> chosenUris,
        IEnumerable<string> takenNames,
        long freeBytes,
        IEnumerable<string>? extraKeywords = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(chosenUris);

        // Names compare case-insensitively, so a taken "Roads" also blocks "roads". A null
        // takenNames counts as nothing taken.
        var taken = new HashSet<string>(takenNames ?? [], StringComparer.OrdinalIgnoreCase);
        // Materialized once so a lazy sequence is not enumerated again for every layer.
        var extras = extraKeywords?.ToArray();
        var items = new List<WorkspaceCopyItem>();
        var refused = new List<WorkspaceLayerSource>();

        // Map order, so two layers with one name reuse the first and suffix the rest the same way the
        // map reads.
        foreach (var source in sources.OrderBy(source => source.Facts.Order))
        {
            // Copyability is checked before the choice, so an uncopyable layer is listed as
            // refused even when it was not chosen.
            if (!source.IsCopyable) { refused.Add(source); continue; }
            if (!chosenUris.Contains(source.Facts.Uri)) continue;

            var baseName = WorkspaceNaming.DatasetBaseName(
                source.Facts.Name,
                source.Facts.Store == WorkspaceDataStore.Enterprise,
                extras);
            var name = WorkspaceNaming.Unique(baseName, taken);
            var estimate = EstimateBytes(source);
            items.Add(new WorkspaceCopyItem(source, name, estimate)
            {
                ExceedsCap = source.HasSizeCap && estimate > SizeCapBytes,
            });
        }

        return Summarize(items, refused, freeBytes);
    }

    /// <summary>Applies the Move step's choice to the layers that would blow the cap: drop or clip.</summary>
    public static WorkspaceCopyPlan ResolveOverCap(WorkspaceCopyPlan plan, bool clip)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // With clip false, over-cap layers are dropped. With clip true, they are kept, clipped and
        // counted at the cap, so a 30 GiB estimate enters the totals as 20 GiB.
        var items = plan.Items
            .Where(item => clip || !item.ExceedsCap)
            .Select(item => item.ExceedsCap ? item with { ClipToMapExtent = true, ExceedsCap = false, EstimatedBytes = SizeCapBytes } : item)
            .ToList();
        // Refused layers and free space carry over unchanged. Totals, counts and confirm reasons
        // are recomputed from the new items.
        return Summarize(items, plan.Refused, plan.FreeBytes);
    }

    private static WorkspaceCopyPlan Summarize(
        List<WorkspaceCopyItem> items,
        IReadOnlyList<WorkspaceLayerSource> refused,
        long freeBytes)
    {
        var total = Sum(items.Select(item => item.EstimatedBytes));
        var features = 0L;
        var network = 0L;
        // Clipped too — the reads behind the estimate still scan the whole source and still write a
        // shapefile, however few of its features survive the clip.
        foreach (var item in items.Where(item => item.Source.Tool == LayerCopyTool.ExportFeatures))
        {
            // A missing or negative count adds nothing.
            var count = Math.Max(0, item.Source.Facts.FeatureCount ?? 0);
            features = Add(features, count);
            if (item.Source.IsNetwork) network = Add(network, count);
        }

        var reasons = new List<WorkspaceCopyConfirm>();
        // Each threshold must be exceeded, so exactly 1 GiB or exactly 500,000 features asks for
        // no confirmation.
        if (total > ConfirmBytes) reasons.Add(WorkspaceCopyConfirm.Bytes);
        if (features > ConfirmFeatures) reasons.Add(WorkspaceCopyConfirm.Features);
        if (network > ConfirmNetworkFeatures) reasons.Add(WorkspaceCopyConfirm.NetworkFeatures);

        // The requirement follows the estimate: 2 GiB needs 2.5 GiB + 512 MiB = 3 GiB free, and an
        // empty plan still needs 512 MiB.
        return new WorkspaceCopyPlan(items, refused, total, features, network, reasons, RequiredBytes(total), freeBytes);
    }

    /// <summary>What the free space must be for a copy of the estimated weight, never less than the margin.</summary>
    public static long RequiredBytes(long estimate)
        => Add(Clamp(Math.Max(0L, estimate) * DiskFactor), DiskMarginBytes);

    /// <summary>
    /// A deliberately rough weight for one layer — enough to put on a confirm line and to refuse what
    /// cannot fit. Never claims precision it does not have.
    /// </summary>
    public static long EstimateBytes(WorkspaceLayerSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var facts = source.Facts;
        // Examples: 10,000 features give 10,240,000 bytes. A 1000x1000 raster with 3 bands at 8
        // bits gives 3,000,000 bytes. A raster without a shape, or any other tool, gives 0.
        return source.Tool switch
        {
            LayerCopyTool.ExportFeatures => Clamp(Math.Max(0, facts.FeatureCount ?? 0) * (double)BytesPerFeature),
            LayerCopyTool.ExportTable    => Clamp(Math.Max(0, facts.FeatureCount ?? 0) * (double)BytesPerTableRow),
            LayerCopyTool.CopyRaster when facts.Raster is { } shape
                => Clamp((double)Math.Max(0, shape.Columns) * Math.Max(0, shape.Rows)
                         * Math.Max(1, shape.Bands) * Math.Max(1, shape.BitsPerPixel) / 8.0),
            _ => 0,
        };
    }

    /// <summary>
    /// Cancelled wins; otherwise nothing planned or everything copied is a full copy, none copied is
    /// nothing, and the rest is partial.
    /// </summary>
    public static WorkspaceCopyOutcome DecideOutcome(int planned, int copied, bool cancelled)
    {
        if (cancelled) return WorkspaceCopyOutcome.Cancelled;
        // Copying more than was planned still counts as a full copy.
        if (planned == 0 || copied >= planned) return WorkspaceCopyOutcome.AllCopied;
        return copied == 0 ? WorkspaceCopyOutcome.Nothing : WorkspaceCopyOutcome.Partial;
    }

    /// <summary>
    /// What a cancel, or a first conversion that never wrote a feature, rolls back: the whole output
    /// folder if this run created it, otherwise the geodatabase if this run created that.
    /// </summary>
    public static IReadOnlyList<string> RollbackTargets(string folder, bool folderCreatedByRun, string geodatabase, bool geodatabaseCreatedByRun)
        => folderCreatedByRun ? [folder] : geodatabaseCreatedByRun ? [geodatabase] : [];

    /// <summary>"1.2 GB", for the confirm screen and the refusal text.</summary>
    public static string FormatBytes(long bytes, System.Globalization.CultureInfo? culture = null)
    {
        culture ??= System.Globalization.CultureInfo.CurrentCulture;
        string[] units = ["KB", "MB", "GB", "TB"];
        // Starts at KB, so 512 bytes shows as "0.5 KB". 1,288,490,189 bytes becomes 1228.8 MB and
        // then "1.2 GB".
        double value = Math.Max(0, bytes) / 1024d;
        var unit = 0;
        // Stops at TB, so larger values stay in TB as numbers above 1024.
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        // Whole values and values of 100 or more drop the decimal: "2 GB", "150 MB", but "1.5 GB".
        var digits = value >= 100d || value == Math.Floor(value) ? "0" : "0.0";
        return $"{value.ToString(digits, culture)} {units[unit]}";
    }

    // Saturate instead of wrapping: a wrapped negative total reads as plenty of free space and small.

    private static long Sum(IEnumerable<long> values)
        => values.Aggregate(0L, Add);

    private static long Add(long a, long b)
        => b > long.MaxValue - a ? long.MaxValue : a + b;

    private static long Clamp(double value)
        => value >= long.MaxValue ? long.MaxValue : (long)Math.Ceiling(value);
}
