using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Emds.Engines.Contracts;
using Emds.Engines.Models.Portfolio;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;

namespace Emds.Engines;

/// <summary>
/// Production <see cref="IWorkflowTaskRunner"/> that routes each StepTask to the
/// correct engine adapter based on the <c>engine_type</c> field in <c>Config</c>.
///
/// Expected Config keys:
///   engine_type      — "ZALLEVEX" | "CDP" | "NetWeaver" | "Portfolio" | "SMILE"
///   model_path       — absolute path to the engine model file
///   output_column_prefix — optional prefix for every output column (default "")
///   input_table_json — optional serialized DataTable (when step needs scored input)
///
/// The runner reads the input DataTable from <c>input_table_json</c> (an empty table
/// when absent or blank, an error when unreadable), dispatches to the engine adapter, and returns the
/// adapter's result, or null for an unknown engine type.
/// </summary>
public sealed class EngineRoutingTaskRunner : IWorkflowTaskRunner
{
    private readonly ICdpEngine _cdp;
    private readonly INetWeaverEngine _netWeaver;
    private readonly IZallevexEngine _zallevex;
    private readonly IPortfolioEngine _portfolio;
    private readonly ISmileEngine _smile;

    public EngineRoutingTaskRunner(
        ICdpEngine cdp,
        INetWeaverEngine netWeaver,
        IZallevexEngine zallevex,
        IPortfolioEngine portfolio,
        ISmileEngine smile)
    {
        _cdp = cdp;
        _netWeaver = netWeaver;
        _zallevex = zallevex;
        _portfolio = portfolio;
        _smile = smile;
    }

    public async Task<object?> RunTaskAsync(
        WorkflowDefinitionStep step,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken ct)
    {
        // Matching ignores case and surrounding spaces, so " zallevex " routes like "ZALLEVEX"; a missing or
        // unrecognised engine_type falls through to null rather than throwing.
        var engineType = (ConfigString(step, "engine_type") ?? string.Empty).Trim().ToUpperInvariant();
        var modelPath = ConfigString(step, "model_path") ?? string.Empty;

        var inputTableJson = ConfigString(step, "input_table_json");
        // A blank key yields an empty table, like an absent one; an unreadable one throws, so a
        // bad input_table_json never reaches the engine as zero rows.
        var inputTable = string.IsNullOrWhiteSpace(inputTableJson)
            ? new DataTable()
            : DeserializeDataTable(inputTableJson);

        return engineType switch
        {
            "CDP" => await RunCdpAsync(step, modelPath, inputTable, ct),
            "NETWEAVER" => await RunNetWeaverAsync(step, modelPath, inputTable, ct),
            "ZALLEVEX" => await RunZallevexAsync(step, modelPath, inputTable, ct),
            "PORTFOLIO" => await RunPortfolioAsync(step, inputTable, ct),
            "SMILE" => await RunSmileAsync(modelPath, inputTable, ct),
            _ => null,
        };
    }

    // ── Engine-specific config readers ──────────────────────────────

    private async Task<object?> RunCdpAsync(
        WorkflowDefinitionStep step, string modelPath, DataTable input, CancellationToken ct)
    {
        var mappings = ReadStringDictionary(step, "field_mappings");
        var primaryKey = ConfigString(step, "primary_key");
        var displayField = ConfigString(step, "display_field");
        var prefix = ConfigString(step, "output_column_prefix") ?? string.Empty;

        // primary_key and display_field are passed on even when absent, so the CDP adapter
        // receives null for any key the step leaves out.
        return await _cdp.RunAsync(modelPath, input, mappings, primaryKey!, displayField!, prefix, ct);
    }

    private async Task<object?> RunNetWeaverAsync(
        WorkflowDefinitionStep step, string modelPath, DataTable input, CancellationToken ct)
    {
        var topics = ReadStringList(step, "selected_topics");
        var mappings = ReadStringDictionary(step, "field_mappings");
        var prefix = ConfigString(step, "output_column_prefix") ?? string.Empty;

        return await _netWeaver.RunAsync(modelPath, input, topics, mappings, prefix, ct);
    }

    private async Task<object?> RunZallevexAsync(
        WorkflowDefinitionStep step, string modelPath, DataTable input, CancellationToken ct)
    {
        var mappingLines = ReadStringList(step, "mapping_lines");

        return await _zallevex.RunAsync(modelPath, input, mappingLines, ct);
    }

