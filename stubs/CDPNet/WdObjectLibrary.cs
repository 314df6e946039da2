// Stand-in for the CDPNet/WDObjNet decision library (a weighted criteria hierarchy that scores
// alternatives). It reads the model file as the XML that CdpxDocument (006) declares: root CDP;
// StoreHModel/Name (the hierarchy's name); HLevels/StoreHLevel (HLevelsCounter, Name); HBlocks/HBlock
// (Name, HBlockID, Note, Cell/Level, Descendants/Descendant (ChildHBIndex, RawWeights, PVector),
// Parents/Parent/ParentHBIndex). The goal is the one block with no parent; its Note is the hierarchy's
// note. A block has at most one parent (the stand-in scores trees). A child's weight is its parent's
// Descendant entry for it (PVector, else RawWeights), relative among siblings. A block without
// children is a lowest criterion and needs a scale in two elements of the stand-in's own, which
// CdpxDocument does not declare: PrimaryScaleType Numeric with ScaleDetails "[min - max]" (rated
// min=0 .. max=1) or PrimaryScaleType Verbal with ScaleDetails "best|...|worst" (first item 1, last
// item 0). The rows of the table handed to ExecuteAgainstDataTable are the alternatives;
// PriorityScores is the weighted sum of their ratings, empty when a mapped criterion has no (or an
// unknown) value.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using WDObjNet;

namespace CDPNet;

public class WdError
{
    public int ErrorNumber { get; init; }
    public string ErrorDescription { get; init; }
}

public class WdObjectLibrary
{
    private readonly List<Block> _blocks = new();
    private readonly List<(int Id, string Name)> _levels = new();
    private List<EMDSParameter_CDP> _parameters = new();
    private readonly List<(string Name, double?[] Scores)> _alternatives = new();

    public WdObjectLibrary(string modelPath)
    {
        try
        {
            Load(modelPath);
            IsModelLoaded = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidDataException or XmlException)
        {
            Error = new WdError { ErrorNumber = 1, ErrorDescription = ex.Message };
        }
    }

    public bool IsModelLoaded { get; }
    public WdError Error { get; private set; }
    public string HierarchyName { get; private set; }
    public string HierarchyNote { get; private set; }

    public string GetWdObjVersion() => "WDObj stand-in 1.0";

    public DataTable RetrieveLevels() => Table(new[] { "LevelID", "Name" }, _levels.Select(l => new object[] { l.Id, l.Name }));

    /// <summary>Every criterion of <paramref name="level"/> (-1 for all levels); the goal only when <paramref name="includeGoal"/>.</summary>
    public DataTable RetrieveAllCriteria(int level, bool includeGoal)
        => Table(new[] { "HBlockID", "Level", "Name" }, _blocks
            .Where(b => (level == -1 || b.Level == level) && (includeGoal || b.Parent is not null))
            .Select(b => new object[] { b.Id, b.Level, b.Name }));

    public DataTable RetrieveLowestCriteria()
        => Table(new[] { "HBlockID", "Name", "Description", "PrimaryScaleType", "ScaleDetails" }, Leaves
            .Select(b => new object[] { b.Id, b.Name, b.Description, b.ScaleType, b.ScaleDetails }));

    /// <summary>The weight of each criterion within its parent, normalized among siblings.</summary>
    public DataTable RetrieveWeights()
        => Table(new[] { "CriterionID", "SubCriterionID", "PriorityValue" }, _blocks
            .Where(b => b.Parent is not null)
            .Select(b => new object[] { b.Parent!.Id, b.Id, b.LocalWeight }));

    /// <summary>The alternatives of the last execution, best first.</summary>
    public DataTable RetrieveAlternatives()
        => Table(new[] { "Rank", "AltHBName", "PriorityScores" }, Ranked()
            .Select((a, i) => new object[] { i + 1, a.Name, a.Scores[Goal.Index] }));

