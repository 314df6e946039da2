/*
 * Runs a portfolio selection through an external executable and turns its output back into
 * caller-shaped rows. RunAsync validates the caller keys and gets a compact integer id for each
 * from NativeItemIds. It writes the rows with WriteInputTable and the settings with
 * BuildParamsLine, then starts the executable through the injected runner. The executable writes a
 * JSON dictionary whose "Results" entry holds DataTable XML; ParseResultsTable reads that XML,
 * RunAsync swaps the ids back to the caller's keys, and BuildReport totals the selected rows. The
 * three token-named files are deleted in a finally block, whether the run succeeds or throws.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using Emds.Engines.Contracts;
using Emds.Engines.Models.Portfolio;

namespace Emds.Engines.Adapters;

/// <summary>
/// Runs executeZALLEVEXPortfolio.exe on per-call token-named files. Caller keys are swapped for integer
/// ids going in and restored coming out.
/// </summary>
public sealed class ZallevexPortfolioEngineAdapter(string engineDirectory, IProcessRunner runner)
    : IPortfolioEngine
{
    private readonly string _engineDirectory = engineDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    private readonly IProcessRunner _runner = runner;

    public async Task<PortfolioResult> RunAsync(
        IReadOnlyList<PortfolioInputRow> input,
        PortfolioParameters parameters,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(parameters);

        // Ordinal comparison means keys that differ only in case, such as "A1" and "a1", count as
        // distinct.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in input)
        {
            // Reject blankish keys too; otherwise two rows could collapse
            // into the same original-key lookup below.
            if (string.IsNullOrWhiteSpace(row.ItemId))
                throw new ArgumentException("Portfolio input requires a nonblank unique key for every item.", nameof(input));
            // Duplicates have to be rejected here: two identical integer keys would both receive
            // the same native id in NativeItemIds, and ToDictionary below would then throw on the
            // repeated id.
            if (!seenKeys.Add(row.ItemId))
                throw new ArgumentException($"Portfolio input has duplicate unique key '{row.ItemId}'.", nameof(input));
        }

        // The portfolio engine receives only compact integer ids; the
        // caller's keys are mapped back after the run.
        var nativeIds = NativeItemIds(input);
        // Relies on nativeIds being index-aligned with input. For example, keys "12" and "abc"
        // give native ids [12, 1], so the reverse map is {12 → "12", 1 → "abc"}.
        var originalIds = nativeIds.Select((id, index) => (id, input[index].ItemId)).ToDictionary(pair => pair.id, pair => pair.ItemId);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Eight hex characters of a fresh GUID make the file names for this call, so concurrent
        // runs in the same directory use separate files.
        var token = Guid.NewGuid().ToString("N")[..8];

        var inputPath  = Path.Combine(_engineDirectory, $"inputTable_{token}.txt");
        var paramsPath = Path.Combine(_engineDirectory, $"params_{token}.txt");
        var resultsPath = Path.Combine(_engineDirectory, $"results_{token}.txt");
        var exePath    = Path.Combine(_engineDirectory, "executeZALLEVEXPortfolio.exe");

        try
        {
            WriteInputTable(input, nativeIds, inputPath);
            await File.WriteAllTextAsync(paramsPath, BuildParamsLine(parameters), ct);

            var args = $"ProcessSimplePortfolio \"{inputPath}\" \"{paramsPath}\" --out \"{resultsPath}\"";
            var exitCode = await _runner.RunAsync(exePath, args, _engineDirectory, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"executeZALLEVEXPortfolio.exe exited with code {exitCode}.");

            if (!File.Exists(resultsPath))
                throw new InvalidOperationException($"Engine did not produce {resultsPath}. Exit code was {exitCode}.");

            var jsonText = await File.ReadAllTextAsync(resultsPath, ct);
            // The results file must be a JSON object whose values are all strings; a literal JSON
            // null deserializes to null and is reported the same way as a non-dictionary.
            var envelope = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonText)
                ?? throw new InvalidOperationException("results.txt is not a JSON dictionary.");

            if (!envelope.TryGetValue("Results", out var resultsXml))
                throw new InvalidOperationException("results.txt missing 'Results' key.");

            var rows = ParseResultsTable(resultsXml);
            var seenNativeIds = new HashSet<int>();
            var outputRows = new List<PortfolioOutputRow>(rows.Count);

            // Map each native ID back to the caller's key.
            foreach (var row in rows)
            {
                // An output id must parse as an invariant-culture integer and must be one of the
                // ids issued for this call; anything else fails the whole run rather than being
                // dropped.
                if (!int.TryParse(row.ItemId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeId) ||
                    !originalIds.TryGetValue(nativeId, out var originalId))
                    throw new InvalidOperationException($"Portfolio returned an unknown native item ID '{row.ItemId}'.");
                // Each native id may appear at most once in the output, so every caller key is
                // restored no more than once.
                if (!seenNativeIds.Add(nativeId))
                    throw new InvalidOperationException($"Portfolio returned duplicate native item ID '{row.ItemId}'.");

                // The with expression copies the output record and changes only ItemId, leaving
                // every engine-computed field as returned.
                outputRows.Add(row with { ItemId = originalId });
            }

            // The elapsed time covers key mapping, file writes, the process run and parsing, but
            // not the final report build.
            sw.Stop();
            var report = BuildReport(outputRows, parameters, sw.ElapsedMilliseconds);
            return new PortfolioResult(outputRows, report);
        }
        finally
        {
            TryDelete(inputPath);
            TryDelete(paramsPath);
            TryDelete(resultsPath);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    // ---------- Input table ----------

    private static int[] NativeItemIds(IReadOnlyList<PortfolioInputRow> input)
    {
        // First pass: a key keeps its own integer value only if it is exactly the canonical
        // invariant text of that integer. "7" becomes 7, while "007" or "+7" parse to 7 but fail
        // the round-trip check and are left for the fallback pass.
        var assigned = new int?[input.Count];
        var used = new HashSet<int>();

        for (var i = 0; i < input.Count; i++)
        {
            var id = input[i].ItemId;
            if (int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integerId) && integerId.ToString(CultureInfo.InvariantCulture) == id)
            {
                assigned[i] = integerId;
                used.Add(integerId);
            }
        }

        // Second pass: each unassigned key takes the smallest counter value not already used,
        // starting at 1. For keys "3", "x", "1", "y", the first pass claims 3 and 1, so "x" gets 2
        // and "y" skips 3 and gets 4.
        var nextFallback = 1;
        for (var i = 0; i < assigned.Length; i++)
        {
            if (assigned[i] is not null)
                continue;

            // Preserve integer inputs, avoid generated collisions, and keep
            // non-numeric labels out of the engine altogether.
            while (used.Contains(nextFallback))
                checked { nextFallback++; }
            assigned[i] = nextFallback;
            used.Add(nextFallback);
        }

        // Every slot is filled by one of the two passes, so the null-forgiving Value cannot meet a
        // null. The ids are unique because distinct canonical strings map to distinct integers and
        // fallbacks skip used values.
        return assigned.Select(id => id!.Value).ToArray();
    }

    private static void WriteInputTable(IReadOnlyList<PortfolioInputRow> input, IReadOnlyList<int> nativeIds, string path)
    {
        // The input table is named "rSchema"; the cell values added below follow this column
        // order.
        using var dt = new DataTable("rSchema");
        dt.Columns.Add("ItemId",         typeof(string));
        dt.Columns.Add("Cost",           typeof(double));
        dt.Columns.Add("Benefit",        typeof(double));
        dt.Columns.Add("Prioritization", typeof(double));
        dt.Columns.Add("BudgetCode",     typeof(string));

        for (var i = 0; i < input.Count; i++)
        {
            var row = input[i];
            // The ItemId cell holds the native id as invariant text, never the caller's key.
            dt.Rows.Add(
                nativeIds[i].ToString(CultureInfo.InvariantCulture),
                row.Cost,
                row.Benefit,
                row.Prioritization,
                row.BudgetCode);
        }

        if (File.Exists(path)) File.Delete(path);
        var settings = new XmlWriterSettings { Indent = false };
        using var xw = XmlWriter.Create(path, settings);
        // WriteSchema embeds the column definitions alongside the rows, so the column types travel
        // with the data.
        dt.WriteXml(xw, XmlWriteMode.WriteSchema);
    }

    // ---------- Parameters → params.txt ----------
    //
    // Field layout:
    //
    //   ItemId ;;;;; Benefit ;;;;; BudgetCode ;;;;; Cost ;;;;; OverallBudget ;;;;;
    //   4 × Guid ;;;;; PortfolioName ;;;;; PortfolioName ;;;;; BenefitUnits ;;;;;
    //   CostUnits ;;;;; OptimizeCost ;;;;; OptimizeBenefit ;;;;; OptimizeCostBenefit ;;;;;
    //   OptimizePrioritization ;;;;; OptimizePrioritizationCost ;;;;; OptimizeUp ;;;;;
    //   [Prioritization]

    private static string BuildParamsLine(PortfolioParameters p)
    {
        // Every field, including the last, is followed by the five-semicolon separator.
        var sb = new StringBuilder();
        sb.Append("ItemId").Append(";;;;;");
        sb.Append("Benefit").Append(";;;;;");
        sb.Append("BudgetCode").Append(";;;;;");
        sb.Append("Cost").Append(";;;;;");
        // The "R" format with invariant culture writes the budget with a dot decimal separator and
        // enough digits to read back the same double.
        sb.Append(p.OverallBudget.ToString("R", CultureInfo.InvariantCulture)).Append(";;;;;");
        for (var i = 0; i < 4; i++)
            sb.Append(Guid.NewGuid()).Append(";;;;;");
        sb.Append(p.PortfolioName).Append(";;;;;");
        sb.Append(p.PortfolioName).Append(";;;;;");
        sb.Append(p.BenefitUnits).Append(";;;;;");
        sb.Append(p.CostUnits).Append(";;;;;");
        // Append(bool) writes "True" or "False". At most one of these five strategy flags is true,
        // since each compares Strategy against a different value.
        sb.Append(p.Strategy == PortfolioStrategy.Cost).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.Benefit).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.CostBenefit).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.Prioritization).Append(";;;;;");
        sb.Append(p.Strategy == PortfolioStrategy.PrioritizationCost).Append(";;;;;");
        sb.Append(p.Direction == PortfolioDirection.Up).Append(";;;;;");

        // The extra "Prioritization" field is added only for the two prioritization strategies;
        // the other strategies end after the direction flag.
        if (p.Strategy is PortfolioStrategy.Prioritization or PortfolioStrategy.PrioritizationCost)
            sb.Append("Prioritization").Append(";;;;;");

        return sb.ToString();
    }

    // ---------- Output parsing ----------

    private static List<PortfolioOutputRow> ParseResultsTable(string xml)
    {
        var rows = new List<PortfolioOutputRow>();
        using var dt = new DataTable();
        using (var sr = new StringReader(xml))
        {
            // A parse failure is rethrown with the original exception kept as the inner exception.
            try { dt.ReadXml(sr); }
            catch (Exception ex) { throw new InvalidOperationException("Failed to parse Results table from results.txt", ex); }
        }

        foreach (DataRow r in dt.Rows)
        {
            // Missing or null columns do not throw. Text fields fall back to an empty string and
            // numeric fields to 0, so an absent ItemId surfaces later as an unknown native id.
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

    /// <summary>
    /// These helpers return null or 0 when the column is absent or the cell is DBNull. Invariant
    /// culture means text such as "1.5" converts the same way under any thread culture.
    /// </summary>
    private static string? ColumnAsString(DataRow r, string col) => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToString(r[col]) : null;
    private static double ColumnAsDouble(DataRow r, string col) => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDouble(r[col], CultureInfo.InvariantCulture) : 0;
    private static int ColumnAsInt(DataRow r, string col) => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToInt32(r[col], CultureInfo.InvariantCulture) : 0;

    // ---------- Report ----------

    private static PortfolioReport BuildReport(IReadOnlyList<PortfolioOutputRow> rows, PortfolioParameters p, long elapsedMs)
    {
        // Rows whose InPortfolioSort equals 1 count as selected; every other row still counts
        // toward RowsConsidered.
        var inPortfolio = rows.Where(r => r.InPortfolioSort == 1).ToList();

        var totalCost    = inPortfolio.Sum(r => r.Cost);
        var totalBenefit = inPortfolio.Sum(r => r.Benefit);
        var budget       = p.OverallBudget;
        // Budget left is clamped at zero. A budget of 100 with 120 spent reports 0 rather than
        // -20.
        var under        = Math.Max(0, budget - totalCost);

        // The engine doesn't emit overall cost/benefit-by-budget figures,
        // so those are reported as zero.
        return new PortfolioReport(
            TotalSpent: totalCost,
            TotalBudget: budget,
            BudgetLeft: under,
            LeftSiloA: 0,
            LeftSiloB: 0,
            LeftSiloC: 0,
            SelectedCount: inPortfolio.Count,
            Efficacy: totalCost > 0 ? totalBenefit / totalCost : 0,
            RowsConsidered: rows.Count,
            ProcessingTimeMs: elapsedMs);
    }
}
