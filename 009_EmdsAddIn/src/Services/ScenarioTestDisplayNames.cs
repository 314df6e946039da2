using Emds.AddIn.Properties;

namespace Emds.AddIn.Services;

/// <summary>Display names of a scenario test in the comparison table.</summary>
public static class ScenarioTestDisplayNames
{
    /// <summary>The comparison window's title and the test dataset's name.</summary>
    public static string ComparisonTitle => Resources.ResourceString("ScenarioTestComparisonTitle");

    /// <summary>The label that scenario labels in a test table are normalized to.</summary>
    public static string ScenarioLabel => Resources.ResourceString("ScenarioTestScenarioLabel");
}
