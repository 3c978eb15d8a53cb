using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using SelraRo.ServerStandIn;
using Xunit;

namespace SelraRo.Tests;

/// <summary>ServerConnection against the server stand-in, started in-process on a free loopback port.</summary>
public sealed class ServerConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// GetTempFileName creates the file; its four bytes are what the live media URI must return.
    /// </summary>
    private readonly string _video = Path.GetTempFileName();
    /// <summary>
    /// Only a path: the zip is created under this fresh random name in InitializeAsync.
    /// </summary>
    private readonly string _package = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.zip");
    private WebApplication _server = null!;
    private string _endpoint = "";

    public async Task InitializeAsync()
    {
        await File.WriteAllBytesAsync(_video, [1, 2, 3, 4]);
        using (var package = ZipFile.Open(_package, ZipArchiveMode.Create)) package.CreateEntry("SelraRo.Client.exe");
        // Port 0 lets the OS pick a free port. The video path is passed last, after the named
        // options.
        _server = StandInServer.Create(["--urls", "http://127.0.0.1:0", "--update-package", _package, "--update-version", "99.0.0", _video]);
        await _server.StartAsync();
        // The WebSocket endpoint is the bound HTTP address with the scheme changed to ws and the
        // path set to /ws.
        _endpoint = new UriBuilder(_server.Urls.First()) { Scheme = "ws", Path = "ws" }.Uri.ToString();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        File.Delete(_video);
        File.Delete(_package);
    }

    private async Task<ServerConnection> LoginAsync(string user = "operator", string password = "operator")
    {
        var connection = new ServerConnection("tests");
        await connection.ConnectAsync(_endpoint, user, password, CancellationToken.None);
        return connection;
    }

    [Fact]
    public async Task LoginYieldsTheCamerasAndTheCapabilityFlags()
    {
        var connection = new ServerConnection("tests");
        var configuration = new TaskCompletionSource<ConfigurationSnapshotMessage>();
        connection.ConfigurationReceived += message => configuration.TrySetResult(message);
        await connection.ConnectAsync(_endpoint, "operator", "operator", CancellationToken.None);

        var cameras = (await configuration.Task.WaitAsync(TimeSpan.FromSeconds(10))).Cameras;
        Assert.Equal(new[] { 1, 2, 3, 4 }, cameras.Select(camera => camera.Id));
        Assert.True(connection.IsConnected && connection.IsMediaReady);
        Assert.True(connection.CanCreateViews && connection.CanRebootDevices && connection.CanControlVideoWalls && connection.CanUseAccessControl);
        Assert.True(connection.LatestConfiguration!.License!.ShowDemoWatermark);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task RejectedCredentialsAreToldApartFromANetworkFailure()
    {
        var connection = new ServerConnection("tests");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            connection.ConnectAsync(_endpoint, "operator", "wrong", CancellationToken.None));
        Assert.False(connection.IsConnected);
        // Port 1 is taken to have no listener. If the server happens to be bound there, port 2 is
        // used instead, so the target is never the live server.
        var closedPort = new UriBuilder(_endpoint) { Port = new Uri(_endpoint).Port == 1 ? 2 : 1 }.Uri.ToString();
        var failure = await Record.ExceptionAsync(() => connection.ConnectAsync(closedPort, "operator", "operator", CancellationToken.None));
        // A bad password surfaces as UnauthorizedAccessException and a failed socket as
        // WebSocketException, so callers can tell the two apart by type.
        Assert.IsType<WebSocketException>(failure);
    }

    [Fact]
    public async Task ASavedViewIsListedAndAViewerMayNotSave()
    {
        await using var connection = await LoginAsync();
        await connection.SaveViewAsync(new SaveViewRequest("Новый вид", "uniform", 1, 1, [3]), CancellationToken.None);
        var views = await connection.GetViewsAsync(CancellationToken.None);
        Assert.Contains(views.Personal, view => view.Name == "Новый вид" && view.CameraIds.SequenceEqual([3]));

        await using var viewer = await LoginAsync("viewer", "viewer");
        Assert.False(viewer.CanCreateViews);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            viewer.SaveViewAsync(new SaveViewRequest("Чужой", "uniform", 1, 1, [1]), CancellationToken.None));
    }

    [Fact]
    public async Task MediaUrisOpenTheStreamOnlyWhereItExists()
    {
        await using var connection = await LoginAsync();
        using var http = new HttpClient();
        // The Sub stream of camera 1 serves the bytes written to _video in InitializeAsync.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, await http.GetByteArrayAsync(connection.BuildMediaUri(1, StreamQuality.Sub)));
        var now = DateTimeOffset.UtcNow;
        // Camera 3 over the last day answers with 200 from the recorder source but with 404 from
        // server_archive.
        var recorded = connection.BuildArchiveStreamUri(3, now.AddDays(-1), now, 1, 1, "recorder");
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(recorded)).StatusCode);
        var gap = connection.BuildArchiveStreamUri(3, now.AddDays(-1), now, 1, 1, "server_archive");
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(gap)).StatusCode);
    }

    [Fact]
    public async Task AViewTheAdministratorAppliesReachesTheMonitorThatReportedIt()
    {
        const string monitor = @"\\.\DISPLAY2";
        await using var connection = await LoginAsync();
        var applied = new TaskCompletionSource<WorkstationApplyViewMessage>();
        connection.WorkstationApplyViewReceived += message => applied.TrySetResult(message);
        await connection.ReportWorkstationStateAsync([new WorkstationMonitorDescriptor(monitor, "Монитор 2", 1, 1, "uniform")],
            new WorkstationHardwareDescriptor("cpu", 1, []), []);
        await connection.GetViewsAsync(CancellationToken.None); // answered after the report is kept
        using var http = new HttpClient();
        // The monitor key holds backslashes, so it must be escaped in the query string. viewId 10
        // must come back in the apply-view message.
        var answer = await http.PostAsync(
            $"{_server.Urls.First()}/admin/monitor-view?monitor={Uri.EscapeDataString(monitor)}&viewId=10", null);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var command = await applied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((monitor, 10L), (command.MonitorKey, command.View?.Id));
    }

    [Fact]
    public async Task TheUpdateOfferedAtLoginDownloadsWithItsAnnouncedHash()
    {
        await using var connection = await LoginAsync();
        var update = connection.OfferedClientUpdate!;
        var path = await connection.DownloadClientUpdateAsync();
        // Convert.ToHexString gives upper-case hex, so these equalities also require the announced
        // hash to be in that case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_package))), update.PackageSha256);
        Assert.Equal(update.PackageSha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
        File.Delete(path);
    }

    [Fact]
    public async Task ACameraPreviewIsAnImageAndAnUnrecordedMomentHasNone()
    {
        await using var connection = await LoginAsync();
        var preview = await connection.GetCameraPreviewAsync(1, CancellationToken.None);
        // Only the first two bytes are checked, against the signature BM.
        Assert.Equal("BM"u8.ToArray(), preview!.Value.Jpeg[..2]);
        Assert.Null(await connection.GetArchivePreviewAsync(4, new DateTimeOffset(2025, 2, 1, 0, 0, 0, TimeSpan.Zero), CancellationToken.None));
    }

    [Fact]
    public async Task DisconnectedFiresOnceWhenTheServerGoesAway()
    {
        var connection = await LoginAsync();
        var drops = 0;
        var dropped = new TaskCompletionSource();
        connection.Disconnected += _ => { drops++; dropped.TrySetResult(); };
        // The 200 ms token bounds the server's shutdown. The event may take up to 20 s to arrive.
        await _server.StopAsync(new CancellationTokenSource(TimeSpan.FromMilliseconds(200)).Token);
        await dropped.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(connection.IsConnected);
        await connection.DisposeAsync();
        // This is checked after DisposeAsync, so disposing a dropped connection must not raise
        // Disconnected a second time.
        Assert.Equal(1, drops);
    }
}
