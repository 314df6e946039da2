namespace Emds.AddIn.Services;

/// <summary>
/// Prepares a scenario test's output table for the difference comparison: the scenario label
/// columns (the run's scenario name, possibly with its preview suffix) read the same test label in
/// every row, so the merged candidates show one scenario column.
/// </summary>
public static class ScenarioTestComparisonTableNormalizer
{
    private static readonly string[] LabelColumns = { "scenario", "scenario_name", "ScenarioName", "run_label", "RunLabel" };

    /// <summary>A copy of <paramref name="table"/> with its scenario label columns set to the test label.</summary>
    public static DataTable NormalizeScenarioLabels(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var copy = table.Copy();
        var label = ScenarioTestDisplayNames.ScenarioLabel;
        foreach (DataColumn column in copy.Columns)
        {
            if (column.DataType != typeof(string)
                || !LabelColumns.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                continue;
            column.ReadOnly = false;
            foreach (DataRow row in copy.Rows)
                row[column] = label;
        }
        return copy;
    }
}
