using System;
using System.Collections.Generic;

namespace Emds.AddIn.Presentation;

internal static class MainPaneFlowGate
{
    internal const double MinimumWidth = 380;

    public static bool ShowSwitch(bool available, double width) => available && width >= MinimumWidth;

    /// <summary>
    /// The flow shows only where the switch would, so the preference alone never reveals it in a
    /// pane narrower than 380.
    /// </summary>
    public static bool ShowFlow(bool prefersFlow, bool available, double width) =>
        prefersFlow && ShowSwitch(available, width);

    // The node `delta` steps after `current` in flow order. int.MinValue and int.MaxValue
    // seek to the first and last node; an unknown node enters the flow from the start when
    // stepping forward and from the end otherwise. Steps past either end resolve to null.
    public static MainPaneNodeKey? Step(IReadOnlyList<MainPaneNodeKey> order, MainPaneNodeKey? current, int delta)
    {
        ArgumentNullException.ThrowIfNull(order);

        // A zero step returns null rather than the current node, even when current is in the
        // order.
        if (order.Count == 0 || delta == 0)
        {
            return null;
        }

        if (delta == int.MinValue)
        {
            return order[0];
        }

        if (delta == int.MaxValue)
        {
            return order[^1];
        }

        // IndexOf returns the first match, so if a key appears twice, stepping starts from its
        // earliest position.
        int index = current is null ? -1 : IndexOf(order, current);
        if (index < 0)
        {
            return delta > 0 ? order[0] : order[^1];
        }

        int target = index + delta;
        return target < 0 || target >= order.Count ? null : order[target];
    }

    private static int IndexOf(IReadOnlyList<MainPaneNodeKey> order, MainPaneNodeKey key)
    {
        for (int index = 0; index < order.Count; index++)
        {
            if (order[index] == key)
            {
                return index;
            }
        }

        return -1;
    }
}
