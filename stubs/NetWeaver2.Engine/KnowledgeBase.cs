// Stand-in for the NetWeaver2.Engine knowledge base. It reads a model in this text format (the
// .fx/.fxb/.nw2 file holds the text zlib-deflated; LoadKbFromStream gets it inflated):
//   # comment
//   kb <name>
//   var <name> [<data field>]               a data variable; the field defaults to the name
//   goal|group|calc <name> = <expr>         a goal, a goal group, or a computed number
//   display|hint|doc|link <name> <text>     display name, hint, a documentation entry, a hyperlink
//   ignore <name>                           the node is ignored (PersistentIgnore)
// Names are single words or "quoted". An <expr> is a number, a node name, or
//   and(e, ...)  or(e, ...)  union(e, ...)  not(e)      truth values (-1 false .. +1 true)
//   curve(<var or calc>, x:y, x:y, ...)                 a fuzzy curve, x ascending
//   switch(selector, e0, e1, ...)                       e[round(selector)]
//   min|max|ave|avenz|abs|sqrt|ln|log|exp|pow|mod|...(e, ...)   math functions (NW_NodeCodes)
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NetWeaver2.Engine;

public class DKnowledgeBase : DDocumentObject
{
    private static readonly Regex Header = new(@"^\s*(?<kw>\w+)\s+(?:""(?<name>[^""]*)""|(?<name>[^\s""]+))\s*(?<rest>.*)$");

    internal readonly List<DSimpleVarNode> Vars = new();
    internal readonly List<DBossNode> Goals = new();
    internal readonly List<DBossNode> Groups = new();
    internal readonly List<DBossNode> Calcs = new();
    private readonly Dictionary<string, DBossNode> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _lines = new();
    internal int CurvesRead;
    internal int CurvesMissing;

    internal IEnumerable<DBossNode> Topics => Groups.Concat(Goals).Concat(Calcs);

    public int VarCount() => Vars.Count;
    public DSimpleVarNode GetVar(int index) => Vars[index];
    public int GoalCount() => Goals.Count;
    public DBossNode GetGoal(int index) => Goals[index];
    public int GroupCount() => Groups.Count;
    public DBossNode GetGroup(int index) => Groups[index];
    public int CalcCount() => Calcs.Count;
    public DBossNode GetCalc(int index) => Calcs[index];

    public DBossNode GetNamedObject(string name) => _byName.GetValueOrDefault(name ?? string.Empty);

