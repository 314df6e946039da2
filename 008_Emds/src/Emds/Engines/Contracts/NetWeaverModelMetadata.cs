namespace Emds.Engines.Contracts;

/// <summary>
/// Carrier type holding the parsed netWeaver model nested classes the BN side
/// produces and the ZALLEVEX side consumes (EngineHost owns the BN binary; ZallevexRunner
/// needs the model definition to seed the result tree). Lives in Emds.Engines.Contracts
/// because Emds.ZALLEVEX does not reference Emds.Business and therefore cannot see
/// Emds.NetWeaver.NetweaverClass directly.
///
/// Field shape mirrors netWeaver's nested class structure:
///   - InputVariables : EMDS_v1.Value_Weight_Inputs[] (Name + IsIgnored)
///   - Topics         : EMDS_v1.Topics[]              (Alt.Value_Paths[].Weight_Inputs[].Name → ExpectedField)
///   - TopicTree      : EMDS_v1.topic_Tree[]          (Topic + Source_file → TopicParents)
///   - SummaryTopics  : EMDS_v1.SummaryTopics[]       (optional, may be empty)
/// </summary>
public sealed record NetWeaverModelMetadata(
    IReadOnlyList<NetWeaverInputVariable> InputVariables,
    IReadOnlyList<NetWeaverTopic> Topics,
    IReadOnlyList<NetWeaverTopicNode> TopicTree,
    IReadOnlyList<NetWeaverSummaryTopic> SummaryTopics = null,
    string ModelName = null,
    string SchemaVersion = "6");

/// <summary>
/// One input variable of a parsed netWeaver model. Only the name is required: leaving out the rest
/// gives a variable that is not ignored and has a null ExpectedField, so consumers must handle null
/// there.
/// </summary>
public sealed record NetWeaverInputVariable(
    string Name,
    bool IsIgnored = false,
    string ExpectedField = null);
