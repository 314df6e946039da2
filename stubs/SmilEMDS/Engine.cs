// Stand-in for the SmilEMDS Bayesian network engine. It reads a network in this text format, one
// node a line:
//   # comment
//   node <Name> <state>,<state>[,...] [parents=<P1>,<P2>,...] [link=<column>] [cuts=<c1>,...] probs=<p>,<p>,...
// probs holds one probability per state for each combination of parent states, the last parent's
// state changing fastest. A node with link= reads its evidence from that data column: a state name,
// or a number placed among the cuts (below c1 is the first state). ExecuteAgainstDataRow returns,
// for every node without a link, the posterior belief of each state as "<Name>__<state>", by exact
// inference over all joint states.
using System.Globalization;
using EMDS.API;

namespace SmilEMDS;

public class Engine
{
    private readonly List<Node> _nodes = new();

    public Engine(string xdslPath)
    {
        foreach (var raw in File.ReadLines(xdslPath))
        {
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0 || parts[0].StartsWith('#')) continue;
            if (parts[0] != "node" || parts.Length < 3) throw new InvalidDataException($"Network line not understood: '{raw}'.");
            var options = parts.Skip(3).Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            _nodes.Add(new Node
            {
                Name = parts[1],
                States = parts[2].Split(','),
                Parents = List(options, "parents").Select(p => _nodes.FirstOrDefault(n => n.Name == p)
                    ?? throw new InvalidDataException($"Parent '{p}' of '{parts[1]}' must be defined above it.")).ToArray(),
                Link = options.GetValueOrDefault("link"),
                Cuts = List(options, "cuts").Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray(),
                Probabilities = List(options, "probs").Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray(),
            });
            var node = _nodes[^1];
            if (node.Probabilities.Length != node.States.Length * node.Parents.Aggregate(1, (n, p) => n * p.States.Length))
                throw new InvalidDataException($"Node '{node.Name}' needs one probability per state and parent combination.");
        }
    }

    /// <summary>The data-linked nodes, as input parameters.</summary>
    public List<EMDSParameter> RetrieveModelParameters(Guid modelId)
        => _nodes.Where(n => n.Link is not null)
            .Select(n => new EMDSParameter { modelTopicName = n.Name, modelDataLinkName = n.Link, ColumnName = n.Link, IsInput = true })
            .ToList();

    public Dictionary<string, double> ExecuteAgainstDataRow(Guid modelId, Dictionary<string, string> row)
    {
        var evidence = _nodes.Select(n => n.Link is not null && row.TryGetValue(n.Link, out var value) ? n.StateOf(value) : -1).ToArray();
        var outputs = _nodes.Where(n => n.Link is null).ToList();
        var beliefs = outputs.ToDictionary(n => n, n => new double[n.States.Length]);
        var assignment = new int[_nodes.Count];
        var total = 0.0;

        void Enumerate(int index, double probability)
        {
            if (probability == 0) return;
            if (index == _nodes.Count)
            {
                total += probability;
                foreach (var output in outputs) beliefs[output][assignment[_nodes.IndexOf(output)]] += probability;
                return;
            }
            var node = _nodes[index];
            var offset = node.Parents.Aggregate(0, (o, p) => o * p.States.Length + assignment[_nodes.IndexOf(p)]) * node.States.Length;
            var block = node.Probabilities.AsSpan(offset, node.States.Length).ToArray();
            var sum = block.Sum();
            for (var s = 0; s < node.States.Length; s++)
            {
                if (evidence[index] >= 0 && evidence[index] != s) continue;
                assignment[index] = s;
                Enumerate(index + 1, probability * block[s] / sum);
            }
        }

        Enumerate(0, 1);
        if (total == 0) throw new InvalidOperationException("The evidence of this row is impossible in the network.");
        return outputs.SelectMany(n => n.States.Select((state, s) => (Key: n.Name + "__" + state, Value: beliefs[n][s] / total)))
            .ToDictionary(p => p.Key, p => p.Value);
    }

    private static string[] List(Dictionary<string, string> options, string key)
        => options.TryGetValue(key, out var value) ? value.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

    private sealed class Node
    {
        public string Name, Link;
        public string[] States;
        public Node[] Parents;
        public double[] Cuts, Probabilities;

        /// <summary>The state a data value names, or -1 for no evidence.</summary>
        public int StateOf(string value)
        {
            var named = Array.FindIndex(States, s => string.Equals(s, value?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (named >= 0) return named;
            if (Cuts.Length != States.Length - 1 || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return -1;
            return Cuts.Count(c => number >= c);
        }
    }
}
