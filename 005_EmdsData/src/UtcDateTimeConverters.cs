using System.Globalization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Emds.Data;

/// <summary>
/// Value converter mapping <see cref="DateTime"/> &lt;-&gt; fixed-width UTC round-trip text
/// ("O" format, ending in Z), so text order is time order in SQL comparisons.
/// </summary>
public sealed class UtcDateTimeToStringConverter : ValueConverter<DateTime, string>
{
    public UtcDateTimeToStringConverter()
        : base(value => ToText(value), text => FromText(text))
    {
    }

    /// <summary>
    /// Local values are shifted to UTC; unspecified values are taken as UTC already.
    /// </summary>
    internal static string ToText(DateTime value) =>
        (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc))
            .ToString("O", CultureInfo.InvariantCulture);

    internal static DateTime FromText(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}

/// <summary>
/// Nullable form of <see cref="UtcDateTimeToStringConverter"/>: null stays null.
/// </summary>
public sealed class NullableUtcDateTimeToStringConverter : ValueConverter<DateTime?, string?>
{
    public NullableUtcDateTimeToStringConverter()
        : base(
            value => value == null ? null : UtcDateTimeToStringConverter.ToText(value.Value),
            text => text == null ? null : UtcDateTimeToStringConverter.FromText(text))
    {
    }
}
