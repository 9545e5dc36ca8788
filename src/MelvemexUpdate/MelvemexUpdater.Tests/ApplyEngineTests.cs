/*
 * Checks that ApplyEngine.CompareVersion compares dot-separated segments as numbers, so 1.10 beats
 * 1.9, and treats a missing segment like zero.
 */
namespace MelvemexUpdater.Tests;

public sealed class ApplyEngineTests
{
    [Fact]
    public void CompareVersion_ComparesNumericSegments()
    {
        Assert.True(ApplyEngine.CompareVersion("1.10", "1.9") > 0);
        Assert.True(ApplyEngine.CompareVersion("1.2", "1.2.1") < 0);
        Assert.Equal(0, ApplyEngine.CompareVersion("1.0", "1"));
    }
}
