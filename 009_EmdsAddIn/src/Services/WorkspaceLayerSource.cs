using System.Collections.Generic;

namespace Emds.AddIn.Services;

/// <summary>
/// The plain-record analogue of <see cref="WorkspaceLayerFacts"/> for raster
/// dimensions, with no ArcGIS type in it.
/// </summary>
/// <param name="Columns">Raster width in cells.</param>
/// <param name="Rows">Raster height in cells.</param>
/// <param name="Bands">Band count; 1 for the common single-band case.</param>
/// <param name="BitsPerPixel">Bits per cell value (8, 16, 32, 64).</param>
public sealed record WorkspaceRasterShape(
    long Columns,
    long Rows,
    int Bands,
    int BitsPerPixel);

/// <summary>
/// One classified workspace layer's copy decision: whether it can be copied at
/// all, by which geoprocessing tool, any refusal reason, and the notes
/// (definition query, selection, shapefile without PRJ, PostGIS snapshot,
/// service) a copiable item still carries into the staged copy's captions.
/// </summary>
/// <param name="Facts">The facts the decision was made from (carried for reporting).</param>
/// <param name="Tool">The staging tool; <see cref="LayerCopyTool.None"/> only when refused.</param>
/// <param name="Refusal">Why the item is not copyable; <see cref="CopyRefusal.None"/> when it is.</param>
/// <param name="NoteKeys">
/// Message keys (resolved against the add-in's ressource.xml at the shell's
/// layer); empty when the item has nothing to say beyond success.
/// </param>
public sealed record WorkspaceLayerSource(
    WorkspaceLayerFacts Facts,
    LayerCopyTool Tool,
    CopyRefusal Refusal,
    IReadOnlyList<string> NoteKeys)
{
    /// <summary>True when the item can be copied — no refusal and a tool to stage with.</summary>
    public bool IsCopyable => Refusal == CopyRefusal.None && Tool != LayerCopyTool.None;

    /// <summary>
    /// True when the source lives behind a network (PostGIS, a feature service,
    /// an image service) rather than a local drive — the shell uses this to warn,
    /// not refuse: a slow copy is not a wrong one.
    /// </summary>
    public bool IsNetwork =>
        Facts.Store is WorkspaceDataStore.Enterprise or WorkspaceDataStore.FeatureService
            or WorkspaceDataStore.ImageService;

    /// <summary>True when the item stages as a raster (no feature count to gate on).</summary>
    public bool IsRaster => Tool == LayerCopyTool.CopyRaster;

    /// <summary>True when the item stages as a standalone table (feature count is its size).</summary>
    public bool IsTable => Tool == LayerCopyTool.ExportTable;

    /// <summary>True when the item's facts carry a size cap worth warning about (network raster / image service).</summary>
    public bool HasSizeCap =>
        Facts.Class is WorkspaceLayerClass.ImageService or WorkspaceLayerClass.Mosaic;

    /// <summary>
    /// The refusal's ressource.xml key (for example WorkspaceCopyRefusedBasemap),
    /// or null when <see cref="Refusal"/> is <see cref="CopyRefusal.None"/> — names
    /// the enum rather than mapping it by hand, so a new <see cref="CopyRefusal"/>
    /// without a key fails at the first refusal's resource lookup, never in a switch
    /// forgotten to extend.
    /// </summary>
    public string? RefusalKey => Refusal == CopyRefusal.None
        ? null
        : "WorkspaceCopyRefused" + Refusal;
}

