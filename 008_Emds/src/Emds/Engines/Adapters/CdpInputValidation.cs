/*
 * Checks and normalizes mapped columns of an input table against per-criterion scales read from a
 * criteria table. Apply builds a numeric range or a verbal item list for each named criterion. It
 * keeps only mappings whose source column exists and whose model field has a scale. It then copies
 * the input so mapped columns can hold any value type, and checks each mapped cell, counting
 * missing, unknown and off-scale values and applying the policies in the settings. Collected
 * errors are thrown together in one exception; otherwise a second copy retypes mapped columns to
 * double or string and is returned with the counts.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Emds.Engines.Adapters;

public static class CdpInputValidation
{
    /// <summary>
    /// Matches scale details of the form "[min - max]" with optional whitespace, signs, decimals
    /// and exponents, so "[0 - 10]" gives min 0 and max 10, and "[-5 - 5]" gives min -5 and max 5.
    /// </summary>
    private static readonly Regex NumericScalePattern = new(
        @"^\s*\[\s*(?<min>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)\s*-\s*(?<max>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)\s*\]\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static CdpValidationResult Apply(
        DataTable input,
        DataTable? lowestCriteria,
        IReadOnlyDictionary<string, string> fieldMappings,
        Emds.Engines.Contracts.CdpValidationSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(fieldMappings);
        // A null settings argument falls back to the legacy defaults, so the policy fields read
        // below are never null-dereferenced.
        settings ??= Emds.Engines.Contracts.CdpValidationSettings.LegacyDefaults;

        var descriptors = ReadDescriptors(lowestCriteria);
        // Mappings go from input column to model field; a mapping whose column is absent or whose
        // field has no readable scale is silently skipped and its column is left unvalidated.
        var mappings = fieldMappings
            .Where(mapping => input.Columns.Contains(mapping.Key) && descriptors.ContainsKey(mapping.Value))
            .ToList();
        var mappedColumns = new HashSet<string>(
            mappings.Select(mapping => mapping.Key),
            StringComparer.OrdinalIgnoreCase);
        // Mapped columns become object-typed in the copy so that policies can write a double, a
        // verbal item string or DBNull into a column whose original type could not hold it.
        var validated = CopyForValidation(input, mappedColumns);
        var errors = new List<string>();
        // Each problem cell is counted once, even when its policy repairs it rather than raising
        // an error.
        int unrated = 0, unknown = 0, offScale = 0;

        foreach (var (sourceColumn, modelField) in mappings)
        {
            var descriptor = descriptors[modelField];
            for (int index = 0; index < validated.Rows.Count; index++)
            {
                var row = validated.Rows[index];
                var value = row[sourceColumn];
                // Null, DBNull and whitespace-only strings all count as unrated for either scale
                // type; a numeric zero is present, not missing.
                if (IsMissing(value))
                {
                    unrated++;
                    ApplyMissingPolicy(row, sourceColumn, descriptor, settings.Unrated, "unrated", index, errors);
                    continue;
                }

                switch (descriptor)
                {
                    case VerbalScale verbal:
                    {
                        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                        // Verbal matching is exact and case-sensitive, so "high" or " High" is
                        // unknown when the scale lists "High".
                        if (!verbal.Items.Contains(text, StringComparer.Ordinal))
                        {
                            unknown++;
                            ApplyMissingPolicy(row, sourceColumn, descriptor, settings.Unknown, $"unknown value '{text}'", index, errors);
                        }

                        break;
                    }
                    case NumericScale numeric:
                    {
                        // A non-numeric value counts as off-scale; only TreatAsUnrated clears it,
                        // and every other off-scale policy, including windowing, records an error
                        // because there is no number to clamp.
                        if (!TryConvertDouble(value, out var numericValue))
                        {
                            offScale++;
                            if (settings.OffScale == Emds.Engines.Contracts.CdpOffScalePolicy.TreatAsUnrated)
                            {
                                row[sourceColumn] = DBNull.Value;
                            }
                            else
                            {
                                errors.Add($"row {index + 1}, column '{sourceColumn}': value '{value}' is not numeric and cannot be compared with model criterion '{modelField}'");
                            }
                        }
                        else if (numericValue < numeric.Minimum || numericValue > numeric.Maximum)
                        {
                            offScale++;
                            switch (settings.OffScale)
                            {
                                case Emds.Engines.Contracts.CdpOffScalePolicy.RaiseError:
                                    errors.Add($"row {index + 1}, column '{sourceColumn}': value {numericValue.ToString(CultureInfo.InvariantCulture)} is outside [{numeric.Minimum.ToString(CultureInfo.InvariantCulture)}, {numeric.Maximum.ToString(CultureInfo.InvariantCulture)}] for model criterion '{modelField}'");
                                    break;
                                case Emds.Engines.Contracts.CdpOffScalePolicy.TreatAsUnrated:
                                    row[sourceColumn] = DBNull.Value;
                                    break;
                                case Emds.Engines.Contracts.CdpOffScalePolicy.WindowToScaleLimits:
                                    // Clamping pulls the value to the nearer limit, so 12.5 on a
                                    // [0, 10] scale becomes 10 and -3 becomes 0.
                                    row[sourceColumn] = Math.Clamp(numericValue, numeric.Minimum, numeric.Maximum);
                                    break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        // Errors are raised only after every mapped cell is checked, and the message lists at most
        // eight, so 11 errors show eight followed by "(3 more validation error(s) omitted.)".
        if (errors.Count > 0)
        {
            var firstErrors = errors.Take(8).ToList();
            var suffix = errors.Count > firstErrors.Count
                ? $" ({errors.Count - firstErrors.Count} more validation error(s) omitted.)"
                : string.Empty;
            throw new InvalidOperationException(
                "CDP input validation failed: " + string.Join("; ", firstErrors) + suffix);
        }

        return new CdpValidationResult(
            ConvertValidatedColumnTypes(validated, mappings.ToDictionary(mapping => mapping.Key, mapping => descriptors[mapping.Value], StringComparer.OrdinalIgnoreCase)),
            unrated,
            unknown,
            offScale);
    }

    /// <summary>
    /// Returns an empty map unless the criteria table has both scale columns and at least one name
    /// column; the name column is the first present of the four candidates, in order. A later row
    /// with the same name, compared case-insensitively, overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, ScaleDescriptor> ReadDescriptors(DataTable? criteria)
    {
        var result = new Dictionary<string, ScaleDescriptor>(StringComparer.OrdinalIgnoreCase);
        if (criteria == null || !criteria.Columns.Contains("PrimaryScaleType") || !criteria.Columns.Contains("ScaleDetails"))
        {
            return result;
        }

        var nameColumn = new[] { "ModelFieldName", "Name", "Topic", "Criterion" }
            .FirstOrDefault(criteria.Columns.Contains);
        if (nameColumn == null)
        {
            return result;
        }

        foreach (DataRow row in criteria.Rows)
        {
            var name = row.IsNull(nameColumn) ? string.Empty : Convert.ToString(row[nameColumn], CultureInfo.InvariantCulture) ?? string.Empty;
            var type = row.IsNull("PrimaryScaleType") ? string.Empty : Convert.ToString(row["PrimaryScaleType"], CultureInfo.InvariantCulture) ?? string.Empty;
            var details = row.IsNull("ScaleDetails") ? string.Empty : Convert.ToString(row["ScaleDetails"], CultureInfo.InvariantCulture) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A numeric type whose details fail to parse gets no numeric scale; it falls through
            // to the verbal check and usually ends with no descriptor.
            if (type.Contains("Numeric", StringComparison.OrdinalIgnoreCase) && TryParseNumericScale(details, out var minimum, out var maximum))
            {
                result[name] = new NumericScale(minimum, maximum);
                continue;
            }

            if (type.Contains("Verbal", StringComparison.OrdinalIgnoreCase))
            {
                // Verbal items are pipe-separated with empty pieces dropped, and their order
                // matters: the first item is treated as High and the last as Low.
                var items = details.Split('|', StringSplitOptions.RemoveEmptyEntries);
                if (items.Length > 0)
                {
                    result[name] = new VerbalScale(items);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Copies schema and rows unchanged except that mapped columns become object-typed and every
    /// column allows DBNull, so policies can write nulls.
    /// </summary>
    private static DataTable CopyForValidation(DataTable source, HashSet<string> mappedColumns)
    {
        var copy = new DataTable(source.TableName)
        {
            CaseSensitive = source.CaseSensitive,
            Locale = source.Locale,
            Namespace = source.Namespace,
            Prefix = source.Prefix,
        };
        foreach (DataColumn column in source.Columns)
        {
            var type = mappedColumns.Contains(column.ColumnName) ? typeof(object) : column.DataType;
            copy.Columns.Add(new DataColumn(column.ColumnName, type)
            {
                AllowDBNull = true,
                Caption = column.Caption,
                ColumnMapping = column.ColumnMapping,
            });
        }

        foreach (DataRow sourceRow in source.Rows)
        {
            var copiedRow = copy.NewRow();
            foreach (DataColumn column in source.Columns)
            {
                copiedRow[column.ColumnName] = sourceRow[column] is DBNull ? DBNull.Value : sourceRow[column];
            }

            copy.Rows.Add(copiedRow);
        }

        return copy;
    }

    /// <summary>
    /// Builds the returned table with numeric-scale columns typed double and verbal-scale columns
    /// typed string, converting each surviving value; unmapped columns keep their original type and
    /// values.
    /// </summary>
    private static DataTable ConvertValidatedColumnTypes(DataTable source, IReadOnlyDictionary<string, ScaleDescriptor> descriptorsByColumn)
    {
        var result = new DataTable(source.TableName)
        {
            CaseSensitive = source.CaseSensitive,
            Locale = source.Locale,
            Namespace = source.Namespace,
            Prefix = source.Prefix,
        };
        foreach (DataColumn column in source.Columns)
        {
            Type type;
            if (descriptorsByColumn.TryGetValue(column.ColumnName, out var descriptor))
            {
                type = descriptor is NumericScale ? typeof(double) : typeof(string);
            }
            else
            {
                type = column.DataType;
            }
            result.Columns.Add(new DataColumn(column.ColumnName, type)
            {
                AllowDBNull = true,
                Caption = column.Caption,
                ColumnMapping = column.ColumnMapping,
            });
        }

        foreach (DataRow sourceRow in source.Rows)
        {
            var target = result.NewRow();
            foreach (DataColumn column in source.Columns)
            {
                var value = sourceRow[column];
                if (value is DBNull)
                {
                    target[column.ColumnName] = DBNull.Value;
                }
                else if (descriptorsByColumn.TryGetValue(column.ColumnName, out var descriptor) && descriptor is NumericScale)
                {
                    target[column.ColumnName] = TryConvertDouble(value, out var number)
                        ? number
                        : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                else if (descriptor is VerbalScale)
                {
                    target[column.ColumnName] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }
                else
                {
                    target[column.ColumnName] = value;
                }
            }

            result.Rows.Add(target);
        }

        return result;
    }

    /// <summary>
    /// Shared by the missing and unknown cases; the fill value's type follows the scale, a double
    /// for numeric and an item string for verbal. An unlisted policy value leaves the cell
    /// unchanged.
    /// </summary>
    private static void ApplyMissingPolicy(DataRow row, string sourceColumn, ScaleDescriptor descriptor, Emds.Engines.Contracts.CdpMissingValuePolicy policy, string problem, int rowIndex, List<string> errors)
    {
        switch (policy)
        {
            default:
                break;
            case Emds.Engines.Contracts.CdpMissingValuePolicy.RaiseError:
                errors.Add($"row {rowIndex + 1}, column '{sourceColumn}': {problem}");
                break;
            case Emds.Engines.Contracts.CdpMissingValuePolicy.TreatAsUnrated:
                row[sourceColumn] = DBNull.Value;
                break;
            case Emds.Engines.Contracts.CdpMissingValuePolicy.SetToScaleAverage:
                row[sourceColumn] = descriptor.Average;
                break;
            case Emds.Engines.Contracts.CdpMissingValuePolicy.SetToScaleHigh:
                row[sourceColumn] = descriptor.High;
                break;
            case Emds.Engines.Contracts.CdpMissingValuePolicy.SetToScaleLow:
                row[sourceColumn] = descriptor.Low;
                break;
        }
    }

    private static bool IsMissing(object? value)
    {
        return value is null or DBNull || value is string text && string.IsNullOrWhiteSpace(text);
    }

    private static bool TryConvertDouble(object? value, out double number)
    {
        if (value is IConvertible)
        {
            try
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return double.IsFinite(number);
            }
            catch
            {
                // Fall back to text parsing below.
            }
        }

        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number)
            && double.IsFinite(number);
    }

    /// <summary>
    /// Out values are zeroed first because short-circuiting can skip the TryParse calls that would
    /// otherwise assign them; both bounds must parse for success.
    /// </summary>
    private static bool TryParseNumericScale(string details, out double minimum, out double maximum)
    {
        minimum = maximum = 0;
        var match = NumericScalePattern.Match(details);
        return match.Success
            && double.TryParse(match.Groups["min"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out minimum)
            && double.TryParse(match.Groups["max"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out maximum);
    }

    /// <summary>
    /// Exposes the scale's fill values as object so one policy method can write either a number or
    /// a verbal item into a cell.
    /// </summary>
    private abstract record ScaleDescriptor
    {
        public abstract object Average { get; }
        public abstract object High { get; }
        public abstract object Low { get; }
    }

    private sealed record NumericScale(double Minimum, double Maximum) : ScaleDescriptor
    {
        /// <summary>
        /// The midpoint of the range, so [0, 10] gives 5 and [1, 4] gives 2.5.
        /// </summary>
        public override object Average => Minimum + ((Maximum - Minimum) / 2);
        public override object High => Maximum;
        public override object Low => Minimum;
    }

    private sealed record VerbalScale(IReadOnlyList<string> Items) : ScaleDescriptor
    {
        /// <summary>
        /// Picks the middle item, rounding half-way indexes up, so five items give index 2 and four
        /// items give (3 / 2 = 1.5) rounded to index 2, the third item.
        /// </summary>
        public override object Average => Items[(int)Math.Round((Items.Count - 1) / 2d, MidpointRounding.AwayFromZero)];
        public override object High => Items[0];
        public override object Low => Items[^1];
    }
}

/// <summary>
/// The validated, retyped table plus the number of missing, unknown-verbal and off-scale cells met
/// during validation, whichever policy handled them.
/// </summary>
public sealed record CdpValidationResult(
    DataTable ValidatedInput,
    int UnratedCount,
    int UnknownCount,
    int OffScaleCount);
