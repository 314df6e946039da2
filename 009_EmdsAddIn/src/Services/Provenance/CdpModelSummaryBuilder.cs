/*
 * Produces the summary JSON for models of kind cdp by calling CdpModelSummaryJsonFactory.Build on
 * one of two paths. Rule names and types are first read from the model file as XML, so both paths
 * carry them. The main path loads the file through CDPNet.WdObjectLibrary and passes its criteria,
 * weights and alternatives tables. If that library throws or reports no loaded model, the engine's
 * leaf-criteria list becomes the only non-empty table, and the file name stands in for the
 * hierarchy name.
 */
using System.Data;
using System.IO;
using System.Xml;
using Emds.Engines.Contracts;

namespace Emds.AddIn.Services.Provenance;

/// <summary>Builds a <c>cdp</c> per-model summary from parsed <c>.cdp</c> (delegates to <see cref="CDPNet.WdObjectLibrary"/>).</summary>
public sealed class CdpModelSummaryBuilder : IModelSummaryBuilder
{
    private readonly ICdpEngine _engine;

    public CdpModelSummaryBuilder(ICdpEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Matches "cdp" in any letter case, so "CDP" is accepted too.
    /// </summary>
    public bool CanBuild(string modelKind) =>
        string.Equals(modelKind, "cdp", StringComparison.OrdinalIgnoreCase);

    public async Task<string> BuildSummaryJsonAsync(string modelPath, string contentSha256, CancellationToken ct = default)
    {
        // Parsed before the try block so that a library failure does not lose the rules.
        var rules = ParseCdpRules(modelPath);
        try
        {
            var lib = new CDPNet.WdObjectLibrary(modelPath);
            // A library that builds without error but has no model loaded also falls through to
            // the engine path below.
            if (lib.IsModelLoaded)
            {
                return CdpModelSummaryJsonFactory.Build(
                    lib.HierarchyName,
                    schemaVersion: "6",
                    allCriteria: SafeTable(() => lib.RetrieveAllCriteria(-1, true)),
                    lowestCriteria: SafeTable(() => lib.RetrieveLowestCriteria()),
                    weights: SafeTable(() => lib.RetrieveWeights()),
                    alternatives: SafeTable(() => lib.RetrieveAlternatives()),
                    rules: rules);
            }
        }
        catch
        {
            // fall through to the metadata reader so list/search of a CDP model still yields name + leaf names
        }

        var names = await _engine.ListLeafCriteriaAsync(modelPath, ct).ConfigureAwait(false);
        // The column names match the ones the factory reads for lowest criteria.
        var lowest = new DataTable();
        lowest.Columns.Add("HBlockID", typeof(int));
        lowest.Columns.Add("Name", typeof(string));
        foreach (var n in names)
        {
            lowest.Rows.Add(n.HBlockId, n.Name);
        }

        return CdpModelSummaryJsonFactory.Build(
            Path.GetFileNameWithoutExtension(modelPath),
            schemaVersion: "6",
            allCriteria: new DataTable(),
            lowestCriteria: lowest,
            weights: new DataTable(),
            alternatives: new DataTable(),
            rules: rules);
    }

    /// <summary>
    /// Turns a throwing or null retrieval into an empty table, so one failed table still leaves the
    /// others in the summary.
    /// </summary>
    private static DataTable SafeTable(Func<DataTable> get)
    {
        try
        {
            return get() ?? new DataTable();
        }
        catch
        {
            return new DataTable();
        }
    }

    /// <summary>Best-effort parse of CDP NWEng rule definitions from the document for package summaries.</summary>
    private static List<CdpModelSummaryJsonFactory.CdpRuleSummary> ParseCdpRules(string modelPath)
    {
        var list = new List<CdpModelSummaryJsonFactory.CdpRuleSummary>();
        // A blank or absent path yields no rules rather than an exception.
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            return list;
        }

        try
        {
            var doc = new XmlDocument();
            doc.Load(modelPath);
            // Rules under a CDPRules element are preferred; only when there are none is every Rule
            // element anywhere in the document taken.
            var nodes = doc.SelectNodes("//CDPRules/Rule");
            if (nodes is null || nodes.Count == 0)
            {
                nodes = doc.SelectNodes("//Rule");
            }

            if (nodes is null)
            {
                return list;
            }

            foreach (var node in nodes.Cast<XmlNode>())
            {
                // An attribute wins over a child element of the same name; with neither, the value
                // is an empty string.
                var name = node.Attributes?["Name"]?.Value ?? node.SelectSingleNode("Name")?.InnerText ?? string.Empty;
                var ruleType = node.Attributes?["RuleType"]?.Value ?? node.SelectSingleNode("RuleType")?.InnerText ?? string.Empty;
                list.Add(new CdpModelSummaryJsonFactory.CdpRuleSummary(name, ruleType));
            }
        }
        catch
        {
            // Any XML error discards rules already read, so the result is all or nothing.
            return new List<CdpModelSummaryJsonFactory.CdpRuleSummary>();
        }

        return list;
    }
}
