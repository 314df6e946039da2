/*
 * Runs a portfolio selection through a goal-based engine reached via vranalyzer, and writes the
 * result as JSON. Main picks one of two flows by args[0]. Each flow reads item data as XML into a
 * DataTable, trims it to the key, cost and benefit columns, and sends a funding table and the item
 * rows to the engine. It then runs forward_chaining_portfolio once per enabled mode and reads the
 * ranked items back. Both flows share the static vranalyzer and OutputPath, and the engine calls
 * go in a fixed order: load, change directory, ensure_loaded(dataloader), funding table, data,
 * processing, fetch, report. The fetched rows get running totals and a rank, are serialised as XML
 * with schema, and are written with the engine's report to the output path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace executeZALLEVEXPortfolio
{
    /// <summary>
    /// Keeps the engine handle and the output path in static fields, so Main and every helper work
    /// on the same engine session.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Default output folder under the user's Documents folder, with backslash separators built
        /// into the string. ResolveOutputPath creates it and puts results.txt in it when no --out
        /// option is given.
        /// </summary>
        public static string ZALLEVEXDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\EMDS8_Projects\\server87\\Portfolio\\";
        /// <summary>
        /// Holds the raw input XML text that Main parses; each flow reassigns it.
        /// </summary>
        static string DatabaseInfo = string.Empty;
        /// <summary>
        /// Shared engine handle, created first in Main. Every helper sends its goals through it, so
        /// each one sees what earlier calls loaded.
        /// </summary>
        public static VisiruleAnalyzer vranalyzer;
        /// <summary>
        /// Set once at the start of Main and used by WriteResults in both flows.
        /// </summary>
        private static string OutputPath;
        /// <summary>
        /// Needs args[0] to name a flow plus at least one more argument. With fewer arguments, or
        /// an unknown flow name, nothing runs and no file is written.
        /// </summary>
        static void Main(string[] args)
        {
            vranalyzer = new VisiruleAnalyzer();
            // The --out pair is removed before args[0] is checked, so it may appear anywhere. For
            // example, "--out r.json ProcessSimplePortfolio d.xml p.txt" leaves
            // ProcessSimplePortfolio at args[0].
            OutputPath = ResolveOutputPath(args, out args);

            if (args.Length > 1)
            {
                if (args[0] == "ProcessSimplePortfolio")
                {
                    // In this flow args[1] is the item data file, read whole as XML text.
                    DatabaseInfo = File.ReadAllText(args[1]);       // located at the resource file
                    string[] delimiters = new string[] { ";;;;;" };
                    // args[2] holds every parameter in one string, with fields separated by five
                    // semicolons. The split keeps empty fields so each field stays at its fixed
                    // position.
                    string[] parameterChunks = File.ReadAllText(args[2]).Split(delimiters, StringSplitOptions.None); // located at the 3rd number which is the task guid

                    // Fields 0 to 18 are read by position below, so a file with fewer than 19
                    // fields stops the run before any parsing.
                    if (parameterChunks.Length < 19)
                    {
                        throw new ArgumentException("Portfolio parameters require 19 positional fields; optional metadata fields may be empty.");
                    }

                    string key = parameterChunks[0];
                    string benefit = parameterChunks[1];
                    string budgetCode = parameterChunks[2];
                    string cost = parameterChunks[3];
                    // Parsed with the invariant culture, so the budget must use a dot as decimal
                    // separator on any machine, e.g. "2500.5".
                    double budget1 = Convert.ToDouble(parameterChunks[4], CultureInfo.InvariantCulture);
                    // Guid.Parse throws on any malformed field, which ends the run before the data
                    // file is parsed.
                    Guid portGuid = Guid.Parse(parameterChunks[5]);
                    Guid resGuid = Guid.Parse(parameterChunks[6]);
                    Guid taskGuid = Guid.Parse(parameterChunks[7]);
                    Guid assessTypGuid = Guid.Parse(parameterChunks[8]);
                    string assessmentTypeName = parameterChunks[9];
                    string action1 = parameterChunks[10];
                    string action2 = parameterChunks[11];
                    string action3 = parameterChunks[12];
                    // Convert.ToBoolean on a string accepts only "True" or "False" in any casing,
                    // with surrounding whitespace allowed; any other text throws.
                    bool Portfolio = Convert.ToBoolean(parameterChunks[13]);
                    bool CostOnly = Convert.ToBoolean(parameterChunks[14]);
                    bool BenefitsOnly = Convert.ToBoolean(parameterChunks[15]);
                    bool WithPortfolioBenefits = Convert.ToBoolean(parameterChunks[16]);
                    bool WithCostBenefitRatio = Convert.ToBoolean(parameterChunks[17]);
                    bool IsPortfolioUp = Convert.ToBoolean(parameterChunks[18]);
                    string InputRoot = string.Empty;
                    // The twentieth field is optional. InputRoot stays empty when it is missing.
                    // When WithPortfolioBenefits or WithCostBenefitRatio is set, InputRoot names
                    // the column that is ranked in place of the benefit column.
                    if (parameterChunks.Length > 19)
                    {
                        InputRoot = Convert.ToString(parameterChunks[19]);
                    }


                    // With an empty data file the flow ends here and no results file is written.
                    if (!string.IsNullOrEmpty(DatabaseInfo))
                    {
                        DataTable data = ConvertXmlStringToDataTable(DatabaseInfo);
                        if (!data.Columns.Contains(key))
                        {
                            throw new ArgumentException("Portfolio input is missing its configured unique key column: " + key);
                        }

                        // Keys are compared ordinally, so "A1" and "a1" are different keys. Blank
                        // or whitespace-only keys fail before the duplicate check, and the first
                        // repeated key found stops the run.
                        HashSet<string> knownKeys = new HashSet<string>(StringComparer.Ordinal);
                        foreach (DataRow dataRow in data.Rows)
                        {
                            string itemKey = Convert.ToString(dataRow[key], CultureInfo.InvariantCulture);
                            if (string.IsNullOrWhiteSpace(itemKey))
                            {
                                throw new ArgumentException("Portfolio input requires a nonblank unique key for every item.");
                            }

                            if (!knownKeys.Add(itemKey))
                            {
                                throw new ArgumentException("Portfolio input has duplicate unique key: " + itemKey);
                            }
                        }
                        // The parsed table must have a primary key. ConvertXmlStringToDataTable
                        // sets one from the first unique constraint or from the first column.
                        string dbPrimaryKey = data.PrimaryKey[0].ColumnName;
                        DatabaseInfo = File.ReadAllText(args[2]);
                        List<string> colnames = new List<string>();
                        int columnOrdinal = 0;
                        // Column trimming and every later step run only when the data has at least
                        // one row; an empty table ends the flow without output.
                        if (data.Rows.Count > 0)
                        {
                            // Decides which columns stay. Names are lower-cased with spaces turned
                            // into underscores, so a cost parameter "Total Cost" keeps a column
                            // named "total_cost". In the key and primary key comparisons, only the
                            // parameter side is lower-cased, with no underscore replacement.
                            foreach (DataColumn column in data.Columns)
                            {
                                bool foundamatch = false;
                                if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == dbPrimaryKey.ToLower())
                                {
                                    foundamatch = true;
                                }
                                if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == key.ToLower())
                                {
                                    foundamatch = true;
                                }
                                else if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == cost.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                                {
                                    foundamatch = true;
                                }
                                else if (WithPortfolioBenefits || WithCostBenefitRatio)
                                {
                                    if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == InputRoot.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                                    {
                                        foundamatch = true;
                                    }
                                }
                                else if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == benefit.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                                {
                                    foundamatch = true;
                                }
                                columnOrdinal++;
                                if (!foundamatch)
                                {
                                    colnames.Add(column.ColumnName);
                                }
                            }
                            // remove any shape column
                            if (colnames.Contains("Shape"))
                            {
                                colnames.Remove("Shape");
                            }
                            if (colnames.Contains("shape"))
                            {
                                colnames.Remove("shape");
                            }
                            // Shape and shape were taken off the drop list above, so a column with
                            // either spelling stays in data while every other unmatched column is
                            // removed.
                            foreach (string col in colnames)
                            {
                                data.Columns.Remove(col);
                            }

                            // The table sent to the engine has a fixed layout whatever the input
                            // names are: ItemId, Cost, Benefits, BudgetItem, PortfolioSort,
                            // InPortfolioSort. Both branches build the same columns.
                            DataTable datatable = new DataTable();
                            if (BenefitsOnly)
                            {
                                datatable.Columns.Add(new DataColumn("ItemId", typeof(int)));
                                datatable.Columns.Add(new DataColumn("Cost", typeof(decimal)));
                                datatable.Columns.Add(new DataColumn("Benefits", typeof(double)));
                                datatable.Columns.Add(new DataColumn("BudgetItem", Type.GetType("System.String")));
                                datatable.Columns.Add(new DataColumn("PortfolioSort", Type.GetType("System.Int32")));
                                datatable.Columns.Add(new DataColumn("InPortfolioSort", Type.GetType("System.Int32")));
                            }
                            else
                            {
                                datatable.Columns.Add(new DataColumn("ItemId", typeof(int)));
                                datatable.Columns.Add(new DataColumn("Cost", typeof(decimal)));
                                datatable.Columns.Add(new DataColumn("Benefits", typeof(double)));
                                datatable.Columns.Add(new DataColumn("BudgetItem", Type.GetType("System.String")));
                                datatable.Columns.Add(new DataColumn("PortfolioSort", Type.GetType("System.Int32")));
                                datatable.Columns.Add(new DataColumn("InPortfolioSort", Type.GetType("System.Int32")));
                            }
                            // Each input row is copied by column name. ItemId is typed int, so key
                            // values must convert to integers. In the two InputRoot modes,
                            // Benefits is taken from InputRoot instead of the benefit column.
                            foreach (DataRow dr in data.Rows)
                            {
                                var drnew = datatable.NewRow();
                                drnew["ItemId"] = dr[key];
                                drnew["Cost"] = dr[cost];
                                if (WithPortfolioBenefits || WithCostBenefitRatio)
                                {
                                    drnew["Benefits"] = dr[InputRoot];
                                }
                                else
                                {
                                    drnew["Benefits"] = dr[benefit];
                                }
                                datatable.Rows.Add(drnew);
                            }
                            // Every item is put under the single budget code Budget1, matching the
                            // one row of the funding table built below.
                            foreach (DataRow row in datatable.Rows)
                            {
                                row["BudgetItem"] = "Budget1";
                            }
                            // The same three columns are added to data so its rows carry the
                            // budget code too. If any of them already exists, Add throws and the
                            // empty catch skips the rest of this block, including the Budget1
                            // fill.
                            try
                            {
                                data.Columns.Add(new DataColumn("BudgetItem", Type.GetType("System.String")));
                                data.Columns.Add(new DataColumn("PortfolioSort", Type.GetType("System.Int32")));
                                data.Columns.Add(new DataColumn("InPortfolioSort", Type.GetType("System.Int32")));
                                foreach (DataRow row in data.Rows)
                                {
                                    row["BudgetItem"] = "Budget1";
                                }
                            }
                            catch (Exception ex)
                            { }

                            // The order is loadProlog, then chdir to the assembly's folder, then
                            // ensure_loaded(dataloader). The directory change comes before the
                            // load so that dataloader is found next to the program's assembly.
                            vranalyzer.vr.loadProlog("", 1000000);
                            vranalyzer.callOneGoal("chdir(D). ");

                            // Get the path to the DLL
                            string appPath = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                            // The folder path is placed between single quotes inside the goal
                            // text. Assembly.Location is the assembly's full file path, and
                            // GetDirectoryName strips the file name from it.
                            vranalyzer.callOneGoal($"chdir('{appPath}'). ");

                            vranalyzer.callOneGoal($"ensure_loaded(dataloader). ");


                            // One funding row: code Budget1 with 100 in budget1 and 0 in budget2
                            // and budget3. It is sent before any item data.
                            DataTable fundingtable = new DataTable();
                            fundingtable.Columns.Add("budgetCode", typeof(string));
                            fundingtable.Columns.Add("budget1", typeof(int));
                            fundingtable.Columns.Add("budget2", typeof(int));
                            fundingtable.Columns.Add("budget3", typeof(int));
                            var fundingRow = fundingtable.NewRow();

                            fundingRow[0] = "Budget1";
                            fundingRow[1] = 100;
                            fundingRow[2] = 0;
                            fundingRow[3] = 0;
                            fundingtable.Rows.Add(fundingRow);
                            ExportFundingTable(fundingtable);
                            // Each enabled flag runs in turn in this order, so one call can run
                            // several modes. Each mode re-sends the working table and calls
                            // forward_chaining_portfolio, and results are fetched once, after the
                            // last enabled mode. ExportDataToProlog writes cells in column ordinal
                            // order, so the branches reorder columns to control which value the
                            // engine reads second.
                            if (Portfolio)
                            {
                                // Cost starts second as built, but an earlier branch may have
                                // moved it. The search finds it by its lower-cased, trimmed name.
                                if (datatable.Columns[1].ColumnName != "Cost")
                                {
                                    int costOrdinal = 0;
                                    for (int ii = 0; ii < datatable.Columns.Count; ii++)
                                    {
                                        if (datatable.Columns[ii].ColumnName.ToLower().Trim() == "cost")
                                        {
                                            costOrdinal = ii;
                                            break;
                                        }
                                    }
                                    datatable.Columns[costOrdinal].SetOrdinal(1);
                                }
                                ExportDataToProlog(datatable, 1000);
                                // Mode cost. The sort order is "up" when IsPortfolioUp is true,
                                // otherwise "down". budget1 is passed as budgetA and the other two
                                // budgets as 0.
                                ProcessData(Convert.ToSingle(budget1, CultureInfo.InvariantCulture), 0, 0, "cost", IsPortfolioUp ? "up" : "down");
                            }
                            if (CostOnly)
                            {
                                // CostOnly puts Benefits second, e.g. ItemId, Cost, Benefits
                                // becomes ItemId, Benefits, Cost.
                                if (datatable.Columns[1].ColumnName != "benefit")
                                {
                                    int benefitOrdinal = 0;
                                    for (int ii = 0; ii < datatable.Columns.Count; ii++)
                                    {
                                        if (datatable.Columns[ii].ColumnName.ToLower().Trim() == "benefits")
                                        {
                                            benefitOrdinal = ii;
                                            break;
                                        }
                                    }
                                    datatable.Columns[benefitOrdinal].SetOrdinal(1);
                                }
                                ExportDataToProlog(datatable, 1000);
                                ProcessData(Convert.ToSingle(budget1, CultureInfo.InvariantCulture), 0, 0, "benefit", IsPortfolioUp ? "up" : "down");
                            }
                            if (BenefitsOnly)
                            {

                                // BenefitsOnly puts Cost second and Benefits third, undoing any
                                // earlier move. After CostOnly, ItemId, Benefits, Cost becomes
                                // ItemId, Cost, Benefits again.
                                if (datatable.Columns[1].ColumnName != "Cost")
                                {
                                    int costOrdinal = 0;
                                    for (int ii = 0; ii < datatable.Columns.Count; ii++)
                                    {
                                        if (datatable.Columns[ii].ColumnName.ToLower().Trim() == "cost")
                                        {
                                            costOrdinal = ii;
                                            break;
                                        }
                                    }
                                    datatable.Columns[costOrdinal].SetOrdinal(1);
                                }
                                // Both the singular and plural spellings are accepted here; if
                                // neither is found, the order is left as it is.
                                if (datatable.Columns[2].ColumnName.ToLower().Trim() != "benefits")
                                {
                                    int benefitOrdinal = -1;
                                    for (int ii = 0; ii < datatable.Columns.Count; ii++)
                                    {
                                        string colName = datatable.Columns[ii].ColumnName.ToLower().Trim();
                                        if (colName == "benefit" || colName == "benefits")
                                        {
                                            benefitOrdinal = ii;
                                            break;
                                        }
                                    }
                                    if (benefitOrdinal >= 0)
                                    {
                                        datatable.Columns[benefitOrdinal].SetOrdinal(2);
                                    }
                                }
                                ExportDataToProlog(datatable, 1000);
                                ProcessData(Convert.ToSingle(budget1, CultureInfo.InvariantCulture), 0, 0, "costbenefit", IsPortfolioUp ? "up" : "down");
                            }
                            if (WithPortfolioBenefits)
                            {
                                // Mode benefit reads the ranked value second, as in the CostOnly branch.
                                datatable.Columns["Benefits"].SetOrdinal(1);
                                ExportDataToProlog(datatable, 1000);
                                ProcessData(Convert.ToSingle(budget1, CultureInfo.InvariantCulture), 0, 0, "benefit", IsPortfolioUp ? "up" : "down");
                            }
                            if (WithCostBenefitRatio)
                            {
                                // Mode costbenefit reads the cost second, as in the BenefitsOnly branch.
                                datatable.Columns["Cost"].SetOrdinal(1);
                                ExportDataToProlog(datatable, 1000);
                                ProcessData(Convert.ToSingle(budget1, CultureInfo.InvariantCulture), 0, 0, "costbenefit", IsPortfolioUp ? "up" : "down");
                            }
                            {
                                Dictionary<string, string> ReturnResult = new Dictionary<string, string>();

                                // Any exception that reaches the outer catch is rethrown. No
                                // results file is written, and whatever the output path held
                                // before is left in place.
                                try
                                {
                                    // Items come back in the engine's layout from
                                    // GetNewPortfolioTable, with the column named Benefit and the
                                    // item id in ItemId.
                                    DataTable dataResults = FetchDataFromProlog(1000);
                                    // Unless key is already one of the engine's column names, it
                                    // is added as a string column. Each input row's key is
                                    // converted to an integer and copied into the first result row
                                    // whose ItemId matches. For example, input key "0042" matches
                                    // ItemId 42 and is copied as "0042".
                                    if (!dataResults.Columns.Contains(key))
                                    {
                                        dataResults.Columns.Add(new DataColumn(key, typeof(string)));
                                        foreach (DataRow inputRow in data.Rows)
                                        {
                                            foreach (DataRow resultRow in dataResults.Rows)
                                            {
                                                if (Convert.ToInt32(resultRow["ItemId"]) == Convert.ToInt32(inputRow[key]))
                                                {
                                                    resultRow[key] = inputRow[key];
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // When ranking used InputRoot, the engine's Benefit column is
                                    // renamed Prioritization. Benefit is then refilled with the
                                    // original benefit values, read again from the data file and
                                    // matched as integers on the key column and ItemId. Rows
                                    // without a match keep DBNull.
                                    if (WithPortfolioBenefits || WithCostBenefitRatio)
                                    {
                                        dataResults.Columns["Benefit"].ColumnName = "Prioritization";
                                        dataResults.Columns.Add(new DataColumn("Benefit", typeof(double)));
                                        // now update the this column with the newly added data
                                        DataTable originalData = ConvertXmlStringToDataTable(File.ReadAllText(args[1]));
                                        foreach (DataRow res in dataResults.Rows)
                                        {
                                            foreach (DataRow originalRow in originalData.Rows)
                                            {
                                                if (Convert.ToInt32(originalRow[key]) == Convert.ToInt32(res["ItemId"]))
                                                {
                                                    res["Benefit"] = originalRow[benefit];
                                                    break;
                                                }
                                            }
                                        }

                                    }

                                    // Three derived columns, filled below: running totals of
                                    // benefit and cost, and the final rank in ActSort.
                                    dataResults.Columns.Add(new DataColumn("CumBenefit", Type.GetType("System.Double")));
                                    dataResults.Columns.Add(new DataColumn("CumCost", Type.GetType("System.Double")));
                                    dataResults.Columns.Add(new DataColumn("ActSort", Type.GetType("System.Int32")));

                                    {
                                        // Keys are row indexes, so the sorted map visits selected
                                        // items in table order, not by PortfolioSort. A row counts
                                        // as selected when InPortfolioSort converts to true, which
                                        // is any nonzero number.
                                        SortedDictionary<int, int> portsort = new SortedDictionary<int, int>();
                                        try
                                        {
                                            int rowIndex = 0;
                                            foreach (DataRow rowA in dataResults.Rows)
                                            {
                                                // Every row starts with zero totals and rank -1, and
                                                // -1 marks rows that still need a rank in the second
                                                // pass. An exception stops this pass and leaves the
                                                // remaining rows unset.
                                                rowA["CumBenefit"] = 0;
                                                rowA["CumCost"] = 0;
                                                rowA["ActSort"] = -1;
                                                if (Convert.ToBoolean(rowA["InPortfolioSort"]))
                                                {
                                                    portsort.Add(rowIndex, Convert.ToInt32(rowA["ItemId"]));
                                                }
                                                rowIndex++;
                                            }
                                        }
                                        catch (Exception)
                                        { }

                                        // Selected rows are ranked first, then the others in table
                                        // order, with the totals running on across both groups.
                                        // Example: A selected (cost 10, benefit 5), B not selected
                                        // (4, 2), C selected (6, 3). A gets rank 1 with 5/10, C
                                        // rank 2 with 8/16, then B rank 3 with 10/20.
                                        int nextRank = 1;
                                        try
                                        {
                                            double cbsum = 0, ccsum = 0;
                                            foreach (KeyValuePair<int, int> kvp in portsort)
                                            {
                                                cbsum += Convert.ToDouble(dataResults.Rows[kvp.Key]["Benefit"]);
                                                ccsum += Convert.ToDouble(dataResults.Rows[kvp.Key]["Cost"]);
                                                dataResults.Rows[kvp.Key]["CumBenefit"] = cbsum;
                                                dataResults.Rows[kvp.Key]["CumCost"] = ccsum;
                                                // Only an InPortfolioSort of exactly 1 gets its rank
                                                // in this pass. Other selected values keep -1 and
                                                // are ranked in the pass below.
                                                if (Convert.ToDouble(dataResults.Rows[kvp.Key]["InPortfolioSort"]) == 1)
                                                {
                                                    dataResults.Rows[kvp.Key]["ActSort"] = nextRank;
                                                    nextRank++;
                                                }
                                            }
                                            foreach (DataRow rowB in dataResults.Rows)
                                            {
                                                if (Convert.ToInt32(rowB["ActSort"]) < 0)
                                                {
                                                    rowB["ActSort"] = nextRank;
                                                    cbsum += Convert.ToDouble(rowB["Benefit"]);
                                                    ccsum += Convert.ToDouble(rowB["Cost"]);
                                                    rowB["CumBenefit"] = cbsum;
                                                    rowB["CumCost"] = ccsum;
                                                    nextRank++;
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        { }

                                        // WriteXml includes the schema, so a reader can rebuild
                                        // the column types. A failure while writing is caught, and
                                        // Results then holds whatever the writer had received.
                                        StringWriter writer = new StringWriter();
                                        try
                                        {
                                            try
                                            {
                                                // This rename throws when another column is already
                                                // called ItemId. The empty catch lets the XML still
                                                // be written, with the key column under its own
                                                // name.
                                                dataResults.Columns[key].ColumnName = "ItemId";
                                            }
                                            catch (Exception)
                                            { }
                                            dataResults.TableName = "resultsTbl";
                                            dataResults.WriteXml(writer, XmlWriteMode.WriteSchema, true);
                                        }
                                        catch (Exception ex)
                                        { }
                                        string Results = writer.ToString();
                                        // The layer is named from action1 (field 10); the second
                                        // flow uses assessmentTypeName instead.
                                        string LayerName = "Portfolio for task " + action1;
                                        // Report lines are joined with three dashes, e.g. "Total:
                                        // 12---Left: 3"; an empty list gives an empty string.
                                        string report = string.Join("---", GetReport());
                                        // The results XML is nested as a plain string value next
                                        // to the report, layer name and fixed table name.
                                        string json = JsonConvert.SerializeObject(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                            {
                                                { "Report",report },
                                                { "Results", Results },
                                                { "LayerName", LayerName },
                                                { "tableNames", "tmpPortfolioView" }
                                            });
                                        // Replaces any file already at OutputPath.
                                        WriteResults(OutputPath, json);
                                    }
                                }
                                catch (Exception ex)
                                { throw; }
                            }
                        }
                    }
                }
                else if (args[0] == "ProcessPortfolioWithPortfolio")
                {
                    string[] delimiters = new string[] { ";;;;;" };
                    // In this flow args[1] is the parameter file. The item data and the funding
                    // rows arrive inside it as XML in fields 17 and 18, not as separate files.
                    string[] parameterChunks = File.ReadAllText(args[1]).Split(delimiters, StringSplitOptions.None); // located at the 3rd number which is the task guid
                    if (parameterChunks.Length < 19)
                    {
                        throw new ArgumentException("Portfolio parameters require 19 positional fields; optional metadata fields may be empty.");
                    }

                    string key = parameterChunks[0];
                    string benefit = parameterChunks[1];
                    string budgetCode = parameterChunks[2];
                    string cost = parameterChunks[3];
                    double budget1 = Convert.ToDouble(parameterChunks[4], CultureInfo.InvariantCulture);
                    Guid portGuid = Guid.Parse(parameterChunks[5]);
                    Guid resGuid = Guid.Parse(parameterChunks[6]);
                    Guid taskGuid = Guid.Parse(parameterChunks[7]);
                    Guid assessTypGuid = Guid.Parse(parameterChunks[8]);
                    string assessmentTypeName = parameterChunks[9];
                    string action1 = parameterChunks[10];
                    string action2 = parameterChunks[11];
                    string action3 = parameterChunks[12];
                    bool Portfolio = Convert.ToBoolean(parameterChunks[13]);
                    bool CostOnly = Convert.ToBoolean(parameterChunks[14]);
                    bool BenefitsOnly = Convert.ToBoolean(parameterChunks[15]);
                    bool WithPortfolioBenefits = Convert.ToBoolean(parameterChunks[16]);
                    // Fields 17 and 18 hold whole XML documents, so they must not contain the
                    // five-semicolon separator.
                    string PortfolioInputDataXml = parameterChunks[17];
                    string PortfolioResultsDataXml = parameterChunks[18];
                    DatabaseInfo = PortfolioInputDataXml;

                    // With empty input XML nothing runs and no file is written.
                    if (!string.IsNullOrEmpty(DatabaseInfo))
                    {
                        DataTable data = ConvertXmlStringToDataTable(DatabaseInfo);
                        // The input XML must yield a primary key; ConvertXmlStringToDataTable
                        // supplies one when it can.
                        string dbPrimaryKey = data.PrimaryKey[0].ColumnName;
                        List<string> colnames = new List<string>();
                        DataTable PreviousPortfolioInput = ConvertXmlStringToDataTable(PortfolioInputDataXml);
                        // The second XML document serves as the funding table. Its first row's
                        // first three columns are read below as budgets A, B and C, and all of its
                        // rows are sent with add_percent_table.
                        DataTable fundingtable = ConvertXmlStringToDataTable(PortfolioResultsDataXml);
                        // Only the primary key, cost and benefit columns survive here. Unlike the
                        // first flow, no separate key or InputRoot column is kept, and no
                        // unique-key check is made.
                        foreach (DataColumn column in data.Columns)
                        {
                            bool foundamatch = false;
                            if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == dbPrimaryKey.ToLower())
                            {
                                foundamatch = true;
                            }
                            else if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == cost.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                            {
                                foundamatch = true;
                            }
                            else if (column.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == benefit.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                            {
                                foundamatch = true;
                            }
                            if (!foundamatch)
                            {
                                colnames.Add(column.ColumnName);
                            }
                        }
                        // remove any shape column
                        if (colnames.Contains("Shape"))
                        {
                            colnames.Remove("Shape");
                        }
                        if (colnames.Contains("shape"))
                        {
                            colnames.Remove("shape");
                        }
                        // remove all the non essential columns
                        foreach (string col in colnames)
                        {
                            data.Columns.Remove(col);
                        }
                        DataTable datatable = new DataTable();
                        // The three columns are added empty, and ExportDataToProlog sends their
                        // DBNull cells as "0".
                        data.Columns.Add(new DataColumn("BudgetItem", Type.GetType("System.String")));
                        data.Columns.Add(new DataColumn("PortfolioSort", Type.GetType("System.Int32")));
                        data.Columns.Add(new DataColumn("InPortfolioSort", Type.GetType("System.Int32")));

                        // Same start-up order as the first flow: load, change to the assembly
                        // folder, then ensure_loaded(dataloader).
                        vranalyzer.vr.loadProlog("", 100000);
                        vranalyzer.callOneGoal("chdir(D). ");

                        // Get the path to the DLL
                        string appPath = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                        vranalyzer.callOneGoal($"chdir('{appPath}'). ");

                        vranalyzer.callOneGoal($"ensure_loaded(dataloader). ");


                        ExportFundingTable(fundingtable);
                        // Data is sent once, in the XML's column order, before any mode runs; no
                        // mode reorders columns in this flow.
                        ExportDataToProlog(data, 1000);
                        if (Portfolio)
                        {
                            // In this flow the sort order follows WithPortfolioBenefits: "up" when
                            // it is true. The budgets are the funding row's columns 0, 1 and 2
                            // converted to float.
                            ProcessData(Convert.ToSingle(fundingtable.Rows[0][0]), Convert.ToSingle(fundingtable.Rows[0][1], CultureInfo.InvariantCulture), Convert.ToSingle(fundingtable.Rows[0][2], CultureInfo.InvariantCulture), "cost", WithPortfolioBenefits ? "up" : "down");
                        }
                        if (CostOnly)
                        {
                            ProcessData(Convert.ToSingle(fundingtable.Rows[0][0], CultureInfo.InvariantCulture), Convert.ToSingle(fundingtable.Rows[0][1], CultureInfo.InvariantCulture), Convert.ToSingle(fundingtable.Rows[0][2]), "benefit", WithPortfolioBenefits ? "up" : "down");
                        }
                        if (BenefitsOnly)
                        {
                            ProcessData(Convert.ToSingle(fundingtable.Rows[0][0], CultureInfo.InvariantCulture), Convert.ToSingle(fundingtable.Rows[0][1], CultureInfo.InvariantCulture), Convert.ToSingle(fundingtable.Rows[0][2], CultureInfo.InvariantCulture), "costbenefit", WithPortfolioBenefits ? "up" : "down");
                        }
                        {
                            DataTable dataResults = FetchDataFromProlog(1000);

                            {
                                // Duplicate PortfolioSort values among selected rows make Add
                                // throw, and nothing catches it here, so the run ends without
                                // output.
                                SortedDictionary<int, int> portsort = new SortedDictionary<int, int>();
                                foreach (DataRow rowA in dataResults.Rows)
                                {
                                    if (Convert.ToBoolean(rowA["InPortfolioSort"]))
                                    {
                                        portsort.Add(Convert.ToInt32(rowA["PortfolioSort"]), Convert.ToInt32(rowA["ItemId"]));
                                    }
                                }
                                dataResults.Columns.Add(new DataColumn("CumBenefit", Type.GetType("System.Double")));
                                dataResults.Columns.Add(new DataColumn("CumCost", Type.GetType("System.Double")));
                                dataResults.Columns.Add(new DataColumn("ActSort", Type.GetType("System.Int32")));

                                // The ranking pass below rebuilds this map keyed by row index, as
                                // in the first flow, so selected rows are visited in table order.
                                portsort.Clear();
                                try
                                {
                                    int rowIndex = 0;
                                    foreach (DataRow rowA in dataResults.Rows)
                                    {
                                        rowA["CumBenefit"] = 0;
                                        rowA["CumCost"] = 0;
                                        rowA["ActSort"] = -1;
                                        if (Convert.ToBoolean(rowA["InPortfolioSort"]))
                                        {
                                            portsort.Add(rowIndex, Convert.ToInt32(rowA["ItemId"]));
                                        }
                                        rowIndex++;
                                    }
                                }
                                catch (Exception)
                                { }

                                // Ranks selected rows first and then the rest, with running
                                // benefit and cost totals, exactly as in the first flow's worked
                                // example.
                                int nextRank = 1;
                                try
                                {
                                    double cbsum = 0, ccsum = 0;
                                    foreach (KeyValuePair<int, int> kvp in portsort)
                                    {
                                        cbsum += Convert.ToDouble(dataResults.Rows[kvp.Key]["Benefit"]);
                                        ccsum += Convert.ToDouble(dataResults.Rows[kvp.Key]["Cost"]);
                                        dataResults.Rows[kvp.Key]["CumBenefit"] = cbsum;
                                        dataResults.Rows[kvp.Key]["CumCost"] = ccsum;
                                        if (Convert.ToDouble(dataResults.Rows[kvp.Key]["InPortfolioSort"]) == 1)
                                        {
                                            dataResults.Rows[kvp.Key]["ActSort"] = nextRank;
                                            nextRank++;
                                        }
                                    }
                                    foreach (DataRow rowB in dataResults.Rows)
                                    {
                                        if (Convert.ToInt32(rowB["ActSort"]) < 0)
                                        {
                                            rowB["ActSort"] = nextRank;
                                            cbsum += Convert.ToDouble(rowB["Benefit"]);
                                            ccsum += Convert.ToDouble(rowB["Cost"]);
                                            rowB["CumBenefit"] = cbsum;
                                            rowB["CumCost"] = ccsum;
                                            nextRank++;
                                        }
                                    }
                                }
                                catch (Exception)
                                { }

                                StringWriter writer = new StringWriter();
                                // Column 0 is ItemId. It is given the primary key column's name,
                                // and then the column named key is renamed to ItemId. When key and
                                // dbPrimaryKey are the same name, column 0 ends up called ItemId
                                // again.
                                dataResults.Columns[0].ColumnName = dbPrimaryKey;
                                // The table name becomes the element name in the XML: portresults
                                // here, resultsTbl in the first flow.
                                dataResults.TableName = "portresults";
                                dataResults.Columns[key].ColumnName = "ItemId";
                                dataResults.WriteXml(writer, XmlWriteMode.WriteSchema, true);
                                string Results = writer.ToString();
                                string LayerName = "Portfolio for task " + assessmentTypeName;
                                string report = string.Join("---", GetReport());
                                string json = JsonConvert.SerializeObject(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    { "Report", report },
                                    { "Results", Results },
                                    { "LayerName", LayerName },
                                    { "tableNames", "tmpPortfolioView" }
                                });
                                // Replaces any file already at OutputPath with the JSON built
                                // above.
                                WriteResults(OutputPath, json);
                            }
                        }
                    }
                }
            }
        } // end of main

        /// <summary>
        /// Returns the value after the first "--out" and removes both entries from the arguments.
        /// The loop stops before the last entry, so a trailing "--out" with nothing after it stays
        /// in the arguments. Without the option, the default folder is created if needed,
        /// results.txt inside it is returned, and args is passed through unchanged.
        /// </summary>
        private static string ResolveOutputPath(string[] args, out string[] remaining)
        {
            List<string> filtered = new List<string>(args);
            for (int index = 0; index < filtered.Count - 1; index += 1)
            {
                if (filtered[index] == "--out")
                {
                    string path = filtered[index + 1];
                    filtered.RemoveAt(index + 1);
                    filtered.RemoveAt(index);
                    remaining = filtered.ToArray();
                    return path;
                }
            }

            if (!Directory.Exists(ZALLEVEXDirectory))
            {
                Directory.CreateDirectory(ZALLEVEXDirectory);
            }

            remaining = args;
            return Path.Combine(ZALLEVEXDirectory, "results.txt");
        }

        /// <summary>
        /// Creates the parent folder when the path has one; a bare file name has no directory part
        /// and is written relative to the current directory. Any existing file is deleted first,
        /// then the whole text is written.
        /// </summary>
        private static void WriteResults(string path, string contents)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.WriteAllText(path, contents);
        }

        /// <summary>
        /// Asks the engine for seven report values and labels them. A reply starting with 'T' has
        /// its first eight characters dropped and the rest split on commas, and the first seven
        /// pieces take the labels Total to Efficacy in order. Any other reply gives an empty list.
        /// </summary>
        public static List<string> GetReport()
        {
            string reportGoal = $"data_report(Total,Left,LeftA,LeftB,LeftC,Count,Efficacy), write( (Total,Left,LeftA,LeftB,LeftC,Count,Efficacy) ). ";
            string result = vranalyzer.callOneGoal(reportGoal);
            List<string> rowHolder = new List<string>();
            if (result[0] == 'T')
            {
                string modRes = result.Substring(8);
                string[] results = modRes.Split(',');
                rowHolder.Add("Total: " + results[0]);
                rowHolder.Add("Left: " + results[1]);
                rowHolder.Add("LeftA: " + results[2]);
                rowHolder.Add("LeftB: " + results[3]);
                rowHolder.Add("LeftC: " + results[4]);
                rowHolder.Add("Count: " + results[5]);
                rowHolder.Add("Efficacy: " + results[6]);
                return rowHolder;
            }
            else
            {
                return rowHolder;
            }
        }

        /// <summary>
        /// The layout of every fetch result: ItemId, Cost, Benefit, BudgetCode, InPortfolioSort,
        /// PortfolioSort. Cost and benefit are float, so values keep only about seven significant
        /// digits.
        /// </summary>
        public static DataTable GetNewPortfolioTable()
        {
            DataTable newTable = new DataTable() { Columns = { { "ItemId", typeof(int) }, { "Cost", typeof(float) }, { "Benefit", typeof(float) }, { "BudgetCode", typeof(string) }, { "InPortfolioSort", typeof(int) }, { "PortfolioSort", typeof(int) }
            }};
            return newTable;
        }

        /// <summary>
        /// Starts get_data_items with the count, then keeps calling for replies until one starts
        /// with 'E' or 'F', and closes the goal with exitGoal. Every other reply has its first
        /// eight characters dropped and is split on ';' into items. Each item is split on ',' into
        /// six fields. An item that fails to parse or has too few fields is skipped. AcceptChanges
        /// marks all rows unchanged.
        /// </summary>
        public static DataTable FetchDataFromProlog(int count)
        {
            DataTable table = GetNewPortfolioTable();
            var goal = "get_data_items(" + count.ToString() + "). ";
            vranalyzer.vr.initGoal(goal);
            while (true)
            {
                string reply = vranalyzer.vr.callGoal();
                // 'E' indicates end of retrieved goal, 'F' indicates failure
                if (reply[0] == 'E' || reply[0] == 'F')
                {
                    break;
                }
                // 'N' indicates non-deterministic goal that can be retried.
                var modRes = reply.Substring(8);
                string[] res = modRes.Split(';');

                for (int i = 0; i < res.Length; i++)
                {
                    if (res[i] != "")
                    {
                        try
                        {
                            // For example, "7,120.5,3.25,Budget1,1,2" gives ItemId 7, cost 120.5,
                            // benefit 3.25, BudgetCode Budget1, InPortfolioSort 1 and
                            // PortfolioSort 2. Floats are parsed with the invariant culture, so
                            // they use a dot.
                            String[] colvalue = res[i].Split(',');
                            table.Rows.Add(new object[] { int.Parse(colvalue[0]), float.Parse(colvalue[1], CultureInfo.InvariantCulture), float.Parse(colvalue[2], CultureInfo.InvariantCulture), colvalue[3], int.Parse(colvalue[4]), int.Parse(colvalue[5]) });
                        }
                        catch (Exception ex)
                        { }
                    }
                }
            }
            vranalyzer.vr.exitGoal();
            table.AcceptChanges();
            return table;
        }
        /// <summary>
        /// Null or empty text gives a new table with no columns and no key. Otherwise the XML is
        /// read, and if it brought no primary key, one is set from the first constraint's first
        /// column or else from the first column. Any read error is caught, and the table is
        /// returned as far as it was filled.
        /// </summary>
        public static DataTable ConvertXmlStringToDataTable(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new DataTable();
            }
            XmlReader data = XmlReader.Create(new StringReader(s));
            DataTable result = new DataTable();
            try
            {
                result.ReadXml(data);
                bool updatedprimarykey = false;
                if (result.PrimaryKey.Length < 1)
                {
                    try
                    {
                        if (result.Constraints.Count > 0)
                        {
                            // The cast throws when the first constraint is not a UniqueConstraint.
                            // The catch then leaves the flag false, so the first column is used
                            // instead.
                            result.PrimaryKey = new DataColumn[] { ((UniqueConstraint)result.Constraints[0]).Columns[0] };
                            updatedprimarykey = true;
                        }
                    }
                    catch (Exception)
                    { updatedprimarykey = false; }
                    try
                    {
                        if (!updatedprimarykey)
                        {
                            // Setting PrimaryKey fails when the column has duplicate or null
                            // values, and the table then keeps no key.
                            result.PrimaryKey = new DataColumn[] { result.Columns[0] };
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Turns each funding row into a funding_percent term through tc.Trm, with the cells in
        /// column order and empty cells sent as "0". All the terms go as one list to
        /// add_percent_table. Returns false when the reply starts with 'F' or 'E', otherwise true.
        /// The first flow's row sends the cells Budget1, 100, 0, 0.
        /// </summary>
        public static bool ExportFundingTable(DataTable fundingtable)
        {
            TypeCoerce tc = new TypeCoerce();
            List<string> tArgs = new List<string>();
            for (int i = 0; i < fundingtable.Rows.Count; i++)
            {
                List<string> targs = new List<string>();
                DataRow dr = fundingtable.Rows[i];
                for (int ii = 0; ii < dr.ItemArray.Length; ii++)
                {
                    if (string.IsNullOrEmpty(dr[ii].ToString()))
                    {
                        targs.Add("0");
                    }
                    else
                    {
                        targs.Add(Convert.ToString(dr[ii], CultureInfo.InvariantCulture));
                    }
                }
                tArgs.Add(tc.Trm("funding_percent", targs));
            }
            List<string> tArgs2 = new List<string>() { tc.Lst(tArgs) };
            string goal = tc.Trm("add_percent_table", tArgs2) + ". ";
            var res = vranalyzer.callOneGoal(goal);
            switch (res[0])
            {
                case 'F': //indicates failure
                case 'E': // Indicates end of retrieved goal
                    {
                        return false;
                    }
                default:
                    return true;
            }
        }
        /// <summary>
        /// Builds forward_chaining_portfolio from the mode, the sort order and three budgets
        /// formatted with "F" in the invariant culture, which gives two decimals. Because budgets
        /// pass through float, 12345678.9 is sent as "12345679.00". Returns true unless the reply
        /// starts with 'E' or 'F' or an exception occurs.
        /// </summary>
        public static bool ProcessData(float budgetA, float budgetB, float budgetC, string mode, string sortorder)
        {
            try
            {
                var tc = new TypeCoerce();
                var targs = new List<string>() { mode, sortorder, budgetA.ToString("F", CultureInfo.InvariantCulture), budgetB.ToString("F", CultureInfo.InvariantCulture), budgetC.ToString("F", CultureInfo.InvariantCulture) };
                var thegoal = tc.Trm("forward_chaining_portfolio", targs) + ". ";
                var res = vranalyzer.callOneGoal(thegoal);
                switch (res[0])
                {
                    case 'E': // Indicates end of retrieved goal
                    case 'F': //indicates failure
                        {
                            return false;
                        }
                    default:
                        {
                            return true;
                        }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Sends the rows in batches of count, each batch as one add_data goal holding one data
        /// term per row, with the cells in column order. Null or empty cells become "0", and other
        /// values use invariant formatting, so a decimal 12.5 is sent as 12.5. With 2500 rows and
        /// count 1000 there are three calls, of 1000, 1000 and 500 rows, and an empty table sends
        /// nothing. The reply is not checked, and the method returns true.
        /// </summary>
        public static bool ExportDataToProlog(DataTable data, int count)
        {
            TypeCoerce tc = new TypeCoerce();
            int row = 0;
            while (row < data.Rows.Count)
            {
                List<string> tArgs = new List<string>();
                for (int rowIndex = 0; row < data.Rows.Count && rowIndex < count; rowIndex++, row++)
                {
                    List<string> targs = new List<string>();
                    DataRow dr = data.Rows[row];
                    for (int i = 0; i < dr.ItemArray.Length; i++)
                    {
                        if (string.IsNullOrEmpty(dr[i].ToString()))
                        {
                            targs.Add("0");
                        }
                        else
                        {
                            targs.Add(Convert.ToString(dr[i], CultureInfo.InvariantCulture));
                        }
                    }
                    tArgs.Add(tc.Trm("data", targs));
                }
                List<string> tArgs2 = new List<string>() { tc.Lst(tArgs) };
                string goal = tc.Trm("add_data", tArgs2) + " . ";
                vranalyzer.callOneGoal(goal);
            }
            return true;
        }
    }
}
