using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;
using Emds.Data.Services;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// VM for the Create Study Area wizard. The wizard collects a study name and
/// per-layer roles; on Create it builds a <see cref="StudyCreationRequest"/>
/// and calls <see cref="IStudyCreationService.CreateAsync"/>.
/// </summary>
public sealed class CreateStudyAreaViewModel : ViewModelBase
{
    private readonly IStudyCreationService _service;

    public CreateStudyAreaViewModel(IStudyCreationService service)
    {
        _service = service;
    }

    /// <summary>
    /// Pre-set by the entry point that launches the wizard from a workspace
    /// context (top-bar dropdown → New Study Area advanced options). When
    /// non-Empty, the wizard adds the new study's layers to that workspace's
    /// registry instead of starting a fresh one. Defaults to Guid.Empty so
    /// the wizard's normal Step 1 flow runs.
    /// </summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// Paired with <see cref="WorkspaceId"/>; carries the workspace's file
    /// geodatabase path so <c>CreateStudyAreaApplyService</c> can resolve
    /// source layer paths without re-querying the workspace.
    /// </summary>
    public string? WorkspaceFgdbPath { get; set; }

    /// <summary>
    /// Paired with <see cref="WorkspaceId"/>; the workspace's containing folder.
    /// </summary>
    public string? WorkspaceFolder { get; set; }

