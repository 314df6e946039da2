// Stand-in for the NetWeaver2.Engine runtime: loads a knowledge base (format in KnowledgeBase.cs),
// binds data columns to its variables and topics to output columns, and evaluates each record.
using System.Data;
using System.Globalization;
using System.IO.Compression;
using EMDS.API;

namespace NetWeaver2.Engine;

public class NetWeaverEngine
{
    /// <summary>RetrieveParameters kinds: the data variables, and the output topics.</summary>
    private const int InputParameters = 1001;
    private const int OutputTopics = 1006;

    private readonly List<(DSimpleVarNode Var, string Column)> _inputs = new();
    private readonly List<(DBossNode Topic, string Column)> _outputs = new();

    public NetWeaverEngine()
    {
    }

    /// <summary>Loads the deflated model file when it exists.</summary>
    public NetWeaverEngine(string modelPath)
    {
        if (!File.Exists(modelPath)) return;
        using var file = File.OpenRead(modelPath);
        using var inflated = new ZLibStream(file, CompressionMode.Decompress);
        KB.LoadKbFromStream(inflated, modelPath);
    }

    public DKnowledgeBase KB { get; } = new();

    public EMDSParameters RetrieveParameters(int kind)
    {
        var parameters = new EMDSParameters();
        if (kind == InputParameters)
            parameters.AddRange(KB.Vars.Select(v => new EMDSParameter
            {
                modelTopicName = v.Name, modelDataLinkName = v.DbLink.fieldname, ColumnName = v.DbLink.fieldname, IsInput = true,
            }));
        else if (kind == OutputTopics)
            parameters.AddRange(KB.Topics.Select(t => new EMDSParameter { modelTopicName = t.Name, ColumnName = t.Name, IsOutput = true }));
        return parameters;
    }

    /// <summary>False when a parameter names no variable (input) or no topic (output) of the model.</summary>
    public bool UpdateEMDSParameters(EMDSParameters parameters)
        => parameters.All(p => KB.GetNamedObject(p.modelTopicName) is var node
            && (p.IsInput ? node is DSimpleVarNode : node is not null and not DSimpleVarNode));

    public NWError InitDataBindings(EMDSParameters parameters)
    {
        _inputs.Clear();
        _outputs.Clear();
        foreach (var p in parameters)
        {
            var node = KB.GetNamedObject(p.modelTopicName);
            if (node is null || string.IsNullOrWhiteSpace(p.ColumnName))
                return new NWError { ErrorNumber = 1, ErrorDescription = $"Parameter '{p.modelTopicName}' has no node or no column." };
            if (p.IsInput && node is DSimpleVarNode variable) _inputs.Add((variable, p.ColumnName));
            if (p.IsOutput) _outputs.Add((node, p.ColumnName));
        }
        return null;
    }

    /// <summary>
    /// Reads the bound variables from the input row (1101), evaluates each bound topic into the
    /// output row (1105) and writes its data dissatisfaction — the share of the curves read whose
    /// variable had no value, times <paramref name="weight"/> — into the 1106 row.
    /// </summary>
    public NWError ProcessRow(DataRowDictionary rows, double weight)
    {
        if (!rows.TryGetValue(1101, out var input) || !rows.TryGetValue(1105, out var output))
            return new NWError { ErrorNumber = 2, ErrorDescription = "ProcessRow needs the input (1101) and output (1105) rows." };
        try
        {
            foreach (var variable in KB.Vars) variable.Current = double.NaN;
            foreach (var (variable, column) in _inputs) variable.Current = ReadNumber(input[column]);
            rows.TryGetValue(1106, out var dissatisfaction);
            foreach (var (topic, column) in _outputs)
            {
                KB.CurvesRead = KB.CurvesMissing = 0;
                output[column] = topic.Evaluate();
                if (dissatisfaction is not null && dissatisfaction.Table.Columns.Contains(column))
                    dissatisfaction[column] = KB.CurvesRead == 0 ? 0 : weight * KB.CurvesMissing / KB.CurvesRead;
            }
            return null;
        }
        catch (ArgumentException ex)
        {
            return new NWError { ErrorNumber = 3, ErrorDescription = ex.Message };
        }
    }

    private static double ReadNumber(object value)
    {
        if (value is string text)
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN;
        try { return value is DBNull ? double.NaN : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException) { return double.NaN; }
    }
}
