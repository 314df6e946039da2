namespace Emds.Core.Mapping;
/// <summary>
/// Finds likely unit-scale errors by SHAPE, never by name: if essentially no
/// values fall inside the now-effective curve, the curve does not describe the
/// values at all, and the tempting fix (widening the band past its data-driven
/// edges) would paint a lie. Pure, so the UI panel and the CLI agree exactly
/// and the detection is testable without a session.
/// </summary>
public static class UnitScaleGuard
{
    /// <summary>Interior share in [0,1). Below this the curve is almost certainly off by a unit factor.</summary>
    public const double MinimumInsideShare = 0.05;

    /// <summary>
    /// No-data convention: values at or below this never count as
    /// out-of-range. Wells use -9999 for a reason; flagging that as a scale
    /// error would be noise at best.
    /// </summary>
    public const double NoDataFloor = -9000;

    /// <summary>
    /// Fewer usable samples never yield a finding, which also keeps the share's divisor non-zero.
    /// </summary>
    const int MinimumValues = 3;

    public sealed record Sample(double Value, double CurveMin, double CurveMax);

    public sealed record Finding(
        string Variable,
        string Column,
        double CurveMin,
        double CurveMax,
        double ColumnMin,
        double ColumnMax,
        double InsideShare,
        double? LikelyFactor);

    public static Finding? Check(
        string variable, double curveMin, double curveMax, string column, IEnumerable<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Check(variable, column, values.Select(value => new Sample(value, curveMin, curveMax)));
    }

    /// <summary>
    /// Column-local guard. Every sample carries the curve whose own column sits
    /// behind it, so surfaces bound to different columns of the same variable
    /// neither blend their columns nor — inside a montage imported as one
    /// window — borrow another named column's block bounds.
    /// </summary>
    public static Finding? Check(string variable, string column, IEnumerable<Sample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Drops non-finite or no-data values and curves that are non-finite, below the floor, or
        // not strictly increasing.
        var values = samples.Where(sample =>
                double.IsFinite(sample.Value)
                && sample.Value > NoDataFloor
                && double.IsFinite(sample.CurveMin)
                && double.IsFinite(sample.CurveMax)
                && sample.CurveMin > NoDataFloor
                && sample.CurveMax > sample.CurveMin)
            .ToList();
        if (values.Count < MinimumValues) return null;

        // One-percent tolerance: boundary encounters must not count as
        // interior evidence of a wrong curve.
        var insideShare = (double)values.Count(sample =>
        {
            // Curve 0 to 200 gives tolerance 2, so -2 to 202 counts as inside.
            var tolerance = (sample.CurveMax - sample.CurveMin) * 0.01;
            return sample.Value >= sample.CurveMin - tolerance
                   && sample.Value <= sample.CurveMax + tolerance;
        }) / values.Count;

        // Five percent or more inside means no finding: 4 of 100 is flagged, 5 of 100 is not.
        if (insideShare >= MinimumInsideShare) return null;

        var columnMin = values.Min(sample => sample.Value);
        var columnMax = values.Max(sample => sample.Value);
        // Samples may carry different curves; the reported curve spans their widest bounds.
        var curveMin = values.Min(sample => sample.CurveMin);
        var curveMax = values.Max(sample => sample.CurveMax);
        return new Finding(
            variable,
            column,
            curveMin,
            curveMax,
            columnMin,
            columnMax,
            insideShare,
            LikelyFactor(curveMin, curveMax, columnMin, columnMax));
    }

    /// <summary>
    /// When the column and the curve really are the same quantity, one
    /// interval is the other multiplied by a power of ten; that ratio is the
    /// one honest factor a hint may display.
    /// </summary>
    internal static double? LikelyFactor(double curveMin, double curveMax, double low, double high)
    {
        var curveScale = Math.Max(Math.Abs(curveMin), Math.Abs(curveMax));
        var columnScale = Math.Max(Math.Abs(low), Math.Abs(high));
        // Zero magnitude on either side leaves no ratio, so no factor.
        if (curveScale <= 0 || columnScale <= 0) return null;

        var ratio = columnScale / curveScale;
        // Curve 0 to 0.5 against a column peaking at 45 gives ratio 90, so 100; ratio 10 suggests
        // nothing.
        if (ratio is >= 30 and <= 300) return 100;
        if (ratio is >= 1.0 / 300 and <= 1.0 / 30) return 0.01;
        return null;
    }
}
