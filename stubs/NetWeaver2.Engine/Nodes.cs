// Stand-in for the NetWeaver2.Engine node classes: the nodes of a knowledge base read by
// DKnowledgeBase (see KnowledgeBase.cs for the model file format). Truth values run from -1 (false)
// to +1 (true); 0 is undetermined.
namespace NetWeaver2.Engine;

public enum DClassIDEnum
{
    nwNode,
    nwCurve,
    nwPoint,
    nwNumNode,
}

/// <summary>The math functions of a DFuncNode.</summary>
public enum NW_NodeCodes
{
    NWOP_MIN, NWOP_MAX, NWOP_AVE, NWOP_AVENZ, NWOP_COS, NWOP_SIN, NWOP_TAN, NWOP_COSH, NWOP_SINH,
    NWOP_TANH, NWOP_ACOS, NWOP_ASIN, NWOP_LN, NWOP_EXP, NWOP_SQRT, NWOP_ABS, NWOP_CEIL, NWOP_FLOOR,
    NWOP_ROUND, NWOP_D2R, NWOP_R2D, NWOP_ATAN, NWOP_LOG, NWOP_POW, NWOP_MOD,
}

/// <summary>The error a call reports; null or ErrorNumber 0 means success.</summary>
public class NWError
{
    public int ErrorNumber;
    public string ErrorDescription;
}

public class DDbLink
{
    public string fieldname;
}

/// <summary>A named object that may carry documentation and a hyperlink.</summary>
public class DDocumentObject
{
    internal string Name = string.Empty;
    internal readonly List<string> Docs = new();
    internal string Link;

    public string GetName() => Name;
    public int DocCount() => Docs.Count;
    public bool HasHyperLink() => !string.IsNullOrEmpty(Link);
    public string GetHyperLink() => Link ?? string.Empty;
    /// <summary>Documentation entry i as a public (Flags 0), untranslated plain-text document.</summary>
    public LannenoUtils.TranslatedText.TLannenoTranslatedRtfDocItem GetDoc(int index) =>
        new() { Key = Name, Original = new() { Text = Docs[index] } };
}

public class DNode : DDocumentObject
{
    internal readonly List<DNode> Children = new();
    internal DKnowledgeBase Kb;
    internal string Hint = string.Empty;

    /// <summary>The value of the last evaluation.</summary>
    public double Value { get; protected set; }
    public virtual bool Ignore => false;

    public virtual DClassIDEnum ClassID() => DClassIDEnum.nwNode;
    public int ChildrenCount() => Children.Count;
    public DNode GetChild(int index) => Children[index];
    public string GetHint() => Hint;

    public double Evaluate() => Value = Compute();

    internal virtual double Compute() => 0;

    /// <summary>Values of the children that are not ignored.</summary>
    internal IEnumerable<double> Active() => Children.Where(c => !c.Ignore).Select(c => c.Evaluate());
}

/// <summary>A named topic or variable of the knowledge base; its body is its only child.</summary>
public class DBossNode : DNode
{
    private bool _evaluating;
    internal string DisplayName = string.Empty;

    public int ID { get; internal set; }
    public bool PersistentIgnore { get; set; }
    public bool ConditionalIgnore { get; set; }
    public override bool Ignore => PersistentIgnore || ConditionalIgnore;

    public string GetDisplayName() => DisplayName;

    /// <summary>
    /// Adds this node and, down to <paramref name="depth"/> levels (this node being the first), the
    /// nodes its body refers to; <paramref name="topicsOnly"/> leaves the data variables out.
    /// </summary>
    public void CollectAntecedents(DBossNodeList list, int depth, bool topicsOnly)
    {
        if (list.Contains(this)) return;
        list.Add(this);
        if (depth <= 1) return;
        foreach (var boss in References(this).Distinct())
        {
            if (!(topicsOnly && boss is DSimpleVarNode))
                boss.CollectAntecedents(list, depth - 1, topicsOnly);
        }
    }

    private static IEnumerable<DBossNode> References(DNode node)
    {
        foreach (var child in node.Children)
        {
            if (child is DProxyNode proxy && proxy.ItsBoss() is { } boss) yield return boss;
            foreach (var inner in References(child)) yield return inner;
        }
    }

    internal override double Compute()
    {
        // A topic that refers back to itself reads as undetermined instead of recursing forever.
        if (_evaluating || Children.Count == 0) return 0;
        _evaluating = true;
        try { return Children[0].Evaluate(); }
        finally { _evaluating = false; }
    }
}

public class DBossNodeList : List<DBossNode>
{
}

public class DGoalNode : DBossNode
{
}

public class DGoalGroupNode : DBossNode
{
}

/// <summary>A number computed from its body.</summary>
public class DCalcedVarNode : DBossNode
{
}

/// <summary>A data variable; its value comes from the bound input column (NaN when missing).</summary>
public class DSimpleVarNode : DBossNode
{
    internal double Current = double.NaN;

    public DDbLink DbLink { get; internal set; }

    internal override double Compute() => Current;
}

/// <summary>A reference to a boss node.</summary>
public class DProxyNode : DNode
{
    internal DBossNode Boss;
    internal readonly List<DNode> Args = new();

    public DBossNode ItsBoss() => Boss;
    public int ArgCount() => Args.Count;
    public DNode GetArg(int index) => Args[index];
    public override bool Ignore => Boss?.Ignore ?? false;

