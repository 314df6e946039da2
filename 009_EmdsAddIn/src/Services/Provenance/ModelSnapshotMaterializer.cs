/*
 * Produces a temporary file holding a stored model snapshot's bytes, with scenario edits applied
 * when there are any. MaterializeAsync loads the snapshot from the provenance repository and asks
 * ApplyScenarioEdits for the bytes. That step picks one edit path by the normalized model kind:
 * CDP weight overrides rewrite the .cdpx XML, and NetWeaver ignore overrides inflate the .nw2
 * blob, flag nodes, then deflate it again. In every other case the stored blob is returned
 * untouched. The result is written under a temp root, with a file name that is unique on each
 * call.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;
using System.Globalization;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Emds.AddIn.Services.Provenance;

public sealed class ModelSnapshotMaterializer : IModelSnapshotMaterializer
{
    private readonly IProvenanceRepository _provenance;
    private readonly string _tempRoot;

    public ModelSnapshotMaterializer(IProvenanceRepository provenance, string? tempRoot = null)
    {
        _provenance = provenance;
        // A null, empty or whitespace root falls back to an "emds-model-snapshots" folder under
        // the system temp path.
        _tempRoot = string.IsNullOrWhiteSpace(tempRoot)
            ? Path.Combine(Path.GetTempPath(), "emds-model-snapshots")
            : tempRoot;
    }

    public Task<ModelSnapshotTempFile> MaterializeAsync(Guid modelSnapshotId, CancellationToken ct = default)
        => MaterializeAsync(modelSnapshotId, null, ct);

    public async Task<ModelSnapshotTempFile> MaterializeAsync(
        Guid modelSnapshotId,
        ScenarioModelEdits? modelEdits,
        CancellationToken ct = default)
    {
        var snapshot = await _provenance.GetModelSnapshotAsync(modelSnapshotId, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException(
                           $"Model snapshot {modelSnapshotId} was not found.");
        // The folder is created on every call, so a root that was deleted between calls still
        // works.
        Directory.CreateDirectory(_tempRoot);

        var extension = SafeExtension(snapshot.SourceFormat);
        // The file name holds the snapshot id and a fresh GUID, so materializing the same snapshot
        // twice gives two separate files, for example "emds-model-<id>-<random>.cdpx".
        var path = Path.Combine(
            _tempRoot,
            $"emds-model-{modelSnapshotId:N}-{Guid.NewGuid():N}{extension}");
        var bytes = ApplyScenarioEdits(snapshot, modelEdits);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        return new ModelSnapshotTempFile(modelSnapshotId, path);
    }

    private static byte[] ApplyScenarioEdits(ModelSnapshot snapshot, ScenarioModelEdits? modelEdits)
    {
        // With no edits, the stored blob itself is returned and written out as is.
        if (modelEdits == null || !modelEdits.HasEdits)
            return snapshot.ContentBlob;

        // Only one edit kind is ever applied: a CDP snapshot ignores any NetWeaver overrides, and
        // a NetWeaver snapshot ignores any CDP overrides.
        var kind = ModelSnapshotService.NormalizeModelKind(snapshot.ModelKind);
        if (string.Equals(kind, "cdp", StringComparison.Ordinal) &&
            modelEdits.CdpWeightOverrides.Count > 0)
            return ApplyCdpWeightOverrides(snapshot, modelEdits.CdpWeightOverrides);
        if (string.Equals(kind, "netweaver", StringComparison.Ordinal) &&
            modelEdits.NetWeaverIgnoreOverrides.Count > 0)
            return ApplyNetWeaverIgnoreOverrides(snapshot, modelEdits.NetWeaverIgnoreOverrides);
        return snapshot.ContentBlob;
    }

    // The PVector entry is rewritten directly: the edited child takes the requested weight and its
    // siblings are rescaled proportionally to share the remainder (equally when they sum to zero;
    // a child without siblings takes everything). RawWeights is mirrored so both values agree.
    private static byte[] ApplyCdpWeightOverrides(
        ModelSnapshot snapshot,
        IReadOnlyList<CdpWeightOverride> overrides)
    {
        var extension = SafeExtension(snapshot.SourceFormat);
        if (!string.Equals(extension, ".cdpx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "CDP scenario weight overrides require a .cdpx model snapshot.");

        using var input = new MemoryStream(snapshot.ContentBlob, writable: false);
        // Whitespace is preserved on load, and formatting is disabled on save, so text outside the
        // edited weight elements keeps its layout.
        var doc = XDocument.Load(input, LoadOptions.PreserveWhitespace);
        foreach (var edit in overrides)
            ApplyCdpWeightOverride(doc, edit);

        using var output = new MemoryStream();
        // The UTF-8 encoding is created without a byte-order mark, and leaveOpen keeps the output
        // stream usable after the writer is disposed.
        using (var writer = new StreamWriter(output, new UTF8Encoding(false), leaveOpen: true))
        {
            doc.Save(writer, SaveOptions.DisableFormatting);
        }
        return output.ToArray();
    }

    private sealed record WeightedChild(
        XElement Element,
        int ChildHBlockId,
        double Weight);

    private static void ApplyCdpWeightOverride(XDocument doc, CdpWeightOverride edit)
    {
        // The parent is the first HBlock whose Descendant list names the requested child index. A
        // missing or unparseable ChildHBIndex reads as 0, so a request for id 0 would also match
        // such entries.
        var block = doc.Descendants("HBlock")
            .FirstOrDefault(b =>
                b.Element("Descendants")?.Elements("Descendant")
                    .Any(d => ReadInt(d.Element("ChildHBIndex")) == edit.HBlockId) == true)
            ?? throw new InvalidOperationException(
                $"CDP child HBlockID {edit.HBlockId} was not found in the model hierarchy.");

        var descendants = block.Element("Descendants")?.Elements("Descendant").ToList()
            ?? new List<XElement>();
        var children = descendants.Select(desc =>
        {
            return new WeightedChild(
                desc,
                ReadInt(desc.Element("ChildHBIndex")),
                ReadDouble(desc.Element("PVector")) ?? ReadDouble(desc.Element("RawWeights")) ?? 0d);
        }).ToList();

        var target = children.FirstOrDefault(child => child.ChildHBlockId == edit.HBlockId)
            ?? throw new InvalidOperationException(
                $"CDP child HBlockID {edit.HBlockId} was not found in the model hierarchy.");
        // Requested weights outside the range are clamped, so 1.4 becomes 1 and its siblings all
        // drop to 0.
        var proposed = Math.Clamp(edit.Weight, 0d, 1d);
        var others = children.Where(child => child.ChildHBlockId != target.ChildHBlockId).ToList();
        var remainingTotal = others.Sum(child => child.Weight);

        foreach (var child in children)
        {
            double value;
            if (child.ChildHBlockId == target.ChildHBlockId)
            {
                // With weights 0.5, 0.3 and 0.2 and the first set to 0.8, the remaining total is
                // 0.5, so the siblings become 0.3×0.2/0.5 = 0.12 and 0.2×0.2/0.5 = 0.08.
                value = others.Count == 0 ? 1d : proposed;
            }
            else if (remainingTotal > 0)
            {
                value = child.Weight * (1d - proposed) / remainingTotal;
            }
            else
            {
                // Example: two siblings that sum to zero, with a proposed weight of 0.4, each
                // receive 0.3.
                value = (1d - proposed) / others.Count;
            }

            SetElementValue(child.Element, "PVector", FormatWeight(value));
            SetElementValue(child.Element, "RawWeights", FormatWeight(value));
        }
    }

    /// <summary>
    /// Updates the child element in place if it exists, or appends a new one, so a Descendant that
    /// lacked PVector or RawWeights gains it.
    /// </summary>
    private static void SetElementValue(XElement parent, string name, string value)
    {
        var element = parent.Element(name);
        if (element == null)
        {
            parent.Add(new XElement(name, value));
            return;
        }
        element.Value = value;
    }

    /// <summary>
    /// Parses with the invariant culture and returns 0 for a null element or non-integer text.
    /// </summary>
    private static int ReadInt(XElement? element)
        => int.TryParse(
            element?.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Returns null rather than 0 on failure, so the caller can fall through to the next source
    /// element.
    /// </summary>
    private static double? ReadDouble(XElement? element)
        => double.TryParse(
            element?.Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Rounds to 9 decimal places, then prints at most 9 significant digits in the invariant
    /// culture, so 0.1234567891 becomes "0.123456789" and 0.5 becomes "0.5".
    /// </summary>
    private static string FormatWeight(double value)
        => Math.Round(value, 9).ToString("G9", CultureInfo.InvariantCulture);

    private static byte[] ApplyNetWeaverIgnoreOverrides(
        ModelSnapshot snapshot,
        IReadOnlyList<NetWeaverIgnoreOverride> overrides)
    {
        var extension = SafeExtension(snapshot.SourceFormat);
        if (!string.Equals(extension, ".nw2", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "NetWeaver scenario ignore overrides require a .nw2 model snapshot.");

        var kb = new NetWeaver2.Engine.DKnowledgeBase();
        // The stored .nw2 blob is zlib-compressed and is inflated before loading. The display
        // name, or an empty string, is passed along with the stream.
        using (var input = new MemoryStream(snapshot.ContentBlob, writable: false))
        using (var inflate = new InflaterInputStream(input))
            kb.LoadKbFromStream(inflate, snapshot.DisplayName ?? string.Empty);

        foreach (var edit in overrides)
        {
            // Every override must resolve to a node, otherwise the whole materialization fails
            // with no file written.
            var node = FindNetWeaverNode(kb, edit)
                ?? throw new InvalidOperationException(
                    $"NetWeaver node '{edit.NodeName}' ({edit.NodeId}) was not found in the model.");
            node.PersistentIgnore = edit.IsIgnored;
        }

        using var output = new MemoryStream();
        // IsStreamOwner is false so disposing the deflater leaves the MemoryStream open. Finish
        // writes the remaining compressed data before the bytes are read.
        using (var deflate = new DeflaterOutputStream(output) { IsStreamOwner = false })
        {
            Stream streamRef = deflate;
            kb.SaveKbToStream(ref streamRef);
            deflate.Finish();
        }
        return output.ToArray();
    }

    private static NetWeaver2.Engine.DBossNode? FindNetWeaverNode(
        NetWeaver2.Engine.DKnowledgeBase kb,
        NetWeaverIgnoreOverride edit)
    {
        // Matching by id is tried first and is exact and case-sensitive. Name matching runs only
        // when no id matches or no id was given.
        var nodeId = (edit.NodeId ?? string.Empty).Trim();
        if (nodeId.Length > 0)
        {
            foreach (var (prefix, node) in EnumerateNetWeaverSummaryNodes(kb))
            {
                var candidateId = prefix + "://" + Slug(node.GetName());
                if (string.Equals(candidateId, nodeId, StringComparison.Ordinal))
                    return node;
            }
        }

        var requestedName = (edit.NodeName ?? string.Empty).Trim();
        if (requestedName.Length == 0)
            return null;
        // The name fallback compares either the node name or its display name, trimmed and
        // case-insensitively, and takes the first hit in enumeration order.
        return EnumerateNetWeaverSummaryNodes(kb)
            .Select(n => n.Node)
            .FirstOrDefault(node =>
                string.Equals(node.GetName()?.Trim(), requestedName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(node.GetDisplayName()?.Trim(), requestedName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Groups, goals and calcs are yielded under the "topic" prefix and vars under "dl", in that
    /// order, which also decides which node wins on a duplicate name.
    /// </summary>
    private static IEnumerable<(string Prefix, NetWeaver2.Engine.DBossNode Node)> EnumerateNetWeaverSummaryNodes(
        NetWeaver2.Engine.DKnowledgeBase kb)
    {
        for (var i = 0; i < kb.GroupCount(); i++)
            yield return ("topic", kb.GetGroup(i));
        for (var i = 0; i < kb.GoalCount(); i++)
            yield return ("topic", kb.GetGoal(i));
        for (var i = 0; i < kb.CalcCount(); i++)
            yield return ("topic", kb.GetCalc(i));
        for (var i = 0; i < kb.VarCount(); i++)
            yield return ("dl", kb.GetVar(i));
    }

    /// <summary>
    /// Lowercases the trimmed value and collapses each whitespace run to one hyphen, so "  Soil
    /// Loss " becomes "soil-loss".
    /// </summary>
    private static string Slug(string? value)
        => Regex.Replace((value ?? string.Empty).Trim().ToLowerInvariant(), @"\s+", "-");

    /// <summary>
    /// A format such as "CDPX" becomes ".cdpx". A blank format, or one holding characters not
    /// allowed in file names, becomes ".model", which the edit paths then reject.
    /// </summary>
    private static string SafeExtension(string? sourceFormat)
    {
        if (string.IsNullOrWhiteSpace(sourceFormat))
            return ".model";

        var ext = sourceFormat.Trim();
        if (!ext.StartsWith('.'))
            ext = "." + ext;
        if (ext.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            return ".model";
        return ext.ToLowerInvariant();
    }
}
