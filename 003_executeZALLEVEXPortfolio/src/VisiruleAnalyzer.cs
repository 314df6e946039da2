/*
 * Connects a Prolog engine from IntServer to .NET data and drawing: it loads a model file, feeds
 * table rows to it as goals, reads its questions and renders the model as a bitmap. Goals are
 * built as text by the prolog helpers (TypeCoerce offers the same builders as instance methods)
 * and sent through callOneGoal or an initGoal, callGoal, exitGoal loop. Each reply is read by its
 * first character, E for error, F for fail and T for a solution, with the payload after index 8
 * split on '\x02'. Every analyzer uses the one engine from IntServer.Instance, and each
 * constructor calls loadProlog on it.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace executeZALLEVEXPortfolio {
/// <summary>
/// Instance versions of the prolog builders; none of them escapes quotes, so callers pass text
/// through quoteChars first when it may hold a single quote.
/// </summary>
public class TypeCoerce
{
    public string Str (string p)
    {
        return ("`" + p + "`");
    }
    public string Atm (string p)
    {
        return ("'" + p + "'");
    }
    public string Lst (string p)
    {
        return "[" + p + "]";
    }
    public string Lst (List<string> args)
    {
        return Lst(Arglist(args));
    }
    /// <summary>
    /// Joins the items with ", ", so [a, b, c] gives "a, b, c"; an empty list throws because
    /// args[0] is read before the loop.
    /// </summary>
    public string Arglist (List<string> args)
    {
        string arglist = args[0];
        for (int i = 1; i < args.Count; i++) {
            arglist += ", " + args[i];
        }
        return (arglist);
    }
    public string Trm (string functor, List<string> args)
    {
        return (functor + "(" + Arglist(args) + ")");
    }
}
/// <summary>
/// Static string builders for Prolog syntax: Atom wraps in single quotes, Str in backquotes, Lst in
/// brackets, and Term gives functor(arg1, arg2).
/// </summary>
public static class prolog
{
    public static string Str (string p)
    {
        return "`" + p + "`";
    }
    public static string Atom (string p)
    {
        return "'" + p + "'";
    }
    public static string Lst (string p)
    {
        return "[" + p + "]";
    }
    public static string Lst (List<string> args)
    {
        return Lst(Arglist(args));
    }
    public static string Arglist (List<string> args)
    {
        string arglist = args[0];
        for (int i = 1; i < args.Count; i++) {
            arglist += ", " + args[i];
        }
        return (arglist);
    }
    /// <summary>
    /// Term("f", [a, b]) gives "f(a, b)"; as with Arglist, an empty argument list throws.
    /// </summary>
    public static string Term (string functor, List<string> args)
    {
        return (functor + "(" + Arglist(args) + ")");
    }
}
public class VisiruleAnalyzer
{
    DataTable paths;
    /// <summary>
    /// The shared engine from IntServer.Instance, so every analyzer reads and writes the same goal
    /// state.
    /// </summary>
    public IntServer vr;
    /// <summary>
    /// Counts constructed analyzers not yet finalized; it is changed only through Interlocked, so
    /// finalizer threads and constructors do not race.
    /// </summary>
    private static int liveInstances;
    /// <summary>
    /// Takes h, s and v in the range 0 to 1. Example: h=0.5, s=1, v=1 gives varH=3, varI=3,
    /// fraction 0, so var1=0, var2=1, var3=0 and the result is R=0, G=255, B=255.
    /// </summary>
    public static Color ColorFromHSV (double h, double s, double v, int alpha)
    {
        double r = 0;
        double g = 0;
        double b = 0;

        if (s == 0)
        {
            r = v * 255.0;
            g = v * 255.0;
            b = v * 255.0;
        }
        else
        {
            double varH = h * 6;
            // h=1 would give sector 6, which has no case; mapping it to 0 makes hue 1 the same red
            // as hue 0.
            if (varH == 6) varH = 0; // H must be < 1
            int varI = (int) Math.Truncate(varH);
            double var1 = v * (1 - s);
            double var2 = v * (1 - s * (varH - Math.Floor(varH)));
            double var3 = v * (1 - s * (1 - (varH - Math.Floor(varH))));

            double varR, varG, varB;
            if (varI == 0) {varR = v; varG = var3; varB = var1;}
            else if (varI == 1) {varR = var2; varG = v; varB = var1;}
            else if (varI == 2) {varR = var1; varG = v; varB = var3;}
            else if (varI == 3) {varR = var1; varG = var2; varB = v;}
            else if (varI == 4) {varR = var3; varG = var1; varB = v;}
            else if (varI == 5) {varR = v; varG = var1; varB = var2;}
            else {varR = 0; varG = 0; varB = 0;}

            r = varR * 255.0;
            g = varG * 255.0;
            b = varB * 255.0;
        }
        return Color.FromArgb(alpha,(int)r, (int)g, (int)b);
    }
    /// <summary>
    /// Takes h, s and l in the range 0 to 1. Example: h=0, s=1, l=0.5 gives q=1, p=0; red samples
    /// t=1/3 and gets q=1, green samples t=0 and gets 0, blue wraps near 2/3 and gets about 0,
    /// giving pure red.
    /// </summary>
    public static Color ColorFromHSL (double h, double s, double l, int alpha)
    {
        double r = 0;
        double g = 0;
        double b = 0;

        if (s == 0)
        {
            b = g = r = l;
        }
        else
        {
            double q = l < 0.5 ? l * (1.0 + s) : l + s - l * s;
            double p = 2 * l - q;
            r = hueToRgb(p, q, h + (1.0f / 3.0f));
            g = hueToRgb(p, q, h);
            b = hueToRgb(p, q, h - (1.0f / 3.0f));
        }
        return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    /// <summary>
    /// Wraps t once into 0 to 1, then returns the channel for that point on the hue circle: rising
    /// from p to q, flat at q, falling back to p, then flat at p.
    /// </summary>
    private static double hueToRgb (double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < (1.0f / 6.0f)) return p + (q - p) * 6 * t;
        if (t < (1.0 / 2.0)) return q;
        if (t < (2.0f / 3.0f)) return p + (q - p) * ((2.0f / 3.0f) - t) * 6;
        return p;
    }
    public VisiruleAnalyzer ()
    {
        System.Threading.Interlocked.Increment(ref liveInstances);
        vr = IntServer.Instance;
        // Each new analyzer asks the shared engine to load again.
        vr.loadProlog("",256000);
    }
    /// <summary>
    /// The finalizer of the last live analyzer halts the engine obtained from IntServer.Instance.
    /// </summary>
    ~VisiruleAnalyzer () {
        if (System.Threading.Interlocked.Decrement(ref liveInstances) == 0)
            vr.haltProlog();
    }
    /// <summary>
    /// Sets the engine's file path to the file's folder first, so the model can find files relative
    /// to it, then returns the raw reply of load_model.
    /// </summary>
    public string  loadFiles (string filename)
    {
        List<string> filenames = new List<string> ();
        filenames.Add(prolog.Atom(quoteChars(filename)));
        string path = Path.GetDirectoryName(filename);
        callOneGoal("setfilepath('" + quoteChars(path) + "'). ");
        return callOneGoal(prolog.Term("load_model",filenames));
    }
    /// <summary>
    /// Each '\x02'-separated field after the reply's 8-character prefix becomes one question.
    /// </summary>
    public List<string> getQuestions ()
    {
        string [] qu = callOneGoal("get_questions").Substring(8).Split('\x02');
        List<string> questions = new List<string> ();
        foreach (string q in qu)
        {
            questions.Add(q);
        }
        return questions;
    }
    /// <summary>
    /// Resets the path state once for the whole table, then runs every row. Schema names are quoted
    /// here and runRow quotes them again, after which its Replace collapses the doubled quotes: age
    /// becomes 'age', then ''age'', then 'age'.
    /// </summary>
    public DataTable runAgainstTable (DataTable input, List<string> schema, List<string> mapping)
    {
        List<string> localschema = new List<string> ();
        callOneGoal("init_path");

        foreach (string attribute in schema)
        {
            localschema.Add(prolog.Atom(attribute));
        }
        DataTable output = input.Clone();
        output.TableName = "RunAgainstTable";
        output.Columns.Add("result", typeof(string));
        int i = 0;
        foreach (DataRow row in input.Rows)
        {
            string r = runRow(row, localschema, mapping);
            // ImportRow appends at the end, so counter i keeps pointing at the row just copied for
            // the result to go into.
            output.ImportRow(row);
            output.Rows[i++].SetField<string>("result",r);
        }
			
        // Marks every copied row Unchanged, so the returned table reports no pending edits.
        output.AcceptChanges();
        return output;
    }
    /// <summary>
    /// Passes the schema unquoted, so runRow's own quoting gives each name one pair of quotes. The
    /// result column is added after the import, and the single row then gets the reply.
    /// </summary>
    public DataTable runAgainstRow (DataRow row, List<string> schema, List<string> mapping)
    {
        callOneGoal("init_path");

        string r = runRow(row, schema, mapping);
        DataTable output = row.Table.Clone();
        output.TableName = "RunAgainstRow";
        output.ImportRow(row);
        output.Columns.Add("result", typeof(string));
        output.Rows[0].SetField<string>("result",r);
			
        output.AcceptChanges();
        return output;
    }

    /// <summary>
    /// Draws three layers in order: path lines from get_path first, then links from get_link, then
    /// nodes from get_node on top. A size reply of E or F returns null; otherwise 15 pixels are
    /// added to each side of the reported size.
    /// </summary>
    public Image visiruleImage ()
    {
        // Puts an arrowhead on the shared link pen, so every style-1 link points to its target.
        VisiruleAnalyzer.vr_properties.link.CustomEndCap = VisiruleAnalyzer.vr_properties.arrowcap;
        string size = callOneGoal("get_size");
        if (size[0] == 'E' || size[0] == 'F')
        {
            return null;
        }
        string [] size_p = size.Substring(8).Split('\x02');
        int width = 15 + int.Parse(size_p[0]);
        int height = 15 + int.Parse(size_p[1]);
        Bitmap newImage = new Bitmap(width, height);
        using (Graphics gfx = Graphics.FromImage(newImage))
        {
            // Start with a clean canvas
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gfx.Clear(VisiruleAnalyzer.vr_properties.canvas);
            vr.initGoal("get_path. ");
				
            List<Point> points = new List<Point> ();
            string result = vr.callGoal();
            while (result[0] == 'T')
            {
                points.Clear();
                // The first field is the path's weight and the rest are x,y pairs.
                string [] points_p = result.Substring(8).Split('\x02');
                double alpha = double.Parse(points_p[0]);
                for (int i = 1; i < points_p.Length; i+=2)
                {
                    int x = int.Parse(points_p[i]);
                    int y = int.Parse(points_p[i+1]);
                    points.Add(new Point (x,y));
                }
                gfx.FillRectangle(Brushes.White, 0, 0, 1, 1);
                try
                {
                    // The weight sets the colour and the width. Weight 0.5 gives hue 0.34, so the
                    // colour is about (0,255,10) and the width 15; weight 1 gives red and width
                    // 30. The alpha of 128 lets lines behind show through.
                    Pen apen = new Pen(ColorFromHSV((1.0-alpha) * (245.0/360.0), 1.0, 1.0, 128), 30.0f * (float)alpha);
                    apen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
                    apen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
                    // DrawLines needs at least two points, and the empty catch lets a bad path be
                    // skipped so the loop goes on to the next one.
                    gfx.DrawLines(apen, points.ToArray());
                }
                catch
                {
                }
                result = vr.callGoal();
            }
            vr.exitGoal();
            vr.initGoal("get_link. ");
            result = vr.callGoal();
            while (result[0] == 'T')
            {
                // Fields are x1, y1, x2, y2 and a style number; style 1 uses the arrowed link pen,
                // and any other style uses the plain elbow pen.
                string [] link_p = result.Substring(8).Split('\x02');
                int x1 = int.Parse(link_p[0]);
                int y1 = int.Parse(link_p[1]);
                int x2 = int.Parse(link_p[2]);
                int y2 = int.Parse(link_p[3]);
                int style = int.Parse(link_p[4]);
                gfx.FillRectangle(Brushes.White, 0, 0, 1, 1);
                try
                {
                    if (style == 1)
                    {
                        gfx.DrawLine(VisiruleAnalyzer.vr_properties.link, x1, y1, x2, y2);
                    }
                    else
                    {
                        gfx.DrawLine(VisiruleAnalyzer.vr_properties.elbow, x1, y1, x2, y2);
                    }
                }
                catch
                {
                }	
                result = vr.callGoal();
            }
            vr.exitGoal();
            vr.initGoal("get_node. ");
            result = vr.callGoal();
            while (result[0] == 'T')
            {
                // Fields are x, y, width, height, the node kind and its label. The kind picks a
                // brush from brsh, and a kind missing from that dictionary throws
                // KeyNotFoundException.
                string [] node_p = result.Substring(8).Split('\x02');
                int x = int.Parse(node_p[0]);
                int y = int.Parse(node_p[1]);
                int w = int.Parse(node_p[2]);
                int h = int.Parse(node_p[3]);
                Brush b = VisiruleAnalyzer.vr_properties.brsh[node_p[4]];
                string txt = node_p[5];

                Rectangle rch = new Rectangle(x, y, w, h);
                // Free text has no box or border; only its label is drawn.
                if (node_p[4] != "freetext")
                {
                    gfx.FillRectangle(b, rch);
                    gfx.DrawRectangle(VisiruleAnalyzer.vr_properties.link, rch);
                }
                StringFormat sf = new StringFormat();
                sf.LineAlignment = StringAlignment.Center;
                sf.Alignment = StringAlignment.Center;
                gfx.DrawString(txt, VisiruleAnalyzer.vr_properties.font, VisiruleAnalyzer.vr_properties.textBrush, new RectangleF(x,y,w,h), sf);
                result = vr.callGoal();
            }
            vr.exitGoal();

        }
        return (newImage);
    }

    /// <summary>
    /// Builds runagainstrow([row values], [schema], [mapping], 'run') and turns the reply into
    /// "ERROR ..." for E, "FAIL" for F, or the payload after index 8. The mapping entries go in as
    /// given, with no quoting.
    /// </summary>
    string runRow(DataRow row, List<string> schema, List<string> mapping)
    {
        List<string> prologsearch = new List<string> ();
        List<string> localschema = new List<string> ();
        List<string> localmapping = new List<string> ();
        List<string> localrow = new List<string> ();
        foreach (string attribute in schema)
        {
            localschema.Add(prolog.Atom(attribute).Replace("''","'"));
        }
        foreach (string map in mapping)
        {
            localmapping.Add(map);
        }
        foreach (object r in row.ItemArray)
        {
            // Strings and database nulls are quoted as atoms; other values go in as their ToString text.
            if (r.GetType().Equals(typeof(string)) || r == DBNull.Value)
            {
                // A database null becomes the atom '' because DBNull's text is empty.
                localrow.Add(prolog.Atom(quoteChars(r.ToString())));
            }
            else
            {
                localrow.Add(r.ToString());
            }
        }
        prologsearch.Add(prolog.Lst(localrow));
        prologsearch.Add(prolog.Lst(localschema));
        prologsearch.Add(prolog.Lst(localmapping));
        prologsearch.Add(prolog.Atom("run"));

        string goal = prolog.Term("runagainstrow",prologsearch);
        string str = callOneGoal(goal);
        string output;
        if (str[0] == 'E') // error
        {
            output = "ERROR " + str.Substring(8);
        }
        else if (str[0] == 'F') // fail
        {
            output = "FAIL";	
        }
        else
        {
            output = str.Substring(8);
        }
        return output;
    }

    /// <summary>
    /// Doubles each single quote so the text can sit inside a quoted atom: it's becomes it''s,
    /// which gives 'it''s' once wrapped. Null is passed through unchanged.
    /// </summary>
    private static string quoteChars (string p)
    {
        return p == null ? null : p.Replace("'", "''");
    }

    public string getPaths ()
    {
        // Returns only the first path reply, as raw text with its status prefix.
        return callOneGoal("get_path . ");
    }

    public string callOneGoal (string goal)
    {
        // Only the first solution is read before the goal is closed. An init error comes back
        // as the raw reply.
        string initstr = vr.initGoal(goal + " . ");
        if (initstr[0] == 'E')
        {
            return (initstr);
        }
        // The first solution is read here, and exitGoal is called afterward so that the next
        // initGoal starts on a closed goal.
        string resultstr = vr.callGoal();
        vr.exitGoal();
        return (resultstr);
    }

    /// <summary>
    /// Drawing resources shared by every analyzer. The keys of brsh must match the node kinds
    /// returned by get_node.
    /// </summary>
    private static class vr_properties
    {
        public static Dictionary<string, Brush> brsh =
            new Dictionary<string, Brush>()
            {
                {"start",new SolidBrush(Color.FromArgb(85,255,28))},
                {"end",new SolidBrush(Color.FromArgb(255,0,0))},
                {"expression",new SolidBrush(Color.FromArgb(255,255,255))},
                {"statement",new SolidBrush(Color.FromArgb(153,204,255))},
                {"code",new SolidBrush(Color.FromArgb(0,204,255))},
                {"freetext",new SolidBrush(Color.AliceBlue)},
                {"single_choice",new SolidBrush(Color.FromArgb(255,255,204))},
                {"multiple_choice",new SolidBrush(Color.FromArgb(255,204,153))},
                {"number_input",new SolidBrush(Color.FromArgb(204,255,153))},
                {"integer_input",new SolidBrush(Color.FromArgb(153,204,153))},
                {"name_input",new SolidBrush(Color.FromArgb(255,153,204))},
                {"set_input",new SolidBrush(Color.FromArgb(255,204,204))},
                {"elbow",new SolidBrush(Color.FromArgb(255,0,0))},
                {"continue",new SolidBrush(Color.FromArgb(255,204,0))},
            };
        public static Font font = SystemFonts.DefaultFont;
        public static Brush textBrush = new SolidBrush(Color.Black);
        public static Color canvas = Color.AliceBlue;
        /// <summary>
        /// Used for both style-1 links and node borders, and visiruleImage adds the arrow end cap
        /// to it.
        /// </summary>
        public static Pen link = new Pen(Color.Black, 0.5f);
        public static Pen elbow = new Pen(Color.Black, 0.5f);
        public static System.Drawing.Drawing2D.AdjustableArrowCap arrowcap = new System.Drawing.Drawing2D.AdjustableArrowCap(5, 5);
    }
}
} // End namespace
