using System.Data;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// Finds the row for an ObjectID in a hotlink result table.
/// </summary>
public static partial class HotlinkRowLocator
{
    public const string ObjectIdField = "OBJECTID";

    /// <summary>
    /// The row whose ObjectID equals objectId, or null — when ObjectID is not a column,
    /// or no row carries it. Enumerating DefaultView visits rows in the view's own sort
    /// order, the same order the window displays; with duplicate ObjectIDs the first row
    /// in that order wins.
    /// </summary>
    public static DataRowView? FindByObjectId(DataTable table, int objectId)
    {
        // Without an ObjectID column the lookup returns null without scanning any row.
        if (!table.Columns.Contains(ObjectIdField))
        {
            return null;
        }

        // DefaultView enumerates only rows passing its RowFilter, so a filtered-out row is never
        // found. The scan is linear in the visible rows.
        foreach (DataRowView view in table.DefaultView)
        {
            if (ObjectIdOf(view) == objectId)
            {
                return view;
            }
        }
        return null;
    }
}
