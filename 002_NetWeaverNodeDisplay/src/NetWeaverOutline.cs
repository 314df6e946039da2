using System.Runtime.InteropServices;
using NetWeaver2.Engine;

namespace NetWeaverNodeDisplay;

/// <summary>
/// Outline tree built from the knowledge base's node structure. Boss topics are the
/// only expansion point: a proxy contributes its ItsBoss() target, and a boss is
/// listed as a topic without descending into its body.
/// </summary>
internal static class NetWeaverOutline
{
    /// <summary>Hard cap on entries gathered for the outline; enough to show the tree
    /// while bounding UI memory on very large KBs.</summary>
    internal const int OutlineNodeBudget = 5000;

    /// <summary>Maximum structural nesting depth for the outline.</summary>
    internal const int DepthLimit = 24;

    /// <summary>
    /// Build the outline from the four knowledge-base tuples (groups, goals, calcs,
    /// vars), presented once per node even across shared tuples.
    /// </summary>
    internal static List<Entry> Build(DKnowledgeBase kb)
    {
        var roots = new List<DNode>();
        try
        {
            for (int i = 0; i < kb.GroupCount(); i++) roots.Add(kb.GetGroup(i));
            for (int i = 0; i < kb.GoalCount(); i++) roots.Add(kb.GetGoal(i));
            for (int i = 0; i < kb.CalcCount(); i++) roots.Add(kb.GetCalc(i));
            for (int i = 0; i < kb.VarCount(); i++) roots.Add(kb.GetVar(i));
        }
        catch (Exception)
        {
            // Never break the UI pipeline: return whatever roots we got.
        }

        return Build(roots);
    }

    /// <summary>Build outline entries for a starting node set.</summary>
    internal static List<Entry> Build(IEnumerable<DNode> roots)
    {
        var output = new List<Entry>();
        var gate = new Gate
        {
            visited = 0,
            represented = new HashSet<DNode>(ReferenceEqualityComparer.Instance),
            ancestors = new HashSet<DNode>(ReferenceEqualityComparer.Instance)
        };

        foreach (DNode root in roots)
        {
            // A root already shown as a topic of an earlier root, or listed in more than one
            // tuple, is skipped.
            if (!gate.represented.Contains(root))
                Visit(root, 0, output, ref gate);
        }

        return output;
    }

    /// <summary>
    /// The bosses an outline node expands into. Children are walked (within the node
    /// budget) until a boss is reached; a proxy along the way also contributes its own
    /// ItsBoss() target. A boss's body is not descended.
    /// </summary>
    internal static List<DBossNode> DirectTopics(DNode parent)
    {
        var topics = new List<DBossNode>();
        // Seeding with the parent keeps a node from being listed as its own topic when a child
        // loops back.
        var seen = new HashSet<DNode>(ReferenceEqualityComparer.Instance) { parent };
        var pending = new Stack<DNode>();

        void PushChildren(DNode node)
        {
            try
            {
                // Reverse order so children come off the stack in order.
                for (int i = Math.Min(node.ChildrenCount(), OutlineNodeBudget) - 1; i >= 0; i--)
                {
                    DNode? child = node.GetChild(i);
                    if (child is not null) pending.Push(child);
                }
            }
            catch (Exception)
            {
                // Malformed child list: expand nothing from this node.
            }
        }

        PushChildren(parent);

        // The parent counts toward seen, so at most 4999 further nodes are examined.
        while (pending.Count > 0 && seen.Count < OutlineNodeBudget)
        {
            DNode node = pending.Pop();
            if (!seen.Add(node)) continue;

            if (node is DBossNode boss)
            {
                // A boss is a topic; its body is not descended.
                topics.Add(boss);
                continue;
            }

            PushChildren(node);
            // Children are pushed first, so the ItsBoss() target comes off the stack before them
            // and is listed ahead of the proxy's own children.
            if (node is DProxyNode proxy)
            {
                try
                {
                    DBossNode? target = proxy.ItsBoss();
                    if (target is not null) pending.Push(target);
                }
                catch (Exception)
                {
                    // Unresolved or corrupt proxy binding.
                }
            }
        }

        return topics;
    }

    /// <summary>
    /// One cycle gate per traversal: `ancestors` only ever holds the current branch
    /// (entries are removed on exit), so the depth guard still caps path length.
    /// `represented` records every node presented during the traversal, so each
    /// root is presented once, however many tuples reach it.
    /// </summary>
    private static void Visit(DNode node, int depth, List<Entry> output, ref Gate gate)
    {
        // Depths 0 through 24 are shown, so 25 levels. The budget caps total entries across the
        // tree, not per branch.
        if (node is null || depth > DepthLimit || gate.visited >= OutlineNodeBudget) return;
        // A node already on the current branch means a cycle, so it is cut here rather than
        // repeated.
        if (!gate.ancestors.Add(node)) return;

        gate.visited++;
        try
        {
            var children = new List<Entry>();
            // The entry is added before its topics, so if expansion throws, the node stays with
            // whatever children were gathered.
            output.Add(new Entry(node, children));
            gate.represented.Add(node);

            foreach (DBossNode topic in DirectTopics(node))
                Visit(topic, depth + 1, children, ref gate);
        }
        catch (Exception)
        {
            // A malformed node must not break the tree: keep what we have.
        }
        finally
        {
            // Removal on exit lets the same node appear again under a different branch.
            gate.ancestors.Remove(node);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Gate
    {
        /// <summary>
        /// Gate is passed by ref so this count carries across the whole recursion. A by-value copy
        /// would restart it in each call, though the sets would still be shared.
        /// </summary>
        public int visited;
        public HashSet<DNode> ancestors;
        public HashSet<DNode> represented;
    }

    internal sealed record Entry(DNode Node, List<Entry> Children);
}