    /// <summary>
    /// Per alternative, what each criterion of <paramref name="sourceLevel"/> under
    /// <paramref name="targetBlock"/> adds to the target's score.
    /// </summary>
    public DataTable RetrieveContributions(ref int targetBlock, ref int sourceLevel)
    {
        var target = Find(targetBlock);
        var level = sourceLevel;
        var sources = _blocks.Where(b => b.Level == level && target is not null && b.IsUnder(target)).ToList();
        if (!CheckExecuted() || !Check(target is not null, 2, $"Unknown criterion {targetBlock}.")
            || !Check(sources.Count > 0, 3, $"Level {sourceLevel} has no criteria under '{target!.Name}'."))
            return new DataTable();
        var table = new DataTable("Contributions");
        table.Columns.Add("AltHBName", typeof(string));
        foreach (var source in sources) table.Columns.Add(source.Name, typeof(double));
        foreach (var (name, scores) in _alternatives)
            table.Rows.Add(new object[] { name }.Concat(sources.Select(s =>
                scores[s.Index] is { } score ? (object)(s.WeightWithin(target) * score) : DBNull.Value)).ToArray());
        return table;
    }

    /// <summary>
    /// For the alternative of rank <paramref name="focusRank"/> (-1 for the best), one row per weight
    /// (a criterion within its parent): the weight, the alternative's priority under that criterion,
    /// and the nearest weight at which another rated alternative ties it (the usurper), with that
    /// change in percent of the weight range; the usurper is blank when no weight in [0, 1] ties.
    /// </summary>
    public DataTable RetrieveSensitivity(int focusRank)
    {
        var ranked = Ranked().ToList();
        var rank = focusRank == -1 ? 1 : focusRank;
        if (!CheckExecuted() || !Check(rank >= 1 && rank <= ranked.Count, 4, $"No rated alternative has rank {focusRank}."))
            return new DataTable();
        var focus = ranked[rank - 1];
        return Table(new[] { "WeightID", "Criterion", "CriterionHBlockID", "SubCriterion", "SubCriterionHBlockID", "WeightValue",
            "PriorityValue", "Criticality%", "UsurperName", "UsurperOID", "CrossOverWeight" }, _blocks.Where(b => b.Parent is not null).Select(b =>
        {
            var w = b.LocalWeight;
            // The goal score is linear in this weight: moving it by d, the siblings keeping their
            // ratios, moves the parent by d * (child - rest) and the goal by that times the parent's weight.
            double GoalScore(double?[] scores) => scores[Goal.Index]!.Value;
            double Slope(double?[] scores)
            {
                var child = scores[b.Index] ?? 0;
                var rest = w < 1 ? ((scores[b.Parent!.Index] ?? 0) - w * child) / (1 - w) : 0;
                return b.Parent!.WeightWithin(Goal) * (child - rest);
            }
            var tie = ranked.Select((a, i) => (Rank: i + 1, a.Name, D: (GoalScore(a.Scores) - GoalScore(focus.Scores)) / (Slope(focus.Scores) - Slope(a.Scores))))
                .Where(t => t.Rank != rank && double.IsFinite(t.D) && w + t.D >= 0 && w + t.D <= 1)
                .OrderBy(t => Math.Abs(t.D)).FirstOrDefault();
            var found = tie.Name is not null;
            return new object[]
            {
                $"{b.Parent!.Id}-{b.Id}", b.Parent.Name, b.Parent.Id, b.Name, b.Id, w.ToString("0.####", CultureInfo.InvariantCulture),
                (object?)focus.Scores[b.Index] ?? DBNull.Value,
                found ? Math.Abs(tie.D) * 100 : DBNull.Value, found ? tie.Name : string.Empty,
                found ? tie.Rank.ToString(CultureInfo.InvariantCulture) : DBNull.Value,
                found ? (w + tie.D).ToString("0.####", CultureInfo.InvariantCulture) : DBNull.Value,
            };
        }));
    }

    /// <summary>How much each lowest criterion weighs against <paramref name="referenceBlock"/>.</summary>
    public DataTable RetrieveTradeOffs(ref int referenceBlock)
    {
        var reference = Find(referenceBlock);
        if (!Check(reference is not null, 2, $"Unknown criterion {referenceBlock}.")) return new DataTable();
        var referenceWeight = reference!.WeightWithin(Goal);
        return Table(new[] { "HBlockID", "Name", "TradeOff" }, Leaves.Select(leaf => new object[]
        {
            leaf.Id, leaf.Name, referenceWeight > 0 ? leaf.WeightWithin(Goal) / referenceWeight : 0,
        }));
    }

