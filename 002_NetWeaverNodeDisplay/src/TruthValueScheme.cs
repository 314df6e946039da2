/*
 * Maps numeric truth values onto a five-band color scale plus a gray for missing data, and derives
 * brushes, text colors, display strings and legend labels from it. IsNoData decides what counts as
 * missing. ColorFor picks the band, which can be faded toward white by a data-dissatisfaction
 * amount, and ForegroundFor picks dark or white text for a background.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using NetWeaverNodeDisplay.Properties;

namespace NetWeaverNodeDisplay;

public static class TruthValueScheme
{
	public static readonly Color NullColor = Color.FromRgb(170, 170, 170);
	public static readonly Color VeryLowColor = Color.FromRgb(215, 25, 28);
	public static readonly Color LowColor = Color.FromRgb(253, 174, 97);
	public static readonly Color MediumColor = Color.FromRgb(255, 255, 191);
	public static readonly Color HighColor = Color.FromRgb(171, 221, 164);
	public static readonly Color VeryHighColor = Color.FromRgb(43, 131, 186);

	/// <summary>
	/// NaN, infinities, double.MaxValue and anything below -9000 count as missing, so -9999 gives
	/// true and -1 gives false.
	/// </summary>
	public static bool IsNoData(double value) => double.IsNaN(value)
	 || double.IsInfinity(value)
	 || value == double.MaxValue
	 || value < -9000;

	/// <summary>
	/// Floats widen to double for the check, and non-numeric values pass through unchanged.
	/// </summary>
	public static object? NullIfNoData(object? value) => value is null || value is DBNull
	 ? (object?)null
	 : value switch
	 {
		 double number when IsNoData(number) => null,
		 float number when IsNoData(number) => null,
		 _ => value
	 };

	public static Color ColorFor(double value, bool isNull = false)
	{
		if (isNull || IsNoData(value))
		{
			return NullColor;
		}

		// Each band includes its upper bound: -0.6 is VeryLow, -0.59 is Low, 0.2 is Medium, and
		// anything above 0.6 is VeryHigh.
		return value switch
		{
			<= -0.6 => VeryLowColor,
			<= -0.2 => LowColor,
			<= 0.2 => MediumColor,
			<= 0.6 => HighColor,
			_ => VeryHighColor
		};
	}

	public static Color ColorFor(double value, bool isNull, double? dataDissatisfaction)
	{
		var color = ColorFor(value, isNull);
		if (isNull || IsNoData(value))
		{
			return color;
		}

		return ApplyDataDissatisfaction(color, dataDissatisfaction);
	}

	public static SolidColorBrush BrushFor(double value, bool isNull = false) => new(ColorFor(value, isNull));

	public static SolidColorBrush BrushFor(double value, bool isNull, double? dataDissatisfaction) => new(ColorFor(value, isNull, dataDissatisfaction));

	public static Color ApplyDataDissatisfaction(Color color, double? dataDissatisfaction)
	{
		// Null, NaN, infinite or non-positive amounts leave the color as is, and amounts above 1
		// clamp to pure white.
		if (dataDissatisfaction is not double value || double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
		{
			return color;
		}

		value = Math.Clamp(value, 0, 1);
		return Color.FromRgb(
			FadeChannel(color.R, value),
			FadeChannel(color.G, value),
			FadeChannel(color.B, value));
	}

	/// <summary>
	/// Channel 215 at amount 0.5 gives 215 + 40 * 0.5 = 235.
	/// </summary>
	private static byte FadeChannel(byte channel, double amount) =>
		(byte)Math.Round(channel + (255 - channel) * amount);

	public static SolidColorBrush ForegroundFor(Color background)
	{
		// MediumColor gives about 0.97 and gets dark text, while VeryLowColor gives about 0.32 and
		// gets white text.
		var luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255d;
		return luminance > 0.55
		 ? new SolidColorBrush(Color.FromRgb(32, 32, 32))
		 : new SolidColorBrush(Colors.White);
	}

	public static string DisplayValue(double value) => IsNoData(value)
	 ? Resources.ResourceString("NoData")
	 : value.ToString("F3", CultureInfo.CurrentCulture);

	public static IReadOnlyList<(string Label, Color Color)> LegendEntries() =>
	[
		(Resources.ResourceString("LegendNull"), NullColor),
		(Resources.ResourceString("LegendVeryLow"), VeryLowColor),
		(Resources.ResourceString("LegendLow"), LowColor),
		(Resources.ResourceString("LegendMedium"), MediumColor),
		(Resources.ResourceString("LegendHigh"), HighColor),
		(Resources.ResourceString("LegendVeryHigh"), VeryHighColor)
	];
}
