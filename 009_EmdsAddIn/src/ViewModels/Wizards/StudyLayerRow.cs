using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// One layer row of the study-area wizard's Layers table: the layer's name and kind, and the
/// role the user gives it. A role change raises <see cref="ViewModelBase.PropertyChanged"/>,
/// which the wizard turns into <see cref="CreateStudyAreaViewModel.NotifyRolesChanged"/>.
/// </summary>
public sealed class StudyLayerRow : ViewModelBase
{
    public StudyLayerRow(string layerName, LayerDataKind dataKind)
    {
        LayerName = layerName ?? string.Empty;
        DataKind = dataKind;
    }

    /// <summary>The layer's name in the map (and dataset name in the workspace geodatabase).</summary>
    public string LayerName { get; }

    /// <summary>Vector for feature layers, Raster for raster layers.</summary>
    public LayerDataKind DataKind { get; }

    public bool IsRaster => DataKind == LayerDataKind.Raster;

    /// <summary>"Raster" or "Vector", for the wizard's Kind column.</summary>
    public string KindLabel => IsRaster ? "Raster" : "Vector";

    private LayerRole _role;
    /// <summary>The role the user picked; <see cref="LayerRole.DoNotInclude"/> until then.</summary>
    public LayerRole Role
    {
        get => _role;
        set => SetField(ref _role, value, nameof(Role));
    }

    /// <summary>
    /// The carry-forward spec of a raster row that takes part in the raster Combine (target or
    /// included): all bands and all raster-attribute-table columns. Null for vector rows and for
    /// rows that are not selected or only mark places.
    /// </summary>
    public RasterCarryForwardSpec? ToCarryForwardSpec()
    {
        if (!IsRaster || (Role != LayerRole.IncludeAsTarget && Role != LayerRole.IncludeInAssessment))
            return null;
        return new RasterCarryForwardSpec(LayerName, System.Array.Empty<int>(), System.Array.Empty<string>(), CarryAllRatColumns: true);
    }
}