    private string _name = string.Empty;
    /// <summary>
    /// User-supplied study name. Trimmed at build time; whitespace-only is
    /// treated as empty for validation.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            // Dependents are re-raised only when SetField returns true, so assigning the same name
            // again notifies nothing.
            if (SetField(ref _name, value, nameof(Name)))
            {
                OnPropertyChanged(nameof(CanFinish));
                // With Name "North Fork" and no overrides, EffectiveOverlayName is
                // "North_Fork__Overlay", but EffectiveOutputLayerName keeps the space: "North
                // Fork__Overlay".
                OnPropertyChanged(nameof(EffectiveOverlayName));
                OnPropertyChanged(nameof(EffectiveOutputLayerName));
                OnPropertyChanged(nameof(OverlayOptionsSummary));
                // CanFinish and ValidationSummary both test for a blank name, so they must refresh
                // on every name edit.
                OnPropertyChanged(nameof(ValidationSummary));
            }
        }
    }

    private string? _description;
    /// <summary>
    /// Optional free-text description for the study area, stored in the
    /// managed table's <c>Descr</c> field.
    /// </summary>
    public string? Description
    {
        get => _description;
        set => SetField(ref _description, value, nameof(Description));
    }

    private string? _descriptionHtml;
    /// <summary>
    /// HTML form of <see cref="Description"/>, set by the per-row RichTextBox
    /// when the user clicks OK. Stored in the managed table's <c>Descr_1</c>
    /// field. Null/empty when Description is empty.
    /// </summary>
    public string? DescriptionHtml
    {
        get => _descriptionHtml;
        set => SetField(ref _descriptionHtml, value, nameof(DescriptionHtml));
    }

    /// <summary>
    /// Optional override for the subject/target feature class name. If empty,
    /// <see cref="EffectiveOutputLayerName"/> falls back to
    /// <c>&lt;name&gt;__Overlay</c>.
    /// </summary>
    public string? OutputLayerName { get; set; }
    /// <summary>
    /// Optional name for the reference/selector intersection feature class.
    /// Null/empty falls back to <c>ReferenceMap</c>. Ignored for raster kind.
    /// </summary>
    public string? ReferenceLayerName { get; set; }

    /// <summary>
    /// Optional override for the overlay feature class name. If empty, falls
    /// back to <c>&lt;name&gt;__Overlay</c>.
    /// </summary>
    public string? OverlayName { get; set; }

    /// <summary>
    /// When non-null, the wizard hides the per-row Vector/Raster kind radios
    /// and forces every layer row to this kind. Used by per-kind launch
    /// entry points in the top-bar workspace dropdown. Caller is responsible
    /// for filtering the loaded layers via
    /// <see cref="IStudyCreationService.ListLayersWithAvailabilityAsync"/>.
    /// Null = mixed allowed (existing launch path semantics).
    /// </summary>
    public LayerDataKind? ForcedDataKind { get; set; }

    /// <inheritdoc cref="OverlayName"/>
    public string EffectiveOverlayName =>
        string.IsNullOrWhiteSpace(OverlayName)
            ? (string.IsNullOrWhiteSpace(Name) ? "Overlay" : $"{Name.Trim().Replace(" ", "_")}__Overlay")
            : OverlayName!.Trim();

    /// <summary>Friendlier name for the regular study area output layer.</summary>
    public string EffectiveOutputLayerName =>
        string.IsNullOrWhiteSpace(OutputLayerName)
            ? (string.IsNullOrWhiteSpace(Name) ? "Study Area" : $"{Name.Trim()}__Overlay")
            : OutputLayerName!;

    private bool _simplifyPolygons;
    /// <summary>
    /// Toggles whether the post-overlay polygon features are simplified to
    /// dissolve interior edges between neighbors with identical attribute
    /// values. Drives the <c>SIMPLIFY_POLYGONS</c> flag on the Intersect
    /// tool — the same flag SimplifyPolygons.py used in the standalone
    /// tool path. Default off to preserve the wizard's prior output.
    /// </summary>
    public bool SimplifyPolygons
    {
        get => _simplifyPolygons;
        set
        {
            // Only the vector wording of OverlayOptionsSummary shows this flag, but it is
            // re-raised for both kinds.
            if (SetField(ref _simplifyPolygons, value, nameof(SimplifyPolygons)))
                OnPropertyChanged(nameof(OverlayOptionsSummary));
        }
    }

    private bool _displayBorders;
    /// <summary>
    /// Toggles whether the post-overlay subject polygons are passed through
    /// <c>Aggregate Polygons</c> with a 1-meter minimum hole size, which
    /// dissolves interior boundaries between intersected slivers that share
    /// identical attribute combination — producing cleaner borders in the
    /// final overlay. Default off.
    /// </summary>
    public bool DisplayBorders
    {
        get => _displayBorders;
        set
        {
            if (SetField(ref _displayBorders, value, nameof(DisplayBorders)))
                OnPropertyChanged(nameof(OverlayOptionsSummary));
        }
    }

    /// <summary>
    /// Candidate layers for raster alignment: any raster layer the user
    /// marked as Include-as-target or Include-layer. Empty when no raster
    /// layer qualifies.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> RasterSnapToOptions =>
        Layers.Where(l => l.IsRaster && (l.Role == LayerRole.IncludeAsTarget
                                      || l.Role == LayerRole.IncludeInAssessment))
              .Select(l => l.LayerName)
              .ToList();

    private string? _rasterSnapToLayer;
    /// <summary>
    /// User-chosen raster layer name that the combined grid snaps to. Null
    /// falls back to the target layer.
    /// </summary>
    public string? RasterSnapToLayer
    {
        // The backing field stays null until the user picks a layer, so the fallback follows
        // whichever row is the target at read time. It yields null when no layer is the target.
        // Assigning null restores the fallback.
        get => _rasterSnapToLayer
            ?? Layers.FirstOrDefault(l => l.Role == LayerRole.IncludeAsTarget)?.LayerName;
        set => SetField(ref _rasterSnapToLayer, value, nameof(RasterSnapToLayer));
    }

    /// <summary>Resampling method options surfaced in the wizard's Step 4 ComboBox.</summary>
    public System.Collections.Generic.IReadOnlyList<string> RasterResamplingOptions { get; } =
        new[] { "NEAREST", "BILINEAR", "CUBIC", "MAJORITY" };

    /// <summary>Extent-mode options surfaced in the wizard's Step 4 ComboBox.</summary>
    public System.Collections.Generic.IReadOnlyList<string> RasterExtentOptions { get; } =
        new[] { "Snap raster", "Union of inputs", "Intersection of inputs" };

    /// <summary>
    /// The string must match an entry in RasterResamplingOptions, or the ComboBox shows no
    /// selection.
    /// </summary>
    private string _rasterResampling = "NEAREST";
    /// <summary>Bound to the resampling ComboBox. Defaults to NEAREST.</summary>
    public string RasterResampling
    {
        get => _rasterResampling;
        set => SetField(ref _rasterResampling, value, nameof(RasterResampling));
    }

    /// <summary>
    /// The string must match an entry in RasterExtentOptions, or the ComboBox shows no selection.
    /// </summary>
    private string _rasterExtentMode = "Snap raster";
    /// <summary>Bound to the extent-mode ComboBox. Defaults to "Snap raster".</summary>
    public string RasterExtentMode
    {
        get => _rasterExtentMode;
        set => SetField(ref _rasterExtentMode, value, nameof(RasterExtentMode));
    }

    /// <summary>
    /// It is kept as text so partial input can stay in the box. BuildRequest trims it and sends
    /// whitespace-only as null.
    /// </summary>
    private string? _rasterCellSize;
    /// <summary>
    /// Optional cell-size override; empty/null means "inherit from snap
    /// raster". When populated, the wizard's Step 4 requires it be a
    /// positive number.
    /// </summary>
    public string? RasterCellSize
    {
        get => _rasterCellSize;
        set => SetField(ref _rasterCellSize, value, nameof(RasterCellSize));
    }

    /// <summary>Object IDs of the target features the user selected, if any.</summary>
    public System.Collections.Generic.IReadOnlyList<int> SelectedFeatureIds { get; set; } = System.Array.Empty<int>();

    /// <summary>Number of target features the user selected; 0 means all.</summary>
    public int SelectedFeatureCount { get; set; }

    /// <summary>
    /// All layers visible inside the currently active main GDB, annotated
    /// with their workspace-availability status. Populated by the wizard
    /// launch path.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<StudyLayerRow> Layers { get; } = new();

    /// <summary>
    /// Per-layer pill options shown in the wizard's Layers table. Vector studies
    /// use Target/Include/Selector/Selector+Data; raster studies use Target/Include.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LayerRoleOption> RoleOptions { get; } = new[]
    {
        new LayerRoleOption(LayerRole.DoNotInclude,
            "Not selected",
            "Skip this layer entirely. It will not contribute to the overlay or appear in results."),
        new LayerRoleOption(LayerRole.IncludeInAssessment,
            "Include in the assessment",
            "Add this layer's attributes to the assessment output. The overlay carries this layer's columns through to the result feature class."),
        new LayerRoleOption(LayerRole.IncludeAsTarget,
            "Include as target",
            "The layer that defines the study area. Required — exactly one. Features from this layer become the subject of the analysis."),
        new LayerRoleOption(LayerRole.Selector,
            "Use as selector",
            "Filter the analysis to Target features that overlap this layer. The selector's attributes are NOT carried into the result."),
        new LayerRoleOption(LayerRole.SelectorWithData,
            "Include as selector with data",
            "Same as Selector, but also carry this layer's attribute columns through to the result. Use when you need both filtering and the selector's data downstream."),
        new LayerRoleOption(LayerRole.SpatialMarker,
            "Use as spatial marker",
            "Tag Target features that touch this layer without filtering them out. Marker columns appear in the result as flags."),
    };

    /// <summary>
    /// Raster-study role options. No Selector / SelectorWithData — comparator
    /// rules carry raster aggregation logic, not feature-filtering. Spatial
    /// markers are displayed with the study area but stay out of the
    /// raster Combine analysis.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LayerRoleOption> RasterRoleOptions { get; } = new[]
    {
        new LayerRoleOption(LayerRole.DoNotInclude,
            "Not selected",
            "Skip this raster entirely."),
        new LayerRoleOption(LayerRole.IncludeInAssessment,
            "Include in the assessment",
            "Carry this raster's value and raster-attribute-table fields into the combined raster output."),
        new LayerRoleOption(LayerRole.IncludeAsTarget,
            "Include as target",
            "The primary raster that defines the study-area grid. Required - exactly one."),
        new LayerRoleOption(LayerRole.SpatialMarker,
            "Use as spatial marker",
            "Display this layer with the study area, without using it in the raster Combine analysis."),
    };

    #region Live summaries / validation

    /// <summary>
    /// Number of layers currently assigned the Target role. Must be exactly 1
    /// before <see cref="CanFinish"/> turns true.
    /// </summary>
    public int TargetLayerCount => Layers.Count(l => l.Role == LayerRole.IncludeAsTarget);

    /// <summary>Number of layers currently assigned the Include role.</summary>
    public int IncludeLayerCount => Layers.Count(l => l.Role == LayerRole.IncludeInAssessment);

    /// <summary>Number of layers currently assigned Selector or Selector+Data.</summary>
    public int SelectorLayerCount =>
        Layers.Count(l => l.Role == LayerRole.Selector || l.Role == LayerRole.SelectorWithData);

    /// <summary>Number of layers currently assigned the Spatial-Marker role.</summary>
    public int SpatialMarkerLayerCount => Layers.Count(l => l.Role == LayerRole.SpatialMarker);

    /// <summary>
    /// Study's data kind. When <see cref="ForcedDataKind"/> is set (per-kind
    /// launch entry points), returns that forced value regardless of roles.
    /// Otherwise: any included, non-SpatialMarker raster row implies raster.
    /// Spatial-marker rows are intentionally ignored — a vector subject with
    /// raster markers is still a vector study.
    /// </summary>
    public LayerDataKind DataKind
    {
        get
        {
            // A forced kind wins even when the rows disagree. HasInvalidDataKindSelection reports
            // that mismatch, not this getter.
            if (ForcedDataKind is { } forced)
                return forced;
            // A raster row marked Selector also counts here, so it turns an unforced study raster.
            // A vector target with only raster markers stays Vector.
            return Layers.Any(l =>
                l.Role != LayerRole.DoNotInclude
             && l.Role != LayerRole.SpatialMarker
             && l.IsRaster)
                ? LayerDataKind.Raster
                : LayerDataKind.Vector;
        }
    }

    public bool IsRasterStudy => DataKind == LayerDataKind.Raster;

    /// <summary>Single-line summary of the current target layer name (or "(none)").</summary>
    public string TargetLayerSummary =>
        Layers.FirstOrDefault(l => l.Role == LayerRole.IncludeAsTarget)?.LayerName
        ?? "(none)";

    /// <summary>Comma-joined list of all layers assigned the Include role.</summary>
    public string IncludedLayersSummary =>
        JoinLayerNames(Layers.Where(l => l.Role == LayerRole.IncludeInAssessment));

    /// <summary>Comma-joined list of all layers assigned the Selector / Selector+Data role.</summary>
    public string SelectorLayersSummary =>
        JoinLayerNames(Layers.Where(l => l.Role == LayerRole.Selector
                                      || l.Role == LayerRole.SelectorWithData));

    /// <summary>Comma-joined list of all layers assigned the Spatial-Marker role.</summary>
    public string SpatialMarkerLayersSummary =>
        JoinLayerNames(Layers.Where(l => l.Role == LayerRole.SpatialMarker));

    /// <summary>
    /// Single-line "Selected features: …" string for the wizard's Auto/Selected
    /// step. Refreshes when the operational target picker mutates the count.
    /// </summary>
    public string SelectedFeaturesSummary
        => SelectedFeatureCount == 0
            ? "All target features"
            : $"{SelectedFeatureCount} selected feature{(SelectedFeatureCount == 1 ? string.Empty : "s")}";

    /// <summary>One-line summary of overlay-output flags for the Step 4 caption.</summary>
    public string OverlayOptionsSummary =>
        IsRasterStudy
            ? $"Output raster: {EffectiveOverlayName}."
            : $"Output: {EffectiveOverlayName}; simplify polygons: {(SimplifyPolygons ? "yes" : "no")}; display borders: {(DisplayBorders ? "yes" : "no")}.";

    /// <summary>
    /// One-line status banner shown atop the Layers step. Reports the
    /// minimum-required check (must finish).
    /// </summary>
    public string ValidationSummary
    {
        get
        {
            // The banner never names which check failed, and it picks its wording from the current
            // DataKind.
            if (!CanFinish)
                return IsRasterStudy
                    ? "Set a study name, pick exactly one raster target, include only raster analysis layers, and use vector layers only as spatial markers."
                    : "Set a study name, pick exactly one vector target, include only vector analysis layers, and use raster layers only as spatial markers.";
            // This line appears only when CanFinish is true, so the banner and the Finish button
            // always agree.
            return "Ready to create the study area.";
        }
    }

    /// <summary>
    /// True when the wizard is showing a mixed vector/raster selection. The
    /// per-layer kind column is bound to <c>Visibility = Collapsed</c> when
    /// this returns false so a same-kind selection doesn't surface the
    /// redundant Vector/Raster cell on every row.
    /// </summary>
    public bool HasMixedVectorAndRaster
    {
        get
        {
            // Markers are left out, so markers of the other kind never make the selection mixed.
            var nonSpatial = Layers.Where(l =>
                l.Role != LayerRole.DoNotInclude && l.Role != LayerRole.SpatialMarker).ToList();
            var hasVector = nonSpatial.Any(l => !l.IsRaster);
            var hasRaster = nonSpatial.Any(l => l.IsRaster);
            return hasVector && hasRaster;
        }
    }

    /// <summary>
    /// Selector / SelectorWithData roles are vector-only. When the study is
    /// raster, any raster row flagged with one of those roles is invalid and
    /// disables Finish. The combobox hides those options on raster rows so
    /// this guard is rare, but the service layer enforces it independently.
    /// </summary>
    public bool HasRasterSelectorRoles
    {
        get
        {
            // In an unforced study, a raster Selector row already makes DataKind Raster. Under a
            // forced Vector kind, HasInvalidDataKindSelection flags that row instead.
            if (!IsRasterStudy) return false;
            return Layers.Any(l => l.IsRaster &&
                (l.Role == LayerRole.Selector || l.Role == LayerRole.SelectorWithData));
        }
    }

    /// <summary>True when ForcedDataKind is set and any included layer violates it.</summary>
    public bool HasInvalidDataKindSelection
    {
        get
        {
            if (ForcedDataKind is not { } forced)
                return false;
            // This compares the row's DataKind, not IsRaster. Not-selected rows and markers of
            // either kind never violate the forced kind.
            return Layers.Any(l =>
                l.Role != LayerRole.DoNotInclude &&
                l.Role != LayerRole.SpatialMarker &&
                l.DataKind != forced);
        }
    }

    /// <summary>True when the per-row Kind column should be visible.</summary>
    public System.Windows.Visibility MixedVectorRasterVisibility =>
        HasMixedVectorAndRaster
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    private static string JoinLayerNames(System.Collections.Generic.IEnumerable<StudyLayerRow> layers)
    {
        // Blank names are dropped, so a selection whose names are all blank reads "(none)", as if
        // empty.
        var names = layers.Select(l => l.LayerName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        return names.Count == 0 ? "(none)" : string.Join(", ", names);
    }

    /// <summary>
    /// Recompute every derived summary / validation property after a per-row
    /// role change. The wizard's INotifyCollectionChanged handler calls this
    /// so the banner reflects toggles in real time.
    /// </summary>
    public void NotifyRolesChanged()
    {
        // Every property that reads row roles must be raised here. A role-derived property missing
        // from this list leaves its binding stale after a toggle.
        OnPropertyChanged(nameof(CanFinish));
        OnPropertyChanged(nameof(HasMixedVectorAndRaster));
        OnPropertyChanged(nameof(MixedVectorRasterVisibility));
        OnPropertyChanged(nameof(TargetLayerCount));
        OnPropertyChanged(nameof(IncludeLayerCount));
        OnPropertyChanged(nameof(SelectorLayerCount));
        OnPropertyChanged(nameof(SpatialMarkerLayerCount));
        OnPropertyChanged(nameof(DataKind));
        OnPropertyChanged(nameof(IsRasterStudy));
        OnPropertyChanged(nameof(HasRasterSelectorRoles));
        OnPropertyChanged(nameof(HasInvalidDataKindSelection));
        OnPropertyChanged(nameof(TargetLayerSummary));
        OnPropertyChanged(nameof(IncludedLayersSummary));
        OnPropertyChanged(nameof(SelectorLayersSummary));
        OnPropertyChanged(nameof(SpatialMarkerLayersSummary));
        OnPropertyChanged(nameof(ValidationSummary));
        // The snap options and the snap layer's target fallback both depend on roles, so both are
        // refreshed with the counts.
        OnPropertyChanged(nameof(RasterSnapToOptions));
        OnPropertyChanged(nameof(RasterSnapToLayer));
    }

    /// <summary>Notify the Step 2 "Selected features: …" summary to refresh.</summary>
    public void NotifyFeatureSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedFeaturesSummary));
    }
    #endregion

    /// <summary>
    /// True only when the study is buildable: non-blank name, exactly one
    /// Target layer, no mixed vector/raster analysis layers, no layer that
    /// violates a forced kind, and no raster selector roles.
    /// </summary>
    public bool CanFinish
    {
        get
        {
            // A whitespace-only name fails here. BuildRequest trims the name, so leading or
            // trailing spaces are never stored.
            if (string.IsNullOrWhiteSpace(Name))
                return false;
            // Both zero targets and two or more targets fail. RasterSnapToLayer and
            // TargetLayerSummary take the first target, so more than one would be ambiguous.
            if (Layers.Count(l => l.Role == LayerRole.IncludeAsTarget) != 1)
                return false;
            // Each check only returns false, so reordering them does not change the result.
            if (HasMixedVectorAndRaster)
                return false;
            if (HasInvalidDataKindSelection)
                return false;
            if (HasRasterSelectorRoles)
                return false;
            return true;
        }
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value, nameof(StatusMessage));
    }

    /// <summary>
    /// This does not check CanFinish itself. CreateAsync does that, and other callers get a request
    /// built from whatever state is current.
    /// </summary>
    public StudyCreationRequest BuildRequest()
    {
        // The arguments are positional, so their order must match the StudyCreationRequest
        // parameters. Selector and SelectorWithData are sent as separate lists even though the
        // counts and summaries merge them. When OutputLayerName is blank, the fallback is
        // EffectiveOverlayName, not EffectiveOutputLayerName. With no override, output and overlay
        // therefore get the same name. ReferenceLayerName is passed untrimmed. DescriptionHtml is
        // dropped whenever Description is blank, so stale HTML cannot outlive cleared text. OfType
        // discards null results from ToCarryForwardSpec, so rows that give no spec are left out.
        return new StudyCreationRequest(
            WorkspaceId,
            Name.Trim(),
            string.IsNullOrWhiteSpace(Description) ? null : Description!.Trim(),
            string.IsNullOrWhiteSpace(OutputLayerName) ? EffectiveOverlayName : OutputLayerName,
            ReferenceLayerName,
            DataKind,
            Layers.Where(l => l.Role == LayerRole.IncludeAsTarget).Select(l => l.LayerName).ToList(),
            Layers.Where(l => l.Role == LayerRole.IncludeInAssessment).Select(l => l.LayerName).ToList(),
            Layers.Where(l => l.Role == LayerRole.Selector).Select(l => l.LayerName).ToList(),
            Layers.Where(l => l.Role == LayerRole.SelectorWithData).Select(l => l.LayerName).ToList(),
            Layers.Where(l => l.Role == LayerRole.SpatialMarker).Select(l => l.LayerName).ToList(),
            EffectiveOverlayName,
            SimplifyPolygons,
            DisplayBorders,
            SelectedFeatureCount,
            SelectedFeatureIds,
            // CarryForward only matters for raster studies; pass null for
            // vector studies so the service skips the field entirely.
            DataKind == LayerDataKind.Raster
                ? Layers.Select(l => l.ToCarryForwardSpec()).OfType<RasterCarryForwardSpec>().ToList()
                : null,
            // Alignment / resampling / extent / cell-size knobs are raster-
            // only. Pass null so the service falls through to its existing
            // behavior for vector studies (no extras on the overlay).
            DataKind == LayerDataKind.Raster
                ? new RasterAlignmentSpec(
                    RasterSnapToLayer,
                    RasterResampling,
                    RasterExtentMode,
                    string.IsNullOrWhiteSpace(RasterCellSize) ? null : RasterCellSize!.Trim())
                : null,
            null,
            string.IsNullOrWhiteSpace(Description) ? null : DescriptionHtml);
    }

    public Task<Study> CreateAsync(CancellationToken ct = default)
    {
        // The method is not async, so this exception reaches the caller directly rather than
        // through the returned Task.
        if (!CanFinish)
        {
            throw new InvalidOperationException(
                "Study name, exactly one Target layer, and a vector-OR-raster layer set are required.");
        }
        // The request captures the layer roles and options at the moment of the call. Edits made
        // while the service runs do not reach it.
        var request = BuildRequest();
        return _service.CreateAsync(request, ct);
    }
}
