/*
 * Holds one activity record: its kind, summary, UTC creation time, product and version strings,
 * optional identifiers of the items it concerns, and optional before/after JSON, plus the kind
 * constants and a helper that caps JSON length.
 */
namespace Emds.Core.Domain;

public class ActivityEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Payload schema version. Readers must tolerate values they do not know.</summary>
    public int ContractVersion { get; set; } = 1;
    public string Kind { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time when the object is constructed, not when it is stored.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Product { get; set; } = string.Empty;
    public string EmdsVersion { get; set; } = string.Empty;

    public Guid? WorkspaceId { get; set; }
    public Guid? StudyId { get; set; }
    public Guid? AnalysisId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? ResultId { get; set; }
    public Guid? RunId { get; set; }

    /// <summary>Redacted BEFORE this is assigned.</summary>
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }

    /// <summary>Opaque: a local Windows identity. It leaves this machine only as an explicitly
    /// requested export artifact.</summary>
    public string? CreatedBy { get; set; }
}

/// <summary>The closed <see cref="ActivityEvent.Kind"/> vocabulary.</summary>
public static class ActivityEventKinds
{
    public const string Created = "created";
    public const string Renamed = "renamed";
    public const string CommentsEdited = "comments_edited";
    public const string Archived = "archived";
    public const string Restored = "restored";
    public const string SettingsEdited = "settings_edited";
    public const string ResultRemoved = "result_removed";
    public const string OverlayRebuilt = "overlay_rebuilt";
    public const string ScenarioDuplicated = "scenario_duplicated";
    public const string AiDraftSaved = "ai_draft_saved";
    public const string Deleted = "deleted";

    /// <summary>
    /// 16 * 1024 = 16384, counted in string characters, not bytes.
    /// </summary>
    public const int MaximumJsonLength = 16 * 1024;

    /// <summary>
    /// Null or short input comes back unchanged; for example, a 20000-character string keeps its
    /// first 16384 characters plus the 10-character "…[clipped]" marker, so the result is 16394
    /// characters, longer than the limit.
    /// </summary>
    public static string? Clip(string? json) =>
        json is not null && json.Length > MaximumJsonLength
            ? json[..MaximumJsonLength] + "…[clipped]"
            : json;
}
