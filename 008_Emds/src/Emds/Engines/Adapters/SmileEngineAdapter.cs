/*
 * Runs a SMILE model over each row of a DataTable and returns the input rows extended with numeric
 * model outputs, plus run metadata. RunAsync checks its arguments before any task starts, then
 * runs RunCore on the thread pool. RunCore loads the engine once and feeds it each row through the
 * columns its parameters link to. It keeps one result slot per row, then builds the output table
 * from those slots.
 */
using System.Data;
using System.Globalization;
using Emds.Engines.Contracts;

namespace Emds.Engines.Adapters;

public sealed class SmileEngineAdapter : ISmileEngine
{
    public Task<SmileRunResult> RunAsync(
        string modelXdslPath,
        DataTable inputTable,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelXdslPath))
            throw new ArgumentException("Model path is required.", nameof(modelXdslPath));
        if (inputTable == null) throw new ArgumentNullException(nameof(inputTable));
        if (!File.Exists(modelXdslPath))
            throw new FileNotFoundException("SMILE model not found: " + modelXdslPath, modelXdslPath);

        // Because ct is passed to Task.Run, a token that is already cancelled gives a cancelled
        // task, and RunCore never runs.
        return Task.Run(() => RunCore(modelXdslPath, inputTable, ct), ct);
    }

    private static SmileRunResult RunCore(string modelXdslPath, DataTable inputTable, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var oldCulture = Thread.CurrentThread.CurrentCulture;
        // Culture-sensitive formatting and parsing on this worker thread use invariant rules until
        // the finally block restores the old culture.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var engine = new SmilEMDS.Engine(modelXdslPath);
            var parameters = engine.RetrieveModelParameters(Guid.Empty);

            // Build per-row results
            var rowResults = new List<IReadOnlyDictionary<string, double>?>(inputTable.Rows.Count);
            // Used only in metadata: the first primary-key column, else OBJECTID, else the name of
            // the first column.
            var keyColumnName = inputTable.PrimaryKey.Length > 0
                ? inputTable.PrimaryKey[0].ColumnName
                : inputTable.Columns.Contains("OBJECTID") ? "OBJECTID" : inputTable.Columns[0]?.ColumnName ?? "Id";

            foreach (DataRow row in inputTable.Rows)
            {
                ct.ThrowIfCancellationRequested();

                // Map columns to parameters
                var paramMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters)
                {
                    var linkedColumn = p.modelDataLinkName;
                    if (linkedColumn != null && inputTable.Columns.Contains(linkedColumn))
                    {
                        // Only parameters whose link name is a column of the table are passed, and
                        // a DBNull cell becomes an empty string.
                        paramMap[linkedColumn] = Convert.ToString(row[linkedColumn], CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }

                try
                {
                    var results = engine.ExecuteAgainstDataRow(Guid.Empty, paramMap);
                    rowResults.Add(results);
                }
                catch (Exception)
                {
                    // A failed row still gets a null slot, so rowResults[i] stays aligned with
                    // input row i. That row keeps its input values and empty output cells.
                    rowResults.Add(null);
                }
            }

            // Build output DataTable: input columns + SMILE output columns
            var output = new DataTable("smile_output");

            // Copy input columns
            foreach (DataColumn col in inputTable.Columns)
            {
                output.Columns.Add(col.ColumnName, col.DataType);
            }

            // Determine SMILE output column names from first non-null result
            var firstResult = rowResults.FirstOrDefault(d => d != null && d.Count > 0);
            // Output columns come only from the first non-empty result. A key that appears only in
            // later results gets no column and is skipped at the fill step.
            if (firstResult != null)
            {
                foreach (var outKey in firstResult.Keys)
                {
                    // A key that matches an input column name adds no new column, and the fill
                    // step then writes the result into that input column.
                    if (!output.Columns.Contains(outKey))
                        output.Columns.Add(outKey, typeof(double));
                }
            }

            // Fill rows
            for (int i = 0; i < inputTable.Rows.Count; i++)
            {
                var row = output.NewRow();
                foreach (DataColumn col in inputTable.Columns)
                {
                    row[col.ColumnName] = inputTable.Rows[i][col.ColumnName];
                }

                var result = rowResults[i];
                if (result != null)
                {
                    foreach (var kvp in result)
                    {
                        if (output.Columns.Contains(kvp.Key))
                            row[kvp.Key] = kvp.Value;
                    }
                }

                output.Rows.Add(row);
            }

            // output_columns lists only column names that contain a double underscore. Output keys
            // without one are left out, and input columns with one are included.
            var metadata = new Dictionary<string, string?>
            {
                ["model_path"] = modelXdslPath,
                ["model_name"] = Path.GetFileNameWithoutExtension(modelXdslPath),
                ["record_count"] = inputTable.Rows.Count.ToString(),
                ["parameter_count"] = parameters.Count.ToString(),
                ["primary_key_column"] = keyColumnName,
                ["output_columns"] = string.Join(",", output.Columns.Cast<DataColumn>().Where(c => c.ColumnName.Contains("__")).Select(c => c.ColumnName)),
            };

            return new SmileRunResult(output, metadata);
        }
        finally
        {
            // The thread returns to the pool afterwards, so the old culture is restored even when
            // a row or cancellation throws.
            Thread.CurrentThread.CurrentCulture = oldCulture;
        }
    }
}
