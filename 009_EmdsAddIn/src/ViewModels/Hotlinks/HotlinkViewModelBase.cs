using System.Data;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// What every engine's hotlink window shares: the result's table and metadata, and the one
/// selected row that the grids, the embedded map and the ArcGIS Pro selection follower agree on.
/// Holds no WPF type, so tests can drive the selection rules directly.
/// </summary>
public abstract class HotlinkViewModelBase : ViewModelBase, IHotlinkSelectionHost
{
    private DataRowView? _selectedRow;
    private string? _selectionNote;

    protected HotlinkViewModelBase(Result result, string? taskName, DataTable resultTable, ResultMetadataDto? metadata)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(resultTable);
        Result = result;
        ResultTable = resultTable;
        Metadata = metadata ?? new ResultMetadataDto();
        TaskName = string.IsNullOrWhiteSpace(taskName)
            ? (string.IsNullOrWhiteSpace(result.LayerName) ? resultTable.TableName : result.LayerName)
            : taskName;
        // The layer name the window prints and loads into its map: the result's own layer name
        // when it has one, otherwise the task name.
        ResultLayerName = string.IsNullOrWhiteSpace(result.LayerName) ? TaskName : result.LayerName;
    }

    /// <summary>The result record the table was loaded for.</summary>
    public Result Result { get; }

    public string TaskName { get; }

    public string ResultLayerName { get; }

    /// <summary>The result's rows (a WKT column carries each feature's geometry).</summary>
    public DataTable ResultTable { get; }

    /// <summary>The result's metadata; an empty one when the result carries none.</summary>
    public ResultMetadataDto Metadata { get; }

    /// <summary>Raised after <see cref="SelectedRow"/> changes to a different row.</summary>
    public event EventHandler? SelectedRowChanged;

    /// <summary>
    /// The selected row. Setting a view of the row already selected (same DataRow) is no change,
    /// because each grid wraps the shared rows in its own DataRowView.
    /// </summary>
    public DataRowView? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (ReferenceEquals(_selectedRow?.Row, value?.Row) && (_selectedRow is null) == (value is null))
            {
                _selectedRow = value;
                return;
            }
            _selectedRow = value;
            OnPropertyChanged();
            OnSelectedRowChanged();
            SelectedRowChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The caption under the window about the ArcGIS Pro selection it follows.</summary>
    public string? SelectionNote
    {
        get => _selectionNote;
        set => SetField(ref _selectionNote, value);
    }

    /// <summary>The row whose ObjectID is <paramref name="oid"/>, or null.</summary>
    public DataRowView? FindRowByOid(int oid) => HotlinkRowLocator.FindByObjectId(ResultTable, oid);

    /// <summary>The selected row's ObjectID, or null when nothing (or a row without one) is selected.</summary>
    public int? GetSelectedOid() => HotlinkRowLocator.ObjectIdOf(SelectedRow);

    /// <summary>Called when the selection moved to another row, before the event is raised.</summary>
    protected virtual void OnSelectedRowChanged()
    {
    }

    /// <summary>The table's column named <paramref name="name"/>, matched ignoring case, or null.</summary>
    protected string? ResolveColumn(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (DataColumn column in ResultTable.Columns)
        {
            if (string.Equals(column.ColumnName, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return column.ColumnName;
        }
        return null;
    }
}