/// <summary>
/// The pure classifier mapping <see cref="WorkspaceLayerFacts"/> to a copy
/// decision: tool and refusal from the kind of layer, notes from the store and
/// the overlays on it. ArcGIS reads live in <see cref="WorkspaceLayerReader"/>,
/// so the whole decision is unit-testable without a running ArcGIS.
/// </summary>
public static class WorkspaceLayerSourceClassifier
{
    /// <summary>
    /// Decides one workspace layer's copy tool, refusal, and notes from the facts
    /// the shell gathered — the classifier's only input, so no ArcGIS type can
    /// reach it.
    /// </summary>
    /// <param name="facts">The facts. Must not be null.</param>
    /// <returns>The copy decision for that layer.</returns>
    public static WorkspaceLayerSource Classify(WorkspaceLayerFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // A broken source is refused before its class is looked at, so a broken basemap or raster
        // reports Broken rather than its class's own refusal, and never gets a tool.
        if (facts.IsBroken)
        {
            return Refused(facts, CopyRefusal.Broken);
        }

        // Any class not listed falls to Unsupported, so a new layer class is refused until it gets
        // an arm here. Raster classes skip the vector notes entirely: a definition query or
        // selection on them adds nothing, and only Mosaic and ImageService carry the size-cap
        // note, matching HasSizeCap.
        return facts.Class switch
        {
            WorkspaceLayerClass.Feature => Vector(facts, LayerCopyTool.ExportFeatures),
            WorkspaceLayerClass.SubtypeGroup => Vector(facts, LayerCopyTool.ExportFeatures),
            WorkspaceLayerClass.StandaloneTable => Vector(facts, LayerCopyTool.ExportTable),
            WorkspaceLayerClass.Raster or WorkspaceLayerClass.Mosaic or WorkspaceLayerClass.ImageService =>
                new WorkspaceLayerSource(
                    facts,
                    LayerCopyTool.CopyRaster,
                    CopyRefusal.None,
                    facts.Class == WorkspaceLayerClass.Raster
                        ? System.Array.Empty<string>()
                        : (IReadOnlyList<string>)["WorkspaceCopyNoteSizeCap"]),
            WorkspaceLayerClass.SubtypeSubLayer or WorkspaceLayerClass.MosaicSubLayer =>
                Refused(facts, CopyRefusal.SubLayer),
            WorkspaceLayerClass.MapImage => Refused(facts, CopyRefusal.MapService),
            WorkspaceLayerClass.Basemap => Refused(facts, CopyRefusal.Basemap),
            _ => Refused(facts, CopyRefusal.Unsupported)
        };
    }

    // A vector layer's notes accumulate: an overlay on top of the feed is its own
    // note beside the store's, because all of them are said together in the caption.
    private static WorkspaceLayerSource Vector(WorkspaceLayerFacts facts, LayerCopyTool tool)
    {
        // Notes keep insertion order: definition query, selection, store note, then subtypes. A
        // shapefile layer with a definition query, 3 selected features and no .prj yields
        // DefinitionQuery, SelectionIgnored, NoPrj in that order.
        var notes = new List<string>();
        if (facts.HasDefinitionQuery)
        {
            notes.Add("WorkspaceCopyNoteDefinitionQuery");
        }

        // Only a positive count adds the note; zero, or a negative value, adds none.
        if (facts.SelectionCount > 0)
        {
            notes.Add("WorkspaceCopyNoteSelectionIgnored");
        }

        switch (facts.Store)
        {
            // ShapefileHasPrj defaults to true and is only read inside this case, so a false on
            // any other store adds nothing.
            case WorkspaceDataStore.Shapefile:
                if (!facts.ShapefileHasPrj)
                {
                    // Not a refusal: the copy still goes ahead, only with a note.
                    notes.Add("WorkspaceCopyNoteNoPrj");
                }

                break;
            // Enterprise counts as network in IsNetwork too; here it only adds a note and is never
            // refused.
            case WorkspaceDataStore.Enterprise:
                notes.Add("WorkspaceCopyNoteSnapshot");
                break;
            case WorkspaceDataStore.FeatureService:
            case WorkspaceDataStore.Wfs:
                notes.Add("WorkspaceCopyNoteService");
                break;
            // Query and Event stores share one note.
            case WorkspaceDataStore.Query:
            case WorkspaceDataStore.Event:
                notes.Add("WorkspaceCopyNoteAsItIsNow");
                break;
            case WorkspaceDataStore.Joined:
                notes.Add("WorkspaceCopyNoteJoined");
                break;
        }

        // Added after the store note, so it always comes last for a subtype group.
        if (facts.Class == WorkspaceLayerClass.SubtypeGroup)
        {
            notes.Add("WorkspaceCopyNoteSubtypes");
        }

        return new WorkspaceLayerSource(
            facts,
            tool,
            CopyRefusal.None,
            notes);
    }

    /// <summary>
    /// A refusal always pairs LayerCopyTool.None with no notes, so IsCopyable is false and the only
    /// message is the one from RefusalKey.
    /// </summary>
    private static WorkspaceLayerSource Refused(WorkspaceLayerFacts facts, CopyRefusal refusal) =>
        new WorkspaceLayerSource(
            facts,
            LayerCopyTool.None,
            refusal,
            System.Array.Empty<string>());
}
