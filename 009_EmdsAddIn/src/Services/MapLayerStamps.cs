/*
 * Holds the metadata keys and role values stamped on map layers so that layers and groups can be
 * matched back to their study, analysis, task, source table and result.
 */
namespace Emds.AddIn.Services;

public static class MapLayerStamps
{
    public const string StudyId = "emds/assessment_id";
    public const string AnalysisId = "emds/analysis_id";
    public const string TaskId = "emds/workflow_step_id";
    public const string SourceTableName = "emds/source_table_name";
    public const string LayerRole = "emds/layer_role";
    public const string TopicName = "emds/topic_name";
    public const string GroupRole = "emds/group_role";
    public const string ResultId = "emds/result_id";
    public const string StudyRole = "study";
    public const string AnalysisRole = "analysis";
    public const string ScenariosRole = "scenarios";
    public const string TaskRole = "task";

    /// <summary>
    /// Example: "  CDP " becomes "cdp_result", and a blank engine kind becomes "engine_result".
    /// </summary>
    public static string ResultRole(string engineKind)
    {
        var normalized = string.IsNullOrWhiteSpace(engineKind) ? "engine" : engineKind.Trim().ToLowerInvariant();
        return normalized + "_result";
    }
}
