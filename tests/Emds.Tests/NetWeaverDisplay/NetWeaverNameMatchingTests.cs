/*
 * Checks the NetWeaver display's name matching and its text resources. KeysMatch ignores case and
 * treats a space and an underscore as equal, but a missing space or a trailing space breaks the
 * match, and null matches the empty string.
 */
using NetWeaverNodeDisplay;
using NetWeaverNodeDisplay.Properties;

namespace Emds.Tests.NetWeaverDisplay;

public class NetWeaverNameMatchingTests
{
    [Theory]
    [InlineData("Soil Moisture", "soil_moisture", true)]
    [InlineData("SOIL MOISTURE", "Soil Moisture", true)]
    [InlineData("Soil Moisture", "SoilMoisture", false)]
    [InlineData("Soil Moisture", "Soil Moisture ", false)]
    [InlineData(null, "", true)]
    public void KeysMatch_IgnoresCaseAndSpacesVersusUnderscores(string? left, string? right, bool expected)
        => Assert.Equal(expected, NetWeaverNameMatching.KeysMatch(left, right));

    [Fact]
    public void Resources_ResolveTheViewerTexts()
    {
        Assert.Equal("No data", Resources.ResourceString("NoData"));
        // Format fills the numbered placeholders of the "DocCountsFormat" text with its arguments
        // in order.
        Assert.Equal("1 goals, 2 calculations, 3 variables", Resources.Format("DocCountsFormat", 1, 2, 3));
        Assert.Equal("Unknown", Resources.ResourceString("Unknown"));
    }
}
