// Stand-in for the EMDS.API parameter types that the NetWeaver and SMILE engines take and return.
using System.Data;

namespace EMDS.API;

/// <summary>One binding between a model node and a table column.</summary>
public class EMDSParameter
{
    public string modelTopicName { get; init; }
    /// <summary>The data column the model expects for this node.</summary>
    public string modelDataLinkName { get; init; }
    public string ColumnName { get; set; }
    public bool IsInput { get; set; }
    public bool IsOutput { get; set; }
}

public class EMDSParameters : List<EMDSParameter>
{
}

/// <summary>The rows of one record, keyed by role (1101 input, 1105 output, 1106 data dissatisfaction ...).</summary>
public class DataRowDictionary : Dictionary<int, DataRow>
{
}