    /// <summary>Every critical parameter must name a lowest criterion of the model.</summary>
    public bool UpdateEmdsParameters(List<EMDSParameter_CDP> parameters)
    {
        var unknown = parameters.FirstOrDefault(p => p.ParemType == cdpparamtypes.PT_CRITICAL && Find(p.HBlockId) is not { IsLeaf: true });
        if (!Check(unknown is null, 5, $"Parameter '{unknown?.ColumnName}' names no lowest criterion.")) return false;
        _parameters = parameters;
        return true;
    }

    /// <summary>
    /// Scores every row. The output holds the input columns (with the PTENG_ADD2DTMTD option) or
    /// the output parameters' columns, and PriorityScores.
    /// </summary>
    public DataTable ExecuteAgainstDataTable(DataTable input)
    {
        Error = null;
        var critical = _parameters.Where(p => p.ParemType == cdpparamtypes.PT_CRITICAL).ToList();
        if (!Check(critical.Count > 0, 6, "No criterion is mapped to a column.")) return null;
        var copyAll = _parameters.Any(p => p.EngineOption == cdppt_engoptions.PTENG_ADD2DTMTD && p.Flag);
        var kept = copyAll
            ? input.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()
            : _parameters.Where(p => p.IsOutput && input.Columns.Contains(p.ColumnName)).Select(p => p.ColumnName).Distinct().ToList();
        var label = _parameters.FirstOrDefault(p => p.IsDisplayField)?.ColumnName ?? _parameters.FirstOrDefault(p => p.IsPrimaryKey)?.ColumnName;

        var output = new DataTable("cdp_output");
        foreach (var name in kept) output.Columns.Add(name, input.Columns[name]!.DataType);
        output.Columns.Add("PriorityScores", typeof(double));
        _alternatives.Clear();
        for (var r = 0; r < input.Rows.Count; r++)
        {
            var row = input.Rows[r];
            var scores = new double?[_blocks.Count];
            foreach (var p in critical)
            {
                var leaf = Find(p.HBlockId)!;
                scores[leaf.Index] = input.Columns.Contains(p.ColumnName) ? leaf.Rate(row[p.ColumnName]) : null;
            }
            Goal.Score(scores);
            _alternatives.Add((label is not null && input.Columns.Contains(label) ? Convert.ToString(row[label], CultureInfo.InvariantCulture) : (r + 1).ToString(CultureInfo.InvariantCulture), scores));
            output.Rows.Add(kept.Select(k => row[k]).Append(scores[Goal.Index] is { } s ? s : DBNull.Value).ToArray());
        }
        return output;
    }

    private IEnumerable<Block> Leaves => _blocks.Where(b => b.IsLeaf).OrderBy(b => b.Id);

    private Block Goal => _blocks.Single(b => b.Parent is null);

    private Block Find(int id) => _blocks.FirstOrDefault(b => b.Id == id);

    private IEnumerable<(string Name, double?[] Scores)> Ranked()
        => _alternatives.Where(a => a.Scores[Goal.Index] is not null).OrderByDescending(a => a.Scores[Goal.Index]);

    private bool CheckExecuted() => Check(_alternatives.Count > 0, 7, "The model has not been executed against data.");

    private bool Check(bool condition, int number, string description)
    {
        Error = condition ? null : new WdError { ErrorNumber = number, ErrorDescription = description };
        return condition;
    }

    private static DataTable Table(string[] columns, IEnumerable<object[]> rows)
    {
        var table = new DataTable();
        var first = rows.ToList();
        for (var i = 0; i < columns.Length; i++)
            table.Columns.Add(columns[i], first.Count > 0 && first[0][i] is not DBNull and not null ? first[0][i].GetType() : typeof(object));
        foreach (var row in first) table.Rows.Add(row);
        return table;
    }

