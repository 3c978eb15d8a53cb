using System.Text.Json;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using SelraRo.ServerStandIn;
using Xunit;

namespace SelraRo.Tests;

/// <summary>A map package through ServerConnection from the server stand-in, into the maps cache.</summary>
public sealed class MapPackageTests
{
    [Fact]
    public async Task APackageUnpacksUnderItsVersionAndOneFailingItsSha256LeavesTheCacheAlone()
    {
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        await using var connection = new ServerConnection("tests");
        var configuration = new TaskCompletionSource<ConfigurationSnapshotMessage>();
        connection.ConfigurationReceived += message => configuration.TrySetResult(message);
        // The ws URL is the server's HTTP address with the scheme and path swapped. The snapshot
        // is awaited separately because it arrives through the ConfigurationReceived event.
        await connection.ConnectAsync(new UriBuilder(server.Urls.First()) { Scheme = "ws", Path = "ws" }.Uri.ToString(),
            "operator", "operator", CancellationToken.None);
        var scheme = (await configuration.Task.WaitAsync(TimeSpan.FromSeconds(10))).Maps!.Schemes.Single(item => item.IsRoot);

        await Assert.ThrowsAsync<InvalidDataException>(() => connection.EnsureMapPackageAsync(
            scheme with { AssetSha256 = Convert.ToHexString(new byte[32]) }, CancellationToken.None));
        Assert.Null(await connection.FindLatestCachedMapPackageAsync(scheme.Id, CancellationToken.None));

        await connection.EnsureMapPackageAsync(scheme, CancellationToken.None);
        var cached = (await connection.FindLatestCachedMapPackageAsync(scheme.Id, CancellationToken.None))!.Value;
        Assert.Equal(scheme.AssetVersion, cached.Version);
        Assert.Equal(Path.Combine(TestDataFolder.Path, "SelraRo", "maps", scheme.Id.ToString(), scheme.AssetVersion), cached.Path);
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(cached.Path, "map.json")));
        Assert.True(File.Exists(Path.Combine(cached.Path, manifest.RootElement.GetProperty("image").GetString()!)));
    }
}