    private async Task<object?> RunPortfolioAsync(
        WorkflowDefinitionStep step, DataTable input, CancellationToken ct)
    {
        // Unlike the other engines, Portfolio refuses to run without its parameters; both a
        // missing key and an empty string throw here.
        var paramsJson = ConfigString(step, "portfolio_parameters");
        if (string.IsNullOrEmpty(paramsJson))
        {
            throw new InvalidOperationException("Portfolio step missing 'portfolio_parameters' config.");
        }

        var p = ReadPortfolioParameters(paramsJson);

        // The rows are read from the parameters' fields, and the results are joined back onto the
        // input rows in their order, so the output is a table of the input's rows.
        var result = await _portfolio.RunAsync(PortfolioTableProjection.ReadRows(input, p), p, ct);
        var output = PortfolioTableProjection.JoinOutput(input, result.Rows, PortfolioTableProjection.UniqueColumn(input, p),
            ConfigString(step, "output_column_prefix") ?? string.Empty);
        return new PortfolioTaskOutput(result, output);
    }

    /// <summary>
    /// The parameters as the add-in stores them: its setup writes single properties
    /// (<c>CostField</c>, <c>OverallBudget</c>) into a JSON object, so a missing <c>Direction</c>
    /// takes Down (the portfolio's default) and a direction or strategy written as text is parsed
    /// (<see cref="PortfolioStrategyExtensions.ParseDirection"/>, <see cref="PortfolioStrategyExtensions.ParseStrategy"/>)
    /// into the numeric value <see cref="PortfolioParameters"/> reads.
    /// </summary>
    internal static PortfolioParameters ReadPortfolioParameters(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject node)
            throw new InvalidOperationException("Portfolio parameters JSON could not be parsed.");
        node["Direction"] = node["Direction"] switch
        {
            null => (int)PortfolioDirection.Down,
            JsonValue text when text.TryGetValue<string>(out var direction) => (int)PortfolioStrategyExtensions.ParseDirection(direction),
            var value => value.DeepClone(),
        };
        if (node["Strategy"] is JsonValue named && named.TryGetValue<string>(out var strategy))
            node["Strategy"] = (int)PortfolioStrategyExtensions.ParseStrategy(strategy);
        return node.Deserialize<PortfolioParameters>()
            ?? throw new InvalidOperationException("Portfolio parameters JSON could not be parsed.");
    }

    private async Task<object?> RunSmileAsync(
        string modelPath, DataTable input, CancellationToken ct)
    {
        return await _smile.RunAsync(modelPath, input, ct);
    }

    // ── Config readers ──────────────────────────────────────────────

    private static string? ConfigString(WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw))
        {
            return null;
        }

        // JSON strings are unwrapped so the value carries no quotes; any other JSON kind or object
        // falls back to ToString, so a number arrives as its text.
        return raw is JsonElement { ValueKind: JsonValueKind.String } el
            ? el.GetString()
            : raw?.ToString();
    }

    private static IReadOnlyDictionary<string, string> ReadStringDictionary(
        WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw))
        {
            return new Dictionary<string, string>();
        }

        // An already typed dictionary is returned as is, not copied.
        if (raw is IReadOnlyDictionary<string, string> typed)
        {
            return typed;
        }

        if (raw is JsonElement { ValueKind: JsonValueKind.Object } el)
        {
            var dict = new Dictionary<string, string>();
            foreach (var prop in el.EnumerateObject())
            {
                // Non-string JSON values keep their raw JSON text, e.g. 5 becomes "5" and true
                // becomes "true"; a later duplicate property name overwrites an earlier one.
                dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? string.Empty
                    : prop.Value.ToString();
            }

            return dict;
        }

        return new Dictionary<string, string>();
    }

    private static IReadOnlyList<string> ReadStringList(
        WorkflowDefinitionStep step, string key)
    {
        if (!step.Config.TryGetValue(key, out var raw))
        {
            return Array.Empty<string>();
        }

        if (raw is IReadOnlyList<string> typed)
        {
            return typed;
        }

        if (raw is JsonElement { ValueKind: JsonValueKind.Array } el)
        {
            // Blank entries are dropped, so ["a", "", "b"] yields two items; a non-string element
            // makes GetString throw.
            return el.EnumerateArray().Select(e => e.GetString() ?? string.Empty)
                .Where(s => s.Length > 0)
                .ToList();
        }

        return Array.Empty<string>();
    }

    private static DataTable DeserializeDataTable(string xml)
    {
        try
        {
            using var reader = new StringReader(xml);
            var dt = new DataTable();
            // Despite the key's name, the content is parsed as DataTable XML, not JSON.
            dt.ReadXml(reader);
            return dt;
        }
        catch (Exception ex)
        {
            // A parse failure stops the step rather than running the engine on an empty table.
            throw new InvalidOperationException("input_table_json could not be read as DataTable XML: " + ex.Message, ex);
        }
    }
}