    private void Load(string path)
    {
        var root = XDocument.Load(path).Root!;
        if (root.Name != "CDP") throw new InvalidDataException($"A CDP model's root element is CDP, not {root.Name}.");
        HierarchyName = (string)root.Element("StoreHModel")?.Element("Name");
        foreach (var level in root.Elements("HLevels").Elements("StoreHLevel"))
            _levels.Add((Number(level, "HLevelsCounter"), (string)level.Element("Name")));
        var elements = root.Elements("HBlocks").Elements("HBlock").ToList();
        foreach (var element in elements)
            _blocks.Add(new Block
            {
                Index = _blocks.Count,
                Id = Number(element, "HBlockID"),
                Level = Number(element, "Cell/Level"),
                Name = (string)element.Element("Name") ?? string.Empty,
                Description = (string)element.Element("Note") ?? string.Empty,
                ScaleType = (string)element.Element("PrimaryScaleType") ?? string.Empty,
                ScaleDetails = (string)element.Element("ScaleDetails") ?? string.Empty,
            });
        foreach (var block in _blocks)
        {
            var parentIds = elements[block.Index].Elements("Parents").Elements("Parent").Select(p => Number(p, "ParentHBIndex")).ToList();
            if (parentIds.Count == 0) continue;
            if (parentIds.Count > 1) throw new InvalidDataException($"Block {block.Id} has {parentIds.Count} parents; the stand-in scores trees only.");
            block.Parent = Find(parentIds[0]) ?? throw new InvalidDataException($"Block {block.Id} names the unknown parent {parentIds[0]}.");
            var entry = elements[block.Parent.Index].Elements("Descendants").Elements("Descendant").FirstOrDefault(d => Number(d, "ChildHBIndex") == block.Id)
                ?? throw new InvalidDataException($"Block {block.Parent.Id} has no Descendant entry for its child {block.Id}.");
            block.Weight = (double?)entry.Element("PVector") ?? (double?)entry.Element("RawWeights") ?? 0;
            block.Parent.Children.Add(block);
        }
        if (_blocks.Count(b => b.Parent is null) != 1) throw new InvalidDataException("A CDP model needs exactly one goal block (a block with no parent).");
        HierarchyNote = Goal.Description;
        foreach (var leaf in _blocks.Where(b => b.IsLeaf)) leaf.ParseScale();
    }

    private static int Number(XElement element, string path)
        => (int?)element.XPathSelectElement(path) ?? throw new InvalidDataException($"A CDP model's {element.Name} needs {path}.");

    private sealed class Block
    {
        public int Index, Id, Level;
        public double Weight;
        public string Name, ScaleType, ScaleDetails, Description;
        public Block Parent;
        public readonly List<Block> Children = new();
        private double _min, _max;
        private string[] _items;

        public bool IsLeaf => Children.Count == 0;

        public double LocalWeight
        {
            get
            {
                var sum = Parent?.Children.Sum(c => c.Weight) ?? Weight;
                return sum > 0 ? Weight / sum : 0;
            }
        }

        /// <summary>The product of local weights from here up to <paramref name="ancestor"/>.</summary>
        public double WeightWithin(Block ancestor) => this == ancestor || Parent is null ? 1 : LocalWeight * Parent.WeightWithin(ancestor);

        public bool IsUnder(Block ancestor) => Parent is not null && (Parent == ancestor || Parent.IsUnder(ancestor));

        /// <summary>Fills the scores of the blocks above the rated leaves; null when a leaf below is unrated.</summary>
        public double? Score(double?[] scores)
        {
            if (IsLeaf) return scores[Index];
            double total = 0;
            foreach (var child in Children)
            {
                if (child.Score(scores) is not { } value) return scores[Index] = null;
                total += child.LocalWeight * value;
            }
            return scores[Index] = total;
        }

        public double? Rate(object value)
        {
            if (value is DBNull || value is string s && string.IsNullOrWhiteSpace(s)) return null;
            if (_items is not null)
            {
                var index = Array.IndexOf(_items, Convert.ToString(value, CultureInfo.InvariantCulture));
                return index < 0 ? null : _items.Length == 1 ? 1 : (_items.Length - 1 - index) / (double)(_items.Length - 1);
            }
            if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return null;
            return _max != _min ? Math.Clamp((number - _min) / (_max - _min), 0, 1) : 0;
        }

        public void ParseScale()
        {
            if (ScaleType.Contains("Verbal", StringComparison.OrdinalIgnoreCase))
            {
                _items = ScaleDetails.Split('|', StringSplitOptions.RemoveEmptyEntries);
                return;
            }
            var bounds = Regex.Match(ScaleDetails, @"^\s*\[\s*(\S+?)\s*-\s*(\S+)\s*\]\s*$");
            if (!ScaleType.Contains("Numeric", StringComparison.OrdinalIgnoreCase) || !bounds.Success)
                throw new InvalidDataException($"Lowest criterion '{Name}' needs a scale: PrimaryScaleType Numeric with ScaleDetails [min - max], or Verbal with a|b.");
            _min = double.Parse(bounds.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            _max = double.Parse(bounds.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
