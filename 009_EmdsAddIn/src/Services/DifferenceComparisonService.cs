namespace Emds.AddIn.Services;

/// <summary>Field rules of a difference comparison between two result tables.</summary>
public static class DifferenceComparisonService
{
    private static readonly HashSet<Type> NumericTypes =
    [
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
    ];

    /// <summary>The table's numeric columns, in column order.</summary>
    public static IReadOnlyList<string> GetNumericFields(DataTable table) =>
        table.Columns.Cast<DataColumn>()
            .Where(column => NumericTypes.Contains(column.DataType))
            .Select(column => column.ColumnName)
            .ToList();
}
