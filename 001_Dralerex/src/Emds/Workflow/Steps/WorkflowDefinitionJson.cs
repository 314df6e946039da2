using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emds.Workflow.Steps;

/// <summary>
/// Factory + JSON (de)serialization for <see cref="WorkflowDefinitionPayload"/>.
///
/// Wire-format invariants:
///   - snake_case JSON property names (from <see cref="JsonPropertyNameAttribute"/>).
///   - <c>null</c> values permitted (TS <c>string | null</c> etc.) and round-trip.
///   - <c>children</c> / <c>else_children</c> are never omitted; they default
///     to empty lists rather than <c>null</c>, so the executor can iterate
///     without null checks.
///   - <c>step_type</c> keeps the wire string (e.g. <c>"task"</c>, <c>"for_loop"</c>);
///     the executor converts to an enum on demand.
/// </summary>
public static class WorkflowDefinitionJson
{
    /// <summary>
    /// Every property carries JsonPropertyName, and explicit names take precedence over the naming
    /// policy, so renaming a C# property does not change the wire name.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,   // not used; we set attributes explicitly
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string Serialize(WorkflowDefinitionPayload payload) =>
        JsonSerializer.Serialize(payload, Options);

    /// <summary>
    /// The null-forgiving operator hides that the JSON literal "null" deserializes to null; callers
    /// then get a null reference despite the non-nullable return type.
    /// </summary>
    public static WorkflowDefinitionPayload Deserialize(string json) =>
        JsonSerializer.Deserialize<WorkflowDefinitionPayload>(json, Options)!;

    public static string SerializeStep(WorkflowDefinitionStep step) =>
        JsonSerializer.Serialize(step, Options);

    public static WorkflowDefinitionStep DeserializeStep(string json) =>
        JsonSerializer.Deserialize<WorkflowDefinitionStep>(json, Options)!;
}

/// <summary>
/// A single node in a workflow definition. Recursive; <see cref="Children"/>
/// and <see cref="ElseChildren"/> hold inner steps used by composite types
/// (FOR_LOOP, IF_ELSE, TRY_CATCH).
/// </summary>
public sealed class WorkflowDefinitionStep
{
    /// <summary>
    /// A fresh GUID is generated per construction, so a step read from JSON without an "id" gets a
    /// new one each time it is loaded.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Kept as the wire string; an unrecognized value only fails when DispatchAsync converts it,
    /// not at deserialization.
    /// </summary>
    [JsonPropertyName("step_type")]
    public string StepType { get; set; } = "task";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When true, a failure in this step is recorded as a warning and the sibling steps keep
    /// running.
    /// </summary>
    [JsonPropertyName("continue_on_error")]
    public bool ContinueOnError { get; set; } = false;

    /// <summary>Arbitrary config map. Keys depend on <see cref="StepType"/>; validated by the executor.</summary>
    [JsonPropertyName("config")]
    public Dictionary<string, object?> Config { get; set; } = new();

    /// <summary>
    /// Used as the loop body for for_loop, the true branch for if_else, the protected body for
    /// try_catch, and follow-up steps for task.
    /// </summary>
    [JsonPropertyName("children")]
    public System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> Children { get; set; } = new();

    /// <summary>
    /// Used as the false branch for if_else and the handler for try_catch; other step types ignore
    /// it.
    /// </summary>
    [JsonPropertyName("else_children")]
    public System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> ElseChildren { get; set; } = new();
}

/// <summary>Top-level workflow definition payload.</summary>
public sealed class WorkflowDefinitionPayload
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Run in order at depth 0 by the executor.
    /// </summary>
    [JsonPropertyName("steps")]
    public System.Collections.ObjectModel.ObservableCollection<WorkflowDefinitionStep> Steps { get; set; } = new();

    /// <summary>Workflow inputs (variables) — initial values visible to all steps via <c>{{ var }}</c>.</summary>
    [JsonPropertyName("inputs")]
    public Dictionary<string, object?> Inputs { get; set; } = new();
}