    public void LoadKbFromStream(Stream stream, string name)
    {
        Vars.Clear(); Goals.Clear(); Groups.Clear(); Calcs.Clear(); _byName.Clear(); _lines.Clear(); Docs.Clear();
        Name = Path.GetFileNameWithoutExtension(name ?? string.Empty);
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true))
        {
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                _lines.Add(line);
        }

        var parsed = new List<(int Number, string Keyword, string Name, string Text)>();
        for (var i = 0; i < _lines.Count; i++)
        {
            var text = _lines[i].Trim();
            if (text.Length == 0 || text.StartsWith('#')) continue;
            var match = Header.Match(text);
            if (!match.Success) throw Bad(i + 1, "expected '<keyword> <name> ...'");
            parsed.Add((i + 1, match.Groups["kw"].Value.ToLowerInvariant(), match.Groups["name"].Value, match.Groups["rest"].Value.Trim()));
        }

        // Declarations first, so bodies may name nodes defined further down.
        foreach (var (number, keyword, nodeName, rest) in parsed)
        {
            DBossNode node = keyword switch
            {
                "var" => new DSimpleVarNode { DbLink = new DDbLink { fieldname = rest.Length > 0 ? rest : nodeName } },
                "goal" => new DGoalNode(),
                "group" => new DGoalGroupNode(),
                "calc" => new DCalcedVarNode(),
                _ => null,
            };
            if (keyword == "kb") Name = (nodeName + " " + rest).Trim();
            if (node is null) continue;
            if (_byName.ContainsKey(nodeName)) throw Bad(number, $"'{nodeName}' is defined twice");
            node.Name = nodeName;
            node.Kb = this;
            node.ID = _byName.Count + 1;
            _byName[nodeName] = node;
            (node switch { DSimpleVarNode v => null, DGoalGroupNode => Groups, DCalcedVarNode => Calcs, _ => Goals })?.Add(node);
            if (node is DSimpleVarNode simple) Vars.Add(simple);
        }

        foreach (var (number, keyword, nodeName, rest) in parsed)
        {
            DDocumentObject target = keyword is "kb" or "var" ? null
                : string.Equals(nodeName, Name, StringComparison.OrdinalIgnoreCase) && !_byName.ContainsKey(nodeName) ? this
                : GetNamedObject(nodeName) ?? throw Bad(number, $"unknown node '{nodeName}'");
            switch (keyword)
            {
                case "kb" or "var":
                    break;
                case "goal" or "group" or "calc":
                    if (!rest.StartsWith('=')) throw Bad(number, "expected '= <expr>'");
                    var tokens = Tokenize(rest[1..], number);
                    var position = 0;
                    ((DNode)target).Children.Add(ParseExpression(tokens, ref position, number));
                    if (position != tokens.Count) throw Bad(number, $"unexpected '{tokens[position]}'");
                    break;
                case "display" when target is DBossNode boss:
                    boss.DisplayName = rest;
                    break;
                case "hint" when target is DNode node:
                    node.Hint = rest;
                    break;
                case "doc":
                    target.Docs.Add(rest);
                    break;
                case "link":
                    target.Link = rest;
                    break;
                case "ignore" when target is DBossNode ignored:
                    ignored.PersistentIgnore = true;
                    break;
                default:
                    throw Bad(number, $"'{keyword} {nodeName}' is not understood");
            }
        }
    }

    /// <summary>Writes the model text back, with the current ignore flags.</summary>
    public void SaveKbToStream(ref Stream stream)
    {
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true);
        foreach (var line in _lines.Where(l => !Regex.IsMatch(l, @"^\s*ignore\s", RegexOptions.IgnoreCase)))
            writer.WriteLine(line);
        foreach (var node in _byName.Values.Where(n => n.PersistentIgnore))
            writer.WriteLine($"ignore \"{node.Name}\"");
    }

    private DNode ParseExpression(List<string> tokens, ref int position, int number)
    {
        if (position >= tokens.Count) throw Bad(number, "incomplete expression");
        var token = tokens[position++];
        if (token is "(" or ")" or ",") throw Bad(number, $"unexpected '{token}'");
        var quoted = token.StartsWith('"');
        var word = quoted ? token[1..] : token;
        if (quoted || position >= tokens.Count || tokens[position] != "(")
        {
            if (!quoted && double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var constant))
                return new DKNode { Name = word, Constant = constant, Kb = this };
            var boss = GetNamedObject(word) ?? throw Bad(number, $"unknown node '{word}'");
            DProxyNode proxy = boss is DGoalNode or DGoalGroupNode ? new DGoalHolderNode() : new DVarHolderNode();
            proxy.Name = boss.Name;
            proxy.Boss = boss;
            proxy.Kb = this;
            return proxy;
        }

        position++;
        var function = word.ToLowerInvariant();
        if (function == "curve") return ParseCurve(tokens, ref position, number);
        DNode node = function switch
        {
            "and" => new DAndNode(),
            "or" => new DOrNode(),
            "union" => new DUnionNode(),
            "not" => new DNotNode(),
            "switch" => new DSwitchNode(),
            _ when Enum.TryParse<NW_NodeCodes>("NWOP_" + function.ToUpperInvariant(), out var code) => new DFuncNode { fFuncCode = code },
            _ => throw Bad(number, $"unknown function '{word}'"),
        };
        node.Name = function;
        node.Kb = this;
        if (position < tokens.Count && tokens[position] != ")")
        {
            node.Children.Add(ParseExpression(tokens, ref position, number));
            while (position < tokens.Count && tokens[position] == ",")
            {
                position++;
                node.Children.Add(ParseExpression(tokens, ref position, number));
            }
        }
        Expect(tokens, ref position, ")", number);
        if (node.Children.Count == 0 || node is DNotNode && node.Children.Count != 1)
            throw Bad(number, $"wrong number of arguments to '{word}'");
        return node;
    }

    private DNode ParseCurve(List<string> tokens, ref int position, int number)
    {
        var name = position < tokens.Count ? tokens[position++].TrimStart('"') : string.Empty;
        var boss = GetNamedObject(name);
        if (boss is not (DSimpleVarNode or DCalcedVarNode)) throw Bad(number, $"curve needs a var or calc, not '{name}'");
        var xs = new List<double>();
        var ys = new List<double>();
        while (position < tokens.Count && tokens[position] == ",")
        {
            position++;
            var pair = position < tokens.Count ? tokens[position++].Split(':') : Array.Empty<string>();
            if (pair.Length != 2
                || !double.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || xs.Count > 0 && x <= xs[^1])
                throw Bad(number, "curve points are x:y with x ascending");
            xs.Add(x);
            ys.Add(y);
        }
        Expect(tokens, ref position, ")", number);
        if (xs.Count == 0) throw Bad(number, "a curve needs at least one point");

        var curve = new DFuzzyCurveNode { Name = boss.Name, Boss = boss, Kb = this };
        curve.Args.Add(new DFuzzyArgNode { Xs = xs.ToArray(), Ys = ys.ToArray(), Kb = this });
        for (var i = 0; i < xs.Count; i++)
        {
            var point = new DCoordinatePairNode { Name = "xy", Kb = this };
            point.Children.Add(new DKNode { Name = xs[i].ToString(CultureInfo.InvariantCulture), Constant = xs[i], Kb = this });
            point.Children.Add(new DKNode { Name = ys[i].ToString(CultureInfo.InvariantCulture), Constant = ys[i], Kb = this });
            curve.Children.Add(point);
        }
        return curve;
    }

    private static List<string> Tokenize(string text, int number)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c is '(' or ')' or ',') { tokens.Add(c.ToString()); i++; continue; }
            if (c == '"')
            {
                var end = text.IndexOf('"', i + 1);
                if (end < 0) throw Bad(number, "unterminated quote");
                // A leading quote marks the token as a name, never a number or function.
                tokens.Add(text[i..end]);
                i = end + 1;
                continue;
            }
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('(' or ')' or ',' or '"')) i++;
            tokens.Add(text[start..i]);
        }
        return tokens;
    }

    private static void Expect(List<string> tokens, ref int position, string expected, int number)
    {
        if (position >= tokens.Count || tokens[position] != expected) throw Bad(number, $"expected '{expected}'");
        position++;
    }

    private static InvalidDataException Bad(int line, string message) => new($"Knowledge base line {line}: {message}.");
}