    internal override double Compute() => Boss.Evaluate();
}

public class DGoalHolderNode : DProxyNode
{
}

public class DVarHolderNode : DProxyNode
{
}

/// <summary>
/// A fuzzy curve over a variable: the variable's value is mapped to a truth value by linear
/// interpolation between the points, held flat beyond the end points. A missing value reads as
/// undetermined and counts as missing data.
/// </summary>
public class DFuzzyCurveNode : DProxyNode
{
    public override DClassIDEnum ClassID() => DClassIDEnum.nwCurve;

    internal override double Compute()
    {
        var points = (DFuzzyArgNode)Args[0];
        var x = Boss.Evaluate();
        Kb.CurvesRead++;
        if (double.IsNaN(x))
        {
            Kb.CurvesMissing++;
            return 0;
        }
        var xs = points.Xs;
        var ys = points.Ys;
        if (x <= xs[0]) return ys[0];
        for (var i = 1; i < xs.Length; i++)
        {
            if (x <= xs[i])
                return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }
        return ys[^1];
    }
}

/// <summary>The points of a fuzzy curve, x ascending.</summary>
public class DFuzzyArgNode : DNode
{
    internal double[] Xs = Array.Empty<double>();
    internal double[] Ys = Array.Empty<double>();

    public int ValidPointCount() => Xs.Length;

    public void GetPoints(ref double[] xs, ref double[] ys)
    {
        xs = (double[])Xs.Clone();
        ys = (double[])Ys.Clone();
    }
}

public class DCoordinatePairNode : DNode
{
    public override DClassIDEnum ClassID() => DClassIDEnum.nwPoint;
}

/// <summary>A constant number.</summary>
public class DKNode : DNode
{
    internal double Constant;

    public override DClassIDEnum ClassID() => DClassIDEnum.nwNumNode;
    internal override double Compute() => Constant;
}

/// <summary>AND: the least true of its (not ignored) arguments.</summary>
public class DAndNode : DNode
{
    internal override double Compute() => Active().DefaultIfEmpty(0).Min();
}

/// <summary>OR: the most true of its (not ignored) arguments.</summary>
public class DOrNode : DNode
{
    internal override double Compute() => Active().DefaultIfEmpty(0).Max();
}

/// <summary>UNION: the mean of its (not ignored) arguments.</summary>
public class DUnionNode : DNode
{
    internal override double Compute() => Active().DefaultIfEmpty(0).Average();
}

public class DNotNode : DNode
{
    internal override double Compute() => -Children[0].Evaluate();
}

/// <summary>Takes the argument after the selector whose position the rounded selector gives.</summary>
public class DSwitchNode : DNode
{
    public int ArgCount() => Children.Count;
    public DNode GetArg(int index) => Children[index];

    internal override double Compute()
    {
        var selector = Children[0].Evaluate();
        if (double.IsNaN(selector)) return 0;
        var index = (int)Math.Clamp(Math.Round(selector), 0, Children.Count - 2);
        return Children[index + 1].Evaluate();
    }
}

public class DFuncNode : DNode
{
    public NW_NodeCodes fFuncCode;

    internal override double Compute()
    {
        var a = Children.Select(c => c.Evaluate()).ToArray();
        return fFuncCode switch
        {
            NW_NodeCodes.NWOP_MIN => a.Min(),
            NW_NodeCodes.NWOP_MAX => a.Max(),
            NW_NodeCodes.NWOP_AVE => a.Average(),
            NW_NodeCodes.NWOP_AVENZ => a.Where(v => v != 0).DefaultIfEmpty(0).Average(),
            NW_NodeCodes.NWOP_COS => Math.Cos(a[0]),
            NW_NodeCodes.NWOP_SIN => Math.Sin(a[0]),
            NW_NodeCodes.NWOP_TAN => Math.Tan(a[0]),
            NW_NodeCodes.NWOP_COSH => Math.Cosh(a[0]),
            NW_NodeCodes.NWOP_SINH => Math.Sinh(a[0]),
            NW_NodeCodes.NWOP_TANH => Math.Tanh(a[0]),
            NW_NodeCodes.NWOP_ACOS => Math.Acos(a[0]),
            NW_NodeCodes.NWOP_ASIN => Math.Asin(a[0]),
            NW_NodeCodes.NWOP_ATAN => Math.Atan(a[0]),
            NW_NodeCodes.NWOP_LN => Math.Log(a[0]),
            NW_NodeCodes.NWOP_LOG => Math.Log10(a[0]),
            NW_NodeCodes.NWOP_EXP => Math.Exp(a[0]),
            NW_NodeCodes.NWOP_SQRT => Math.Sqrt(a[0]),
            NW_NodeCodes.NWOP_ABS => Math.Abs(a[0]),
            NW_NodeCodes.NWOP_CEIL => Math.Ceiling(a[0]),
            NW_NodeCodes.NWOP_FLOOR => Math.Floor(a[0]),
            NW_NodeCodes.NWOP_ROUND => Math.Round(a[0]),
            NW_NodeCodes.NWOP_D2R => a[0] * Math.PI / 180,
            NW_NodeCodes.NWOP_R2D => a[0] * 180 / Math.PI,
            NW_NodeCodes.NWOP_POW => Math.Pow(a[0], a[1]),
            _ => a[0] % a[1],
        };
    }
}
