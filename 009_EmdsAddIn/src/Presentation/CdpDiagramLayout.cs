/*
 * Places every block that has a cell onto a grid, with one column per distinct level in ascending
 * order and one row per distinct vertical position ranked across all blocks, so blocks in
 * different columns line up when their positions match. Arrange turns those grid slots into pixel
 * coordinates from the constants and returns them as Node records.
 */
namespace Emds.AddIn.Presentation;

using EmdsForArcGisPro3.Controls.Models;

/// <summary>
/// Arranges persisted CDPX blocks in columns ordered by level and rows ordered
/// by vertical position, using stable fixed-size positions.
/// </summary>
internal static class CdpDiagramLayout
{
    internal const double Width = 200;
    internal const double Height = 56;
    internal const double ColumnPitch = 290;
    internal const double RowPitch = 72;
    internal const double Left = 28;
    internal const double Top = 68;

    internal static IReadOnlyList<Node> Arrange(CdpxDocument document)
    {
        var blocks = (document.Blocks?.BlockList ?? [])
            .Where(b => b.Cell is not null)
            .ToList();
        var levels = blocks.Select(b => b.Cell.Level).Distinct().Order().ToList();
        var rowMap = blocks.Select(b => b.Cell.VerticalPos).Distinct().Order()
            .Select((position, index) => (position, index))
            .ToDictionary(x => x.position, x => x.index);
        var nodes = new List<Node>();
        for (var column = 0; column < levels.Count; column++)
        {
            var lastRow = 0;
            foreach (var block in blocks.Where(b => b.Cell.Level == levels[column])
                .OrderBy(b => b.Cell.VerticalPos))
            {
                // The row rank is shared by all columns, and lastRow pushes a block down when an
                // earlier block in its column already took that row; two blocks at a position
                // ranked 1 land on rows 1 and max(2, 1) = 2, so the second gets Y = 68 + 2 × 72 =
                // 212.
                var row = Math.Max(lastRow, rowMap[block.Cell.VerticalPos]);
                // A block in the third column (index 2) gets X = 28 + 2 × 290 = 608.
                nodes.Add(new Node(block, Left + column * ColumnPitch, Top + row * RowPitch));
                lastRow = row + 1;
            }
        }

        return nodes;
    }

    internal sealed record Node(HBlock Block, double X, double Y);
}
