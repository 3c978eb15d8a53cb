using SelraRo.Client.Services;
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public class ClientUpdateServiceTests
{
    // The client assembly carries no version of its own, so it runs as 1.0.0.
    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9.9", false)]
    [InlineData("2026.10.10.267-version-bridge", false)]
    public void OnlyANewerReleaseIsOffered(string version, bool newer)
        => Assert.Equal(newer, ClientUpdateService.IsNewer(new ClientUpdateDescriptor(version, "", 0, "", DateTimeOffset.UnixEpoch)));
}
