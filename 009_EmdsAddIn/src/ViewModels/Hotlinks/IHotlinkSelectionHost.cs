/*
 * Host exposing a result table plus a settable selected row and note.
 */
using System.Data;

namespace Emds.AddIn.ViewModels.Hotlinks
{
    public interface IHotlinkSelectionHost
    {
        DataTable? ResultTable { get; }
        DataRowView? SelectedRow { get; set; }
        string? SelectionNote { get; set; }
    }
}
