using System.Data;
using System.Globalization;

namespace Emds.AddIn.ViewModels.Hotlinks;

public static partial class HotlinkRowLocator
{
    /// <summary>
    /// The ObjectID of a row, or null — when the row is null, its table has no ObjectID column,
    /// the cell is empty, or the value is not a whole number in the <see cref="int"/> range.
    /// Numbers stored as text (invariant culture) are read too.
    /// </summary>
    public static int? ObjectIdOf(DataRowView? row)
    {
        if (row is null || row.Row.Table is not { } table || !table.Columns.Contains(ObjectIdField))
        {
            return null;
        }
        // A detached or deleted row has no current version to read.
        if (row.Row.RowState is DataRowState.Deleted or DataRowState.Detached)
        {
            return null;
        }

        return row[ObjectIdField] switch
        {
            null or DBNull => null,
            int value => value,
            short value => value,
            byte value => value,
            long value => value is >= int.MinValue and <= int.MaxValue ? (int)value : null,
            double value => value % 1 == 0 && value is >= int.MinValue and <= int.MaxValue ? (int)value : null,
            decimal value => value % 1 == 0 && value is >= int.MinValue and <= int.MaxValue ? (int)value : null,
            string text => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : null,
            IConvertible other => TryConvert(other),
            _ => null,
        };
    }

    private static int? TryConvert(IConvertible value)
    {
        try
        {
            var number = value.ToDouble(CultureInfo.InvariantCulture);
            return number % 1 == 0 && number is >= int.MinValue and <= int.MaxValue ? (int)number : null;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }
}
