/*
 * Evaluates a SMILE model against each row of a DataTable and returns a copy of the input with an
 * added double column for each result node. RunAsync validates its arguments and hands off to
 * RunCore on a pool thread. RunCore switches that thread to the invariant culture for the whole
 * run and restores the previous culture in finally. Each row becomes a dictionary of linked column
 * values, the engine returns node-to-value results, and those results are merged into the output
 * table by row index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Emds.Engines.Contracts;

using SmilEMDS;

namespace Emds.Engines.Adapters;

public sealed class SmileEngineAdapter : ISmileEngine
{
    /// <summary>
    /// Arguments are validated before the task starts, so bad input throws synchronously.
    /// </summary>
    public Task<SmileRunResult> RunAsync(string modelXdslPath, DataTable inputTable, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelXdslPath))
            throw new ArgumentException("Model path is required.", nameof(modelXdslPath));
        if (inputTable == null) throw new ArgumentNullException(nameof(inputTable));

        if (!File.Exists(modelXdslPath))
            throw new FileNotFoundException("SMILE model not found: " + modelXdslPath, modelXdslPath);

        return Task.Run(() => RunCore(modelXdslPath, inputTable, ct), ct);
    }

    private static SmileRunResult RunCore(string modelXdslPath, DataTable inputTable, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // With the invariant culture, any culture-sensitive formatting or parsing on this thread
        // during the run does not depend on machine settings. finally restores the previous
        // culture even on exception or cancellation, since the pool thread goes on to other work.
        var originalCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        try
        {
            var engine = new SmilEMDS.Engine(modelXdslPath);
            var parameters = engine.RetrieveModelParameters(Guid.Empty);

            var outcomeRows = new List<IReadOnlyDictionary<string, double>>(inputTable.Rows.Count);
            // The key is the table's declared primary key, else OBJECTID, else the first column;
            // it is used only in diagnostics.
            var primaryKeyColumn = inputTable.PrimaryKey.Length > 0
                ? inputTable.PrimaryKey[0].ColumnName
                : inputTable.Columns.Contains("OBJECTID") ? "OBJECTID" : inputTable.Columns[0]?.ColumnName ?? "Id";

            foreach (DataRow row in inputTable.Rows)
            {
                ct.ThrowIfCancellationRequested();

                var rowDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only parameters whose data link names an existing column are passed, with values
                // converted to strings using invariant formatting, so 0.5 becomes "0.5".
                foreach (var parameter in parameters)
                {
                    var dataColumn = parameter.modelDataLinkName;
                    if (dataColumn == null || !inputTable.Columns.Contains(dataColumn)) continue;
                    rowDict[dataColumn] = Convert.ToString(row[dataColumn], CultureInfo.InvariantCulture) ?? string.Empty;
                }

                try
                {
                    var outcome = engine.ExecuteAgainstDataRow(Guid.Empty, rowDict);
                    outcomeRows.Add(outcome);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("SMILE row error: " + ex.Message);
                    // A failing row is logged and recorded as null, which keeps outcomeRows
                    // aligned with inputTable.Rows by index; its output row holds only the copied
                    // input values.
                    outcomeRows.Add(null!);
                }
            }

            var outputTable = new DataTable("smile_output");
            foreach (DataColumn col in inputTable.Columns)
                outputTable.Columns.Add(col.ColumnName, col.DataType);

            // Result columns come from the first row with a non-empty outcome, so node names that
            // appear only in later rows get no column and are skipped below; names already used by
            // input columns are not added again.
            var firstOutcome = outcomeRows.FirstOrDefault(d => d != null && d.Count > 0);
            if (firstOutcome != null)
            {
                foreach (var nodeName in firstOutcome.Keys)
                {
                    if (!outputTable.Columns.Contains(nodeName))
                        outputTable.Columns.Add(nodeName, typeof(double));
                }
            }

            for (int i = 0; i < inputTable.Rows.Count; i++)
            {
                var outRow = outputTable.NewRow();
                foreach (DataColumn col in inputTable.Columns)
                    outRow[col.ColumnName] = inputTable.Rows[i][col.ColumnName];

                var outcome = outcomeRows[i];
                if (outcome != null)
                {
                    // A node name equal to an input column writes its value into that column,
                    // replacing the copied input value.
                    foreach (var (nodeName, belief) in outcome)
                    {
                        if (!outputTable.Columns.Contains(nodeName)) continue;
                        outRow[nodeName] = belief;
                    }
                }

                outputTable.Rows.Add(outRow);
            }

            var diagnostics = new Dictionary<string, string>
            {
                ["model_path"] = modelXdslPath,
                ["model_name"] = Path.GetFileNameWithoutExtension(modelXdslPath),
                ["record_count"] = inputTable.Rows.Count.ToString(),
                ["parameter_count"] = parameters.Count.ToString(),
                ["primary_key_column"] = primaryKeyColumn,
                ["output_columns"] = string.Join(",", outputTable.Columns.Cast<DataColumn>()
                    .Where(c => c.ColumnName.Contains("__"))
                    .Select(c => c.ColumnName)),
            };

            return new SmileRunResult(outputTable, diagnostics);
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = originalCulture;
        }
    }
}
