using AudioBridge.Core.Services;

namespace AudioBridge.Tests;

public sealed class AudioBridgeEngineTests
{
    [Fact]
    public void DistinctAdditionalSourcesPass()
    {
        AudioBridgeEngine.ValidateAdditionalSourceEndpoints("primary", "secondary", new[] { "extra-1", "extra-2" });
        // An empty list of extra sources is valid.
        AudioBridgeEngine.ValidateAdditionalSourceEndpoints("primary", "secondary", Array.Empty<string>());
    }

    /// <summary>
    /// Matching ignores case: "PRIMARY" clashes with "primary" and "EXTRA-1" duplicates "extra-1".
    /// Whitespace alone counts as empty.
    /// </summary>
    [Theory]
    [InlineData(" ", "must not be empty")]
    [InlineData("PRIMARY", "conflicts with primary device")]
    [InlineData("Secondary", "conflicts with secondary device")]
    [InlineData("EXTRA-1", "listed multiple times")]
    public void ConflictingAdditionalSourceIsRefused(string endpointId, string expected)
    {
        var error = Assert.Throws<ArgumentException>(() =>
            AudioBridgeEngine.ValidateAdditionalSourceEndpoints("primary", "secondary", new[] { "extra-1", endpointId }));

        Assert.Contains(expected, error.Message);
        // Every refusal names the same parameter.
        Assert.Equal("additionalEndpointIds", error.ParamName);
    }
}
