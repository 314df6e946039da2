/*
 * Checks how WorkspaceCopyPlanner turns classified layer sources and a set of chosen layer URIs
 * into a copy plan: unique output names, refused broken layers, a feature total, confirm reasons
 * and a disk check against the given free bytes.
 */
using Emds.AddIn.Services;

namespace Emds.Tests.AddIn;

public sealed class WorkspaceCopyPlannerTests
{
    /// <summary>
    /// Builds a feature-layer source by passing minimal facts through
    /// WorkspaceLayerSourceClassifier, so each source carries the tool and refusal the classifier
    /// assigns; the dataset name is the layer name.
    /// </summary>
    private static WorkspaceLayerSource Layer(string uri, string name, int order, long features,
        WorkspaceDataStore store = WorkspaceDataStore.FileGeodatabase, bool broken = false) =>
        WorkspaceLayerSourceClassifier.Classify(new WorkspaceLayerFacts(uri, name, [], order, WorkspaceLayerClass.Feature, store,
            IsBroken: broken, DatasetName: name, FeatureCount: features));

    [Fact]
    public void Plan_NamesChosenLayersUniquely_RefusesBrokenOnes_AndSizesTheCopy()
    {
        var sources = new[]
        {
            Layer("L1", "Roads", 1, 600_000),
            Layer("L2", "roads", 2, 10),
            Layer("L3", "prod.gis.Stands", 3, 100, WorkspaceDataStore.Enterprise),
            Layer("L4", "Broken", 4, 1, broken: true),
            Layer("L5", "Not chosen", 5, 1),
        };

        // L5 is left out of the chosen set, so it is neither planned nor refused; "Stands" is
        // passed as a name already taken in the target.
        var plan = WorkspaceCopyPlanner.Plan(sources, new HashSet<string> { "L1", "L2", "L3", "L4" }, ["Stands"], freeBytes: 100);

        // The expected names show a clash ignoring case ("roads" after "Roads") and a qualified
        // enterprise name reduced to "Stands", which is already taken, both getting a "_2" suffix.
        Assert.Equal(["Roads", "roads_2", "Stands_2"], plan.Items.Select(item => item.OutputName));
        Assert.Equal("Broken", Assert.Single(plan.Refused).Facts.Name);
        // 600,000 + 10 + 100 = 600,110; the refused broken layer's single feature is not counted.
        Assert.Equal(600_110, plan.FeatureCount);
        Assert.Contains(WorkspaceCopyConfirm.Features, plan.ConfirmReasons);
        Assert.True(plan.DiskShortfall);
        // The required size is derived from the feature total times BytesPerFeature, which far
        // exceeds the 100 free bytes, hence the shortfall above.
        Assert.Equal(WorkspaceCopyPlanner.RequiredBytes(600_110 * WorkspaceCopyPlanner.BytesPerFeature), plan.RequiredBytes);
    }
}
