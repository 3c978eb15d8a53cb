/*
 * Checks TryCompare: a suffix-only build sorts before a four-part build sharing its first three
 * numbers, and a suffixed build sorts before plain 1.2. Two plain versions give false with 0.
 */
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public class ReleaseVersionCompatibilityTests
{
    [Fact]
    public void LegacyWallBuildsOrderByListAndBeforeNumberedReleases()
    {
        Assert.True(ReleaseVersionCompatibility.TryCompare("2026.10.10-videowall", "2026.10.10.267-version-bridge+abc", out var older));
        Assert.True(older < 0);
        Assert.True(ReleaseVersionCompatibility.TryCompare("2026.10.10.266-native-wall", "1.2", out var beforeRelease));
        Assert.True(beforeRelease < 0);
        Assert.False(ReleaseVersionCompatibility.TryCompare("1.2", "1.3", out var unknown));
        Assert.Equal(0, unknown);
    }
}
