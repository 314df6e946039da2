/*
 * Tests CdpInputValidation.Apply, which checks mapped input columns against each criterion's scale
 * and, following the policies in CdpValidationSettings, either replaces a bad value or raises.
 * Criteria gives one numeric scale, Slope in [0 - 50], and one verbal scale, Cover with Dense,
 * Medium and Sparse. Mappings ties the input columns SLOPE and COVER to those criteria. Input
 * builds rows in which a null becomes DBNull. The theory changes one policy slot at a time on
 * LegacyDefaults. The facts check the problem counts, the column types, that the caller's table is
 * left as it was, and the cap on listed errors.
 */
using System.Data;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;

namespace Emds.Tests.Engines;

public sealed class CdpInputValidationTests
{
    private static readonly Dictionary<string, string> Mappings = new() { ["SLOPE"] = "Slope", ["COVER"] = "Cover" };

    private static DataTable Criteria()
    {
        var table = new DataTable();
        table.Columns.Add("Name");
        table.Columns.Add("PrimaryScaleType");
        table.Columns.Add("ScaleDetails");
        table.Rows.Add("Slope", "Numeric", "[0 - 50]");
        table.Rows.Add("Cover", "Verbal", "Dense|Medium|Sparse");
        return table;
    }

    private static DataTable Input(params (string? Slope, string? Cover)[] rows)
    {
        var table = new DataTable();
        table.Columns.Add("SLOPE");
        table.Columns.Add("COVER");
        foreach (var (slope, cover) in rows)
            table.Rows.Add((object?)slope ?? DBNull.Value, (object?)cover ?? DBNull.Value);
        return table;
    }

    /// <summary><paramref name="expected"/> is the validated value (null for empty), or "!" and part of the error.</summary>
    [Theory]
    [InlineData("SLOPE", null, nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.RaiseError, "!row 1, column 'SLOPE': unrated")]
    [InlineData("SLOPE", " ", nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.TreatAsUnrated, null)]
    [InlineData("SLOPE", null, nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.SetToScaleAverage, 25.0)]
    [InlineData("SLOPE", null, nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.SetToScaleHigh, 50.0)]
    [InlineData("COVER", null, nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.SetToScaleAverage, "Medium")]
    [InlineData("COVER", null, nameof(CdpValidationSettings.Unrated), CdpMissingValuePolicy.SetToScaleLow, "Sparse")]
    [InlineData("COVER", "Thin", nameof(CdpValidationSettings.Unknown), CdpMissingValuePolicy.RaiseError, "!unknown value 'Thin'")]
    [InlineData("COVER", "dense", nameof(CdpValidationSettings.Unknown), CdpMissingValuePolicy.SetToScaleHigh, "Dense")]
    [InlineData("SLOPE", "70", nameof(CdpValidationSettings.OffScale), CdpOffScalePolicy.RaiseError, "!70 is outside [0, 50]")]
    [InlineData("SLOPE", "70", nameof(CdpValidationSettings.OffScale), CdpOffScalePolicy.TreatAsUnrated, null)]
    [InlineData("SLOPE", "-5", nameof(CdpValidationSettings.OffScale), CdpOffScalePolicy.WindowToScaleLimits, 0.0)]
    [InlineData("SLOPE", "steep", nameof(CdpValidationSettings.OffScale), CdpOffScalePolicy.WindowToScaleLimits, "!'steep' is not numeric")]
    public void Policy_replaces_or_rejects_the_value(string column, string? value, string slot, object policy, object? expected)
    {
        // Only the column under test gets the case's value. The other column holds a valid value,
        // '10' or 'Dense', so it adds no problem.
        var input = column == "SLOPE" ? Input((value, "Dense")) : Input(("10", value));
        // The cases expect these values: Slope's scale average is 25, its high end is 50, and
        // WindowToScaleLimits clips -5 to 0. Cover's average is Medium, its low end is Sparse, and
        // 'dense' is accepted as 'Dense'.
        var settings = slot switch
        {
            nameof(CdpValidationSettings.Unrated) => CdpValidationSettings.LegacyDefaults with { Unrated = (CdpMissingValuePolicy)policy },
            nameof(CdpValidationSettings.Unknown) => CdpValidationSettings.LegacyDefaults with { Unknown = (CdpMissingValuePolicy)policy },
            _ => CdpValidationSettings.LegacyDefaults with { OffScale = (CdpOffScalePolicy)policy },
        };

        // A leading '!' marks an expected error, and the text after it must appear in the
        // exception message.
        if (expected is string text && text.StartsWith('!'))
        {
            var error = Assert.Throws<InvalidOperationException>(() => CdpInputValidation.Apply(input, Criteria(), Mappings, settings));
            Assert.Contains(text[1..], error.Message);
            return;
        }
        var validated = CdpInputValidation.Apply(input, Criteria(), Mappings, settings).ValidatedInput;
        // A value set to unrated comes back as DBNull, which is why a null expectation is compared
        // as DBNull.Value.
        Assert.Equal(expected ?? DBNull.Value, validated.Rows[0][column]);
    }

    [Fact]
    public void Apply_counts_each_problem_types_the_columns_and_keeps_the_callers_table()
    {
        // The three rows hold one off-scale slope (60), two missing values and one unknown cover
        // (Thin).
        var input = Input(("60", null), (null, "Thin"), ("20", "Sparse"));

        var result = CdpInputValidation.Apply(input, Criteria(), Mappings);

        // Under LegacyDefaults, 60 is brought to the limit 50 and a missing slope becomes the
        // average 25. Both the missing cover and the unknown one become Medium.
        Assert.Equal((2, 1, 1), (result.UnratedCount, result.UnknownCount, result.OffScaleCount));
        // The validated SLOPE column is retyped to double, while the input still holds the
        // original strings, so Apply leaves the caller's table unchanged.
        Assert.Equal(typeof(double), result.ValidatedInput.Columns["SLOPE"]!.DataType);
        Assert.Equal(new object?[] { 50.0, 25.0, 20.0 }, EngineTestData.Column(result.ValidatedInput, "SLOPE"));
        Assert.Equal(new object?[] { "Medium", "Medium", "Sparse" }, EngineTestData.Column(result.ValidatedInput, "COVER"));
        Assert.Equal(new object?[] { "60", null, "20" }, EngineTestData.Column(input, "SLOPE"));
        // FromLegacyValues with these three values must equal LegacyDefaults with only Unrated
        // changed to TreatAsUnrated.
        Assert.Equal(CdpValidationSettings.LegacyDefaults with { Unrated = CdpMissingValuePolicy.TreatAsUnrated },
            CdpValidationSettings.FromLegacyValues(1, 99, 2));
    }

    [Fact]
    public void Apply_lists_eight_errors_and_counts_the_rest()
    {
        // Eleven rows, each with slope 99 above the limit 50, give eleven off-scale errors.
        var input = Input(Enumerable.Repeat(((string?)"99", (string?)"Dense"), 11).ToArray());

        var error = Assert.Throws<InvalidOperationException>(() => CdpInputValidation.Apply(input, Criteria(), Mappings,
            new CdpValidationSettings(OffScale: CdpOffScalePolicy.RaiseError)));

        // Only the first eight rows are listed, and the remaining 11 - 8 = 3 are counted in the
        // closing note.
        Assert.Contains("row 8,", error.Message);
        Assert.DoesNotContain("row 9,", error.Message);
        Assert.EndsWith("(3 more validation error(s) omitted.)", error.Message);
    }
}
