/*
 * Runs the external portfolio executable once per call. RunAsync writes the input rows as
 * schema-bearing DataTable XML and the parameters as one delimited line into run-specific files in
 * the engine directory. It then launches the executable through the injected process runner and
 * reads back a JSON dictionary whose "Results" entry holds DataTable XML. ParseResultsTable turns
 * that XML into output rows, and BuildReport totals the funded ones. The finally block deletes all
 * three working files whether the run returns or throws.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using Emds.Engines.Contracts;
using Emds.Engines.Models.Portfolio;

namespace Emds.Engines.Adapters;

/// <summary>
/// Wraps executeZALLEVEXPortfolio.exe, the external ZALLEVEX portfolio engine,
/// for .NET 10 callers. Spawns the EXE as a child process, passes parameters via
/// temp files, reads results.txt back as a JSON object containing a "Results"
/// XmlSerialized DataTable.
/// </summary>
public sealed class ZallevexPortfolioEngineAdapter : IPortfolioEngine
{
    /// <summary>
    /// Holds the executable, all working files, and the process working directory.
    /// </summary>
    private readonly string _engineDirectory;
    private readonly IProcessRunner _runner;

    public ZallevexPortfolioEngineAdapter(string engineDirectory, IProcessRunner runner)
    {
        // Separators are trimmed the same way as in ZallevexEngineAdapter so that the combined paths
        // have the same shape.
        _engineDirectory = engineDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _runner = runner;
    }

    public async Task<PortfolioResult> RunAsync(
        IReadOnlyList<PortfolioInputRow> input,
        PortfolioParameters parameters,
        CancellationToken ct = default)
    {
        // Timing starts before any file is written and stops after parsing, so the reported time
        // covers file I/O, the process and parsing, but not building the report.
        var sw = Stopwatch.StartNew();
        // The first 8 hex characters of a fresh GUID keep the file names of concurrent runs in the
        // same directory apart.
        var runId = Guid.NewGuid().ToString("N")[..8];
        var inputPath  = Path.Combine(_engineDirectory, $"inputTable_{runId}.txt");
        var paramsPath = Path.Combine(_engineDirectory, $"params_{runId}.txt");
        var resultsPath = Path.Combine(_engineDirectory, $"results_{runId}.txt");

        var exePath = Path.Combine(_engineDirectory, "executeZALLEVEXPortfolio.exe");

        try
        {
            WriteInputTable(input, inputPath);
            await File.WriteAllTextAsync(paramsPath, BuildParamsLine(parameters), ct);

            var args = $"ProcessSimplePortfolio \"{inputPath}\" \"{paramsPath}\" --out \"{resultsPath}\"";
            // The runner receives the engine directory as working directory, so the executable
            // resolves relative paths there.
            var exit = await _runner.RunAsync(exePath, args, _engineDirectory, ct);
            if (exit != 0)
                throw new InvalidOperationException($"executeZALLEVEXPortfolio.exe exited with code {exit}.");

            // A zero exit code alone is not treated as success; the results file must also exist.
            if (!File.Exists(resultsPath))
                throw new InvalidOperationException($"Engine did not produce {resultsPath}. Exit code was {exit}.");

            // results.txt is a JSON dictionary. The "Results" key holds an XmlSerialized
            // DataTable payload as a string.
            var resultJson = await File.ReadAllTextAsync(resultsPath, ct);
            // Any non-string JSON value makes deserialization throw. A literal JSON null yields
            // null and lands on this InvalidOperationException instead.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(resultJson)
                       ?? throw new InvalidOperationException("results.txt is not a JSON dictionary.");

            // The lookup uses the default comparer, so the key must be exactly "Results" in that
            // case.
            if (!dict.TryGetValue("Results", out var resultsTableXml))
                throw new InvalidOperationException("results.txt missing 'Results' key.");

            var rows = ParseResultsTable(resultsTableXml);

            sw.Stop();

            var report = BuildReport(rows, parameters, sw.ElapsedMilliseconds);

            return new PortfolioResult(rows, report);
        }
        finally
        {
            TryDelete(inputPath);
            TryDelete(paramsPath);
            TryDelete(resultsPath);
        }
    }

    /// <summary>
    /// Swallowing every exception keeps a cleanup failure in the finally block from hiding the
    /// run's own exception or result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }

    // ---------------- input table ----------------

    private static void WriteInputTable(IReadOnlyList<PortfolioInputRow> input, string path)
    {
        // Engine schema contract: columns ItemId (string), Cost/Benefit/Prioritization (double), BudgetCode (string).
        // Table name is "rSchema".
        using var table = new DataTable("rSchema");
        // Rows.Add maps values by position, so this column order must match the argument order in
        // the loop below.
        table.Columns.Add("ItemId", typeof(string));
        table.Columns.Add("Cost", typeof(double));
        table.Columns.Add("Benefit", typeof(double));
        table.Columns.Add("Prioritization", typeof(double));
        table.Columns.Add("BudgetCode", typeof(string));

        foreach (var row in input)
            table.Rows.Add(row.ItemId, row.Cost, row.Benefit, row.Prioritization, row.BudgetCode);

        if (File.Exists(path)) File.Delete(path);

        var settings = new XmlWriterSettings { Indent = false };
        using var writer = XmlWriter.Create(path, settings);
        // WriteSchema embeds the column types, so the engine reads Cost as double rather than
        // text.
        table.WriteXml(writer, XmlWriteMode.WriteSchema);
    }

    // ---------------- params line ----------------

    private static string BuildParamsLine(PortfolioParameters p)
    {
        // ;;;;; is the engine's parameter separator.
        // Order is fixed; both sides must agree.
        var sb = new StringBuilder();
        // Every field, the last included, is followed by the separator. A non-prioritization run
        // yields 19 fields and a prioritization run yields 20.
        sb.Append(p.UniqueField).Append(";;;;;");
        sb.Append(p.BenefitField).Append(";;;;;");
        sb.Append(p.FundingCategoryField).Append(";;;;;");
        sb.Append(p.CostField).Append(";;;;;");
        // Round-trip format with invariant culture writes 1500000.5 as "1500000.5" on every
        // machine, never with a comma decimal separator.
        sb.Append(p.OverallBudget.ToString("R", CultureInfo.InvariantCulture)).Append(";;;;;");
        // Four new GUIDs are generated on each call, so two runs with the same parameters still
        // produce different parameter files.
        for (int i = 0; i < 4; i++) sb.Append(Guid.NewGuid()).Append(";;;;;");
        sb.Append(p.PortfolioName).Append(";;;;;");
        sb.Append(p.PortfolioName).Append(";;;;;");
        sb.Append(p.BenefitUnits).Append(";;;;;");
        sb.Append(p.CostUnits).Append(";;;;;");
        // Booleans append as "True" or "False", and exactly one of these five is "True" for a
        // listed strategy. For Cost the segment reads
        // True;;;;;False;;;;;False;;;;;False;;;;;False;;;;; .
        sb.Append(p.Strategy == PortfolioStrategy.Cost).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.Benefit).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.CostBenefit).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.Prioritization).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.PrioritizationCost).Append(";;;;;");
        sb.Append(p.Direction == PortfolioDirection.Up).Append(";;;;;");
        // The prioritization field is sent only for the two strategies that rank by it.
        if (p.Strategy is PortfolioStrategy.Prioritization or PortfolioStrategy.PrioritizationCost)
            sb.Append(p.PrioritizationField).Append(";;;;;");
        return sb.ToString();
    }

    // ---------------- results parsing ----------------

    private static List<PortfolioOutputRow> ParseResultsTable(string xml)
    {
        var rows = new List<PortfolioOutputRow>();
        // The table is unnamed; ReadXml takes its name and columns from the schema inside the
        // payload.
        using var table = new DataTable();
        using (var sr = new StringReader(xml))
        {
            try { table.ReadXml(sr); }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to parse Results table from results.txt", ex);
            }
        }

        // Engine result table contract: ItemId, Cost, Benefit, BudgetCode, InPortfolioSort,
        // PortfolioSort, CumCost, CumBenefit, ActSort.
        foreach (DataRow r in table.Rows)
        {
            // A missing column or a DBNull cell becomes an empty string or 0 rather than an error,
            // so a partial result table still parses.
            rows.Add(new PortfolioOutputRow(
                ItemId: ColumnAsString(r, "ItemId") ?? string.Empty,
                Cost: ColumnAsDouble(r, "Cost"),
                Benefit: ColumnAsDouble(r, "Benefit"),
                BudgetCode: ColumnAsString(r, "BudgetCode") ?? string.Empty,
                InPortfolioSort: ColumnAsInt(r, "InPortfolioSort"),
                PortfolioSort: ColumnAsInt(r, "PortfolioSort"),
                CumCost: ColumnAsDouble(r, "CumCost"),
                CumBenefit: ColumnAsDouble(r, "CumBenefit"),
                ActSort: ColumnAsInt(r, "ActSort")));
        }

        return rows;
    }

    private static string? ColumnAsString(DataRow r, string col) =>
        r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToString(r[col]) : null;
    private static double ColumnAsDouble(DataRow r, string col) =>
        r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDouble(r[col], CultureInfo.InvariantCulture) : 0.0;
    /// <summary>
    /// Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 becomes 2. A string that
    /// is not a whole number throws.
    /// </summary>
    private static int ColumnAsInt(DataRow r, string col) =>
        r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToInt32(r[col], CultureInfo.InvariantCulture) : 0;

    // ---------------- report ----------------

    private static PortfolioReport BuildReport(IReadOnlyList<PortfolioOutputRow> rows, PortfolioParameters p, long elapsedMs)
    {
        // A row counts as funded only when InPortfolioSort is exactly 1. With funded costs 100 and
        // 50, benefits 200 and 100, and budget 200, TotalCost is 150, RemainingBudget is 50 and
        // the ratio is 300/150 = 2. Spending above budget clamps RemainingBudget at 0, and zero
        // total cost gives a ratio of 0.
        var funded = rows.Where(r => r.InPortfolioSort == 1).ToList();
        var total = funded.Sum(r => r.Cost);
        var benefit = funded.Sum(r => r.Benefit);
        return new PortfolioReport(
            TotalCost: total,
            Budget: p.OverallBudget,
            RemainingBudget: Math.Max(0, p.OverallBudget - total),
            PreinvestmentCost: 0,
            RemoveCost: 0,
            NoBudgetCost: 0,
            ItemsFunded: funded.Count,
            AvgCostBenefitRatio: total > 0 ? benefit / total : 0,
            TotalInputItems: rows.Count,
            ExecutionTimeMs: elapsedMs);
    }
}
