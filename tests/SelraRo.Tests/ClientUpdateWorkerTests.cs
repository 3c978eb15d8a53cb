/*
 * Runs ClientUpdateWorker on a pipe name unique to each request and talks to it as the updater
 * does: one JSON request line out, one JSON result line back. Each package is a zip of client,
 * watchdog and updater entries that all contain "new", while the install folder holds a single
 * client dll containing "old". The tests cover a successful update, refusal on a wrong hash, and
 * restoring the replaced files when a copy fails.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SelraRo.ClientUpdaterService;
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public sealed class ClientUpdateWorkerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selraro-update-").FullName;
    private string Install => Path.Combine(_root, "install");

    [Fact]
    public async Task UpdateRequestReplacesClientFilesOutsideUpdater()
    {
        var (package, sha256) = CreatePackage();

        var result = await RequestAsync(package, sha256);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "SelraRo.Client.dll")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "watchdog", "SelraRo.ClientWatchdog.dll")));
        // The package's updater entry is not written into the install folder.
        Assert.False(Directory.Exists(Path.Combine(Install, "updater")));
    }

    [Fact]
    public async Task UpdateRequestWithWrongHashIsRefused()
    {
        var (package, _) = CreatePackage();

        // This is the hash of a single byte, so it cannot match the package.
        var result = await RequestAsync(package, Convert.ToHexString(SHA256.HashData([1])));

        Assert.False(result.Succeeded);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "SelraRo.Client.dll")));
        // After the refusal the install folder holds nothing beyond the old dll.
        Assert.Single(Directory.GetFileSystemEntries(Install));
    }

    [Fact]
    public async Task FailedCopyPutsReplacedFilesBack()
    {
        var (package, sha256) = CreatePackage("zdir");
        // The package has a file entry named zdir while the install folder has a directory of that
        // name, so writing that entry fails partway through the copy.
        Directory.CreateDirectory(Path.Combine(Install, "zdir"));

        var result = await RequestAsync(package, sha256);

        Assert.False(result.Succeeded);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "SelraRo.Client.dll")));
        // After that failure only the old dll remains; every file the update had already written
        // is gone.
        Assert.Single(Directory.GetFiles(Install, "*", SearchOption.AllDirectories));
    }

    private (string Package, string Sha256) CreatePackage(params string[] more)
    {
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "SelraRo.Client.dll"), "old");
        var package = Path.Combine(_root, "client.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var name in new[] { "SelraRo.Client.dll", "watchdog/SelraRo.ClientWatchdog.dll", "updater/SelraRo.Updater.dll" }.Concat(more))
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("new");
        // The expected hash is the uppercase hex SHA-256 of the whole package file.
        return (package, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))));
    }

    private async Task<ClientUpdateServiceResult> RequestAsync(string package, string sha256)
    {
        // A fresh pipe name per call keeps requests from reaching any other listener or another
        // test's worker.
        var pipeName = $"SelraRo.Tests.{Guid.NewGuid():N}";
        using var worker = new ClientUpdateWorker(NullLogger<ClientUpdateWorker>.Instance, pipeName);
        await worker.StartAsync(CancellationToken.None);
        using var client = Process.Start("dotnet", "--version");
        // The request's client pid names a process that has already exited.
        await client.WaitForExitAsync();

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        var request = new ClientUpdateServiceRequest(package, Install, sha256, "SelraRo.Client.exe", client.Id, "2.0.0", "test");
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, FlightProtocol.Json));
        var result = JsonSerializer.Deserialize<ClientUpdateServiceResult>((await reader.ReadLineAsync())!, FlightProtocol.Json)!;
        // The worker is stopped only after its answer has been read.
        await worker.StopAsync(CancellationToken.None);
        return result;
    }

    public void Dispose() => Directory.Delete(_root, true);
}
