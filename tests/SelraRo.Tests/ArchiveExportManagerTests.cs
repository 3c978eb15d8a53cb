/*
 * Tests drive ArchiveExportManager in two ways: end to end against a StandInServer started on a
 * loopback port and reached over a logged-in websocket, and directly through RunAsync with a
 * stream opener that returns hand-built bytes. The Frames, Part and Length helpers build those
 * bytes: each frame is a 4-byte little-endian length followed by a zip holding one entry, a zero
 * length follows each file's frames, and the first file is the manifest that names the parts. The
 * remaining tests check a job's duration label and a file's stalled label without any transport.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Text.Json;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using SelraRo.ServerStandIn;
using Xunit;

namespace SelraRo.Tests;

/// <summary>ArchiveExportManager against the server stand-in, and against export streams that break off.</summary>
public sealed class ArchiveExportManagerTests : IDisposable
{
    private static readonly CameraDescriptor Camera = new(1, 1, "Проходная · вход", "Проходная", true, true);
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 6, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose deletes recursively; every job's
    /// output path lies under it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task AnExportThroughTheServerWritesEveryFileOfItsManifest()
    {
        var video = Path.Combine(_folder, "video.mp4");
        var content = new byte[1_500_000];
        Random.Shared.NextBytes(content);
        await File.WriteAllBytesAsync(video, content);
        // The server is given the path of the video, and the assertions below expect each file of
        // its manifest to equal those bytes exactly. Port 0 lets the system choose a free port,
        // which server.Urls reports after StartAsync.
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0", video]);
        await server.StartAsync();
        var connection = new ServerConnection("tests");
        var configuration = new TaskCompletionSource<ConfigurationSnapshotMessage>();
        connection.ConfigurationReceived += message => configuration.TrySetResult(message);
        // The server's http URL is rewritten to the ws scheme and the /ws path to open the
        // websocket.
        await connection.ConnectAsync(new UriBuilder(server.Urls.First()) { Scheme = "ws", Path = "ws" }.Uri.ToString(),
            "operator", "operator", CancellationToken.None);
        // The configuration arrives as an event after connecting; the TaskCompletionSource makes
        // it awaitable, with a 10 second cap.
        var camera = (await configuration.Task.WaitAsync(TimeSpan.FromSeconds(10))).Cameras.First(item => item.Id == 1);

        await using var manager = new ArchiveExportManager(connection, Path.Combine(_folder, "export"));
        var end = DateTimeOffset.UtcNow.AddHours(-1);
        var job = manager.Add(camera, "server_archive", end.AddMinutes(-90), end, null);
        var finished = new TaskCompletionSource();
        // The handler is attached before StartPending, so a job that finishes quickly still
        // completes the task.
        job.PropertyChanged += (_, _) => { if (job.Status is ArchiveExportStatus.Completed or ArchiveExportStatus.Failed) finished.TrySetResult(); };
        manager.StartPending();
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(ArchiveExportStatus.Completed, job.Status);
        Assert.Equal(2, job.Files.Count);
        // The output folder holds exactly the manifest's file names, with no extra or partial
        // files left beside them.
        Assert.Equal(job.Files.Select(file => file.FileName).Order(), Directory.GetFiles(job.OutputPath).Select(Path.GetFileName).Order());
        Assert.All(job.Files, file =>
        {
            Assert.Equal(ArchiveExportFileStage.Received, file.Stage);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(job.OutputPath, file.FileName)));
        });
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task AStreamCutInsideAPartFailsThatFileAfterTheRetries()
    {
        var stream = Frames(["a.ts", "b.ts"], new byte[] { 1, 2, 3 });
        var whole = Part("b.ts", [4, 5, 6]);
        // The stream carries the manifest for a.ts and b.ts, a.ts in full with its zero-length
        // end, then only the first half of b.ts's frame, so it breaks off inside the zip.
        var cut = stream.Concat(whole.Take(whole.Length / 2)).ToArray();
        await using var manager = new ArchiveExportManager(new ServerConnection("tests"), _folder) { RetryDelay = TimeSpan.Zero };
        var job = manager.Add(Camera, "server_archive", Start, Start.AddHours(2), null);
        var opened = 0;

        // Every attempt gets a fresh MemoryStream over the same cut bytes, so each retry breaks at
        // the same point.
        await manager.RunAsync(job, _ => { opened++; return Task.FromResult<Stream>(new MemoryStream(cut)); });

        // One first attempt plus three retries gives four opens; a.ts keeps its received stage and
        // correct bytes throughout.
        Assert.Equal((ArchiveExportStatus.Failed, 3, 4), (job.Status, job.RetryCount, opened));
        Assert.Equal(ArchiveExportFileStage.Received, job.Files[0].Stage);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(job.OutputPath, "a.ts")));
        Assert.Equal(ArchiveExportFileStage.Failed, job.Files[1].Stage);
        Assert.Equal("Сервер оборвал передачу экспорта.", job.Files[1].Detail);
        Assert.Equal(job.Files[1].Detail, job.Error);
    }

    [Fact]
    public async Task RemovingARunningJobInterruptsItAndFailsItsFiles()
    {
        var pipe = new Pipe();
        // The pipe's writer is never completed, so after a.ts's frame, which has no zero-length
        // end, the reader waits for more data and the job stays in Downloading until Remove
        // interrupts it.
        await pipe.Writer.WriteAsync(Frames(["a.ts", "b.ts"]).Concat(Part("a.ts", [1, 2])).ToArray());
        await using var manager = new ArchiveExportManager(new ServerConnection("tests"), _folder);
        var job = manager.Add(Camera, "server_archive", Start, Start.AddHours(2), null);
        var downloading = new TaskCompletionSource();
        job.PropertyChanged += (_, _) => { if (job.Status == ArchiveExportStatus.Downloading) downloading.TrySetResult(); };
        var run = manager.RunAsync(job, _ => Task.FromResult(pipe.Reader.AsStream()));
        await downloading.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(manager.Remove(job));
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Empty(manager.Jobs);
        Assert.Equal((ArchiveExportStatus.Failed, "Экспорт прерван."), (job.Status, job.Error));
        Assert.Equal((ArchiveExportFileStage.Failed, "Экспорт прерван."), (job.Files[0].Stage, job.Files[0].Detail));
        // b.ts was never reached, so its stage stays Unknown, yet it still carries the
        // interruption detail.
        Assert.Equal((ArchiveExportFileStage.Unknown, "Экспорт прерван."), (job.Files[1].Stage, job.Files[1].Detail));
    }

    [Fact]
    public void ARangeOfMoreThanADayIsLabelledWithAllItsHours()
    {
        // A range of 25 hours 3 minutes is labelled 25:03:00; the hours do not wrap at 24.
        var job = new ArchiveExportJob(Camera, "server_archive", Start, Start.AddHours(25).AddMinutes(3));

        Assert.Equal("25:03:00", job.DurationLabel);
    }

    [Fact]
    public void APartTheServerHoldsWithoutNewBytesIsShownAsStalled()
    {
        var file = new ArchiveExportFile(new ArchiveExportPartDescriptor(0, "a.ts", "ts", 3, Start, Start.AddHours(1)));
        var held = new ArchiveExportFileStatus(0, ArchiveExportFileStage.Received, 3, 3, 1, null);
        file.ObserveSource(held, Start);
        // An identical status is observed twice, 7 seconds apart, so no new bytes arrived and the
        // label reports 7 s without new data.
        file.ObserveSource(held, Start.AddSeconds(7));

        Assert.Equal("Передача на ПК · без новых данных 7 с", file.StageLabel);
    }

    /// <summary>The manifest's response, then the first file in one part when its bytes are given.</summary>
    private static byte[] Frames(string[] names, byte[]? first = null)
    {
        // Each part spans one hour, starting at Start plus its index in hours.
        var parts = names.Select((name, index) => new ArchiveExportPartDescriptor(index, name, "ts", 3, Start.AddHours(index), Start.AddHours(index + 1)));
        var frames = Part("manifest.json", JsonSerializer.SerializeToUtf8Bytes(
            new ArchiveExportManifest(ArchiveExportProtocol.Version, parts.ToArray()), FlightProtocol.Json)).Concat(Length(0));
        // When first is given, its one-part frame and a zero-length end follow the manifest.
        return (first is null ? frames : frames.Concat(Part(names[0], first)).Concat(Length(0))).ToArray();
    }

    private static byte[] Part(string entryName, byte[] content)
    {
        using var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing the
        // archive writes the zip's closing records, so zip.Length is read only afterwards.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = archive.CreateEntry(entryName).Open())
            entry.Write(content);
        return [.. Length((int)zip.Length), .. zip.ToArray()];
    }

    private static byte[] Length(int length)
    {
        var bytes = new byte[4];
        // For example, 5 becomes the bytes 05 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
        return bytes;
    }
}
