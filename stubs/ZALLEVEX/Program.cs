// Stand-in for the executeZALLEVEX rule engine program. It reads a rule base (.ksl) in this text
// format:
//   # comment
//   result <column>                  the output column of the conclusion (default "Conclusion")
//   question <name> <prompt>         a question the rules ask
//   rule <conclusion> if <question> <op> <value> [and <question> <op> <value>]...   op: = != < <= > >=
//   default <conclusion>             the conclusion when no rule holds
// Rules are tried in order and the first that holds gives a row's conclusion. A mapping line
// "<question>=<column>" answers a question from a column of the input table; comparisons are
// numeric when both sides are numbers, otherwise = and != compare text ignoring case. An
// unanswered question fails every condition on it.
//   executeZALLEVEX processlpa <input.xml> <mapping.txt> <model.ksl> --out <results.xml>
//   executeZALLEVEX getQuestions <model.ksl> --out <questions.txt>   (names separated by ";;;")
using System.Data;
using System.Globalization;

try
{
    var outPath = args.SkipWhile(a => a != "--out").Skip(1).FirstOrDefault();
    switch (args.FirstOrDefault())
    {
        case "processlpa" when args.Length == 6 && outPath is not null:
            var model = RuleBase.Load(args[3]);
            var input = new DataTable();
            input.ReadXml(args[1]);
            var mapping = File.ReadAllLines(args[2])
                .Select(l => l.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(p => p.Length == 2 && p[0].Length > 0)
                .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
            var output = input.Copy();
            output.TableName = "results";
            output.Columns.Add(model.ResultColumn, typeof(string));
            foreach (DataRow row in output.Rows)
                row[model.ResultColumn] = model.Conclude(q => mapping.TryGetValue(q, out var column) && output.Columns.Contains(column) ? row[column] : null);
            output.WriteXml(outPath, XmlWriteMode.WriteSchema);
            return 0;
        case "getQuestions" when args.Length == 4 && outPath is not null:
            File.WriteAllText(outPath, string.Join(";;;", RuleBase.Load(args[1]).Questions));
            return 0;
        default:
            Console.Error.WriteLine("usage: executeZALLEVEX processlpa <input.xml> <mapping.txt> <model.ksl> --out <results.xml>");
            Console.Error.WriteLine("       executeZALLEVEX getQuestions <model.ksl> --out <questions.txt>");
            return 2;
    }
}
catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

internal sealed class RuleBase
{
    public string ResultColumn { get; private set; } = "Conclusion";
    public List<string> Questions { get; } = new();
    private readonly List<(string Conclusion, List<(string Question, string Op, string Value)> Conditions)> _rules = new();
    private string _default = string.Empty;

    public static RuleBase Load(string path)
    {
        var model = new RuleBase();
        foreach (var raw in File.ReadLines(path))
        {
            var words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            switch (words[0])
            {
                case "result" when words.Length == 2: model.ResultColumn = words[1]; break;
                case "question" when words.Length >= 2: model.Questions.Add(words[1]); break;
                case "default" when words.Length >= 2: model._default = string.Join(' ', words.Skip(1)); break;
                case "rule" when words.Length >= 6 && words[2] == "if" && (words.Length - 3) % 4 == 3:
                    var conditions = new List<(string, string, string)>();
                    for (var i = 3; i < words.Length; i += 4)
                    {
                        if (i > 3 && words[i - 1] != "and" || words[i + 1] is not ("=" or "!=" or "<" or "<=" or ">" or ">=") || !model.Questions.Contains(words[i]))
                            throw new InvalidDataException($"Rule not understood (questions must be declared first): '{raw}'.");
                        conditions.Add((words[i], words[i + 1], words[i + 2]));
                    }
                    model._rules.Add((words[1], conditions));
                    break;
                default: throw new InvalidDataException($"Rule base line not understood: '{raw}'.");
            }
        }
        return model;
    }

    public string Conclude(Func<string, object?> answer)
        => _rules.FirstOrDefault(r => r.Conditions.All(c => Holds(answer(c.Question), c.Op, c.Value))).Conclusion ?? _default;

    private static bool Holds(object? answer, string op, string expected)
    {
        var text = answer is null or DBNull ? string.Empty : Convert.ToString(answer, CultureInfo.InvariantCulture)!.Trim();
        if (text.Length == 0) return false;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            return op switch { "=" => a == b, "!=" => a != b, "<" => a < b, "<=" => a <= b, ">" => a > b, _ => a >= b };
        var equal = string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
        return op switch { "=" => equal, "!=" => !equal, _ => false };
    }
}
