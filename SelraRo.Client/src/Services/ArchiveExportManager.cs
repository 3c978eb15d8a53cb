/*
 * Keeps the archive export queue that ArchiveExportWindow shows and runs it one job at a time. A job
 * asks the server for the archive of its camera over its range (ServerConnection.OpenArchiveExportAsync)
 * and reads the answer as ArchiveExportProtocol describes: int32 little-endian lengths, each followed
 * by a complete zip archive. The first response holds manifest.json (ArchiveExportManifest), and
 * every later response brings the next file of the manifest, in order, as the entries of its zip
 * parts; 0 ends a response and -1 the stream. The files go into a folder of their own under
 * ExportFolder. A dropped stream is asked for again up to three times, five seconds apart; an error
 * after that, or an interruption (Remove, DisposeAsync), fails the job and marks its files through
 * ArchiveExportJob.InterruptFiles. ConvertToMp4Async joins a finished job's files into one MP4 (with
 * the job's crop region, if any) by running ffmpeg, the FFmpeg command-line program, from the
 * "ffmpeg" folder beside the client (where the decoder's FFmpeg libraries live), else from PATH.
 * Run from the UI thread, every change to a job is made on it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed class ArchiveExportManager : IAsyncDisposable
{
    /// <summary>
    /// Counts reconnects only, so a job can open its stream at most four times.
    /// </summary>
    private const int MaxRetries = 3;
    private readonly ServerConnection _connection;
    /// <summary>
    /// DisposeAsync cancels this; every run's token is linked to it and conversions use it
    /// directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Lets one export receive at a time; other started jobs wait on it, still cancellable.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>
    /// Holds the cancellation source of each queued or running job, so Remove can stop that job
    /// alone and a second start of the same job is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<ArchiveExportJob, CancellationTokenSource> _runs = new();
    /// <summary>
    /// Outstanding run and conversion tasks for DisposeAsync, guarded by a lock on the list itself.
    /// </summary>
    private readonly List<Task> _work = [];

    /// <summary>exportFolder null: the folder "SelraRo" in the user's videos.</summary>
    public ArchiveExportManager(ServerConnection connection, string? exportFolder)
    {
        _connection = connection;
        ExportFolder = exportFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SelraRo");
    }

    public ObservableCollection<ArchiveExportJob> Jobs { get; } = [];
    public string ExportFolder { get; }
    /// <summary>
    /// Only whole seconds are counted down in RunAsync, so a delay under one second means no wait.
    /// </summary>
    internal TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Queues a job; it starts with StartPending.</summary>
    public ArchiveExportJob Add(CameraDescriptor camera, string archiveSource, DateTimeOffset startUtc, DateTimeOffset endUtc,
        ArchiveCropRegion? cropRegion)
    {
        var job = new ArchiveExportJob(camera, archiveSource, startUtc, endUtc, cropRegion);
        Jobs.Add(job);
        return job;
    }

    public void StartPending()
    {
        // The list is copied first because each run executes synchronously up to its first real
        // wait and may already change job state.
        foreach (var job in Jobs.Where(job => job.Status == ArchiveExportStatus.Pending).ToArray()) Start(job);
    }

    /// <summary>Runs a pending or failed job (again), with the range and crop it has now.</summary>
    public void Retry(ArchiveExportJob job)
    {
        if (!job.IsEditable) return;
        job.Error = null;
        // If the job is still in _runs, RunAsync returns at TryAdd and the job stays Pending.
        job.Status = ArchiveExportStatus.Pending;
        Start(job);
    }

    /// <summary>Interrupts the job if it runs and takes it off the list; false while it converts or once it is done.</summary>
    public bool Remove(ArchiveExportJob job)
    {
        if (!job.CanRemove) return false;
        // The cancelled run fails the job with "Экспорт прерван." even though it is already off
        // the list.
        if (_runs.TryGetValue(job, out var run)) run.Cancel();
        return Jobs.Remove(job);
    }

    public Task ConvertToMp4Async(ArchiveExportJob job) => Track(ConvertAsync(job));

    public async ValueTask DisposeAsync()
    {
        // Cancels queued and running exports and any conversion, then waits for all of them before
        // disposing the source their tokens are linked to.
        _lifetime.Cancel();
        Task[] work;
        lock (_work) work = [.. _work];
        await Task.WhenAll(work);
        _lifetime.Dispose();
    }

    /// <summary>
    /// The lambda reads the job's range at each attempt, so a retry opens the stream afresh.
    /// </summary>
    private void Start(ArchiveExportJob job) => Track(RunAsync(job, cancellationToken =>
        _connection.OpenArchiveExportAsync(job.CameraId, job.StartUtc, job.EndUtc, job.ArchiveSource, cancellationToken)));

    private Task Track(Task task)
    {
        lock (_work)
        {
            // Finished tasks are pruned on each add, so the list holds only outstanding work.
            _work.RemoveAll(item => item.IsCompleted);
            _work.Add(task);
        }
        return task;
    }

    internal async Task RunAsync(ArchiveExportJob job, Func<CancellationToken, Task<Stream>> open)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // A job already queued or running is not run twice; this call then finishes at once.
        if (!_runs.TryAdd(job, cancellation)) return;
        try
        {
            // Waiting inside the try means a cancellation while queued reaches the outer catch and
            // fails the job; the inner finally releases only a slot that was taken.
            await _queue.WaitAsync(cancellation.Token);
            try
            {
                job.RetryCount = 0;
                while (true)
                {
                    job.Status = ArchiveExportStatus.Preparing;
                    try
                    {
                        // Disposing the stream before the status becomes Completed means the
                        // connection is closed by the time the job reads as done.
                        await using (var stream = await open(cancellation.Token))
                            await ReceiveAsync(job, stream, cancellation.Token);
                        job.BytesPerSecond = 0;
                        job.Progress = 100;
                        job.Status = ArchiveExportStatus.Completed;
                        return;
                    }
                    catch (Exception error) when (error is IOException or HttpRequestException { StatusCode: null } &&
                                                  job.RetryCount < MaxRetries && !cancellation.IsCancellationRequested)
                    {
                        // Reached only for an IOException (EndOfStreamException included) or an
                        // HttpRequestException without a status code, while retries remain and
                        // nothing is cancelled; server status errors and InvalidDataException go
                        // straight to the outer catch.
                        job.RetryCount++;
                        job.BytesPerSecond = 0;
                        job.Status = ArchiveExportStatus.Retrying;
                        // Marks the files as interrupted but retryable; the next attempt starts
                        // the stream over from its own manifest.
                        job.InterruptFiles(true, error.Message, DateTimeOffset.UtcNow);
                        // With the default 5 s the UI counts 5, 4, 3, 2, 1, then 0; a cancellation
                        // during the wait fails the job through the outer catch.
                        for (var seconds = (int)RetryDelay.TotalSeconds; seconds > 0; seconds--)
                        {
                            job.RetryDelaySeconds = seconds;
                            await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token);
                        }
                        job.RetryDelaySeconds = 0;
                    }
                }
            }
            finally { _queue.Release(); }
        }
        catch (Exception error)
        {
            // A cancellation from Remove or DisposeAsync gives a fixed message; any other error,
            // including the fourth dropped stream, keeps its own message.
            job.Error = error is OperationCanceledException ? "Экспорт прерван." : error.Message;
            job.BytesPerSecond = 0;
            job.RetryDelaySeconds = 0;
            job.InterruptFiles(false, job.Error, DateTimeOffset.UtcNow);
            job.Status = ArchiveExportStatus.Failed;
        }
        finally { _runs.TryRemove(job, out _); }
    }

    /// <summary>Reads one export stream into the job's folder; the job's files follow the manifest.</summary>
    internal async Task ReceiveAsync(ArchiveExportJob job, Stream stream, CancellationToken cancellationToken)
    {
        // Folder name: camera id, start time at a fixed UTC+5 offset (09:30 UTC becomes 14:30),
        // and the first 8 hex digits of the job id. A retry reuses the same folder, and
        // File.Create overwrites the files in it.
        var folder = Directory.CreateDirectory(Path.Combine(ExportFolder,
            $"{job.CameraId}_{job.StartUtc.ToOffset(TimeSpan.FromHours(5)):yyyyMMdd_HHmmss}_{job.Id.ToString("N")[..8]}")).FullName;
        job.OutputPath = folder;
        var started = DateTimeOffset.UtcNow;
        // estimated stays at least 1 so the progress division never divides by zero.
        long estimated = 1, done = 0;
        ArchiveExportManifest? manifest = null;
        FileStream? output = null;
        // The EndPart after the manifest response moves index to 0 and opens the first file; each
        // later EndPart closes file index and opens the next. With three files index goes 0, 1, 2,
        // 3.
        var index = -1;
        try
        {
            for (int length; (length = await ReadLengthAsync(stream, cancellationToken)) != ArchiveExportProtocol.EndExportFrame;)
            {
                var now = DateTimeOffset.UtcNow;
                if (length == ArchiveExportProtocol.EndPartFrame)
                {
                    // An EndPart before any manifest, or a manifest with no parts, means the range
                    // has no recording.
                    if (index < 0 && manifest is not { Parts.Count: > 0 })
                        throw new InvalidDataException("В архиве нет записи за выбранный период.");
                    if (index >= 0)
                    {
                        // done adds up the sizes of closed files, so DownloadedBytes counts across
                        // files.
                        done += output!.Length;
                        job.Files[index].Complete(output.Length, now);
                        await output.DisposeAsync();
                        output = null;
                        job.RefreshDetails(now);
                    }
                    // After the last file index equals Files.Count and no file is opened, so any
                    // further data frame fails the check below.
                    if (++index < job.Files.Count)
                    {
                        // GetFileName keeps only the name, so every file lands directly in the
                        // job's folder.
                        output = File.Create(Path.Combine(folder, Path.GetFileName(job.Files[index].FileName)));
                        job.Files[index].Receive(0, now);
                    }
                    continue;
                }
                // Rejects negative lengths other than the two markers, and data frames that arrive
                // after the manifest while no file is open (before the first EndPart or after the
                // last).
                if (length < 0 || manifest is not null && output is null)
                    throw new InvalidDataException("Сервер передал поток экспорта не по протоколу.");
                var part = new byte[length];
                await ReadExactlyAsync(stream, part, cancellationToken);
                using var zip = new ZipArchive(new MemoryStream(part), ZipArchiveMode.Read);
                if (manifest is null)
                {
                    await using var entry = (zip.GetEntry("manifest.json")
                        ?? throw new InvalidDataException("Сервер не передал перечень файлов экспорта.")).Open();
                    manifest = await JsonSerializer.DeserializeAsync<ArchiveExportManifest>(entry, FlightProtocol.Json, cancellationToken);
                    if (manifest?.Version != ArchiveExportProtocol.Version)
                        throw new InvalidDataException("Сервер передал экспорт в неизвестной версии протокола.");
                    // Later frames are matched to job.Files by index, so the file list must follow
                    // the manifest's part order.
                    job.PrepareFiles(manifest.Parts, false, now, singleStream: true);
                    // Progress is not capped while receiving, so bytes beyond the estimate give
                    // values over 100 until completion sets it to 100.
                    estimated = Math.Max(1, manifest.Parts.Sum(item => item.EstimatedBytes));
                    continue;
                }
                // A data frame may hold several entries, and they are appended to the current file
                // in entry order.
                foreach (var entry in zip.Entries)
                {
                    await using var data = entry.Open();
                    await data.CopyToAsync(output!, cancellationToken);
                }
                job.Files[index].Receive(output!.Length, now);
                job.DownloadedBytes = done + output.Length;
                job.Progress = job.DownloadedBytes * 100d / estimated;
                // Average rate over the whole stream, with a 1 ms floor on the elapsed time.
                job.BytesPerSecond = job.DownloadedBytes / Math.Max(0.001, (now - started).TotalSeconds);
                job.Status = ArchiveExportStatus.Downloading;
                job.RefreshDetails(now);
            }
        }
        finally
        {
            // Closes a file left open when an error or a broken stream ends the read partway
            // through a file.
            if (output is not null) await output.DisposeAsync();
        }
        // The end frame must follow the manifest and every file's EndPart; this error is not
        // retried.
        if (manifest is null || index != job.Files.Count)
            throw new InvalidDataException("Сервер закончил экспорт, не передав все файлы.");
    }

    private static async Task<int> ReadLengthAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        await ReadExactlyAsync(stream, length, cancellationToken);
        return BinaryPrimitives.ReadInt32LittleEndian(length);
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        // Rethrown with a readable message; it is still an IOException, so RunAsync retries it.
        try { await stream.ReadExactlyAsync(buffer, cancellationToken); }
        catch (EndOfStreamException) { throw new EndOfStreamException("Сервер оборвал передачу экспорта."); }
    }

    private async Task ConvertAsync(ArchiveExportJob job)
    {
        if (!job.CanConvert) return;
        // The MP4 goes beside the job's folder, named after it with ".mp4".
        var folder = job.OutputPath!;
        var list = Path.Combine(folder, "files.txt");
        job.ConversionError = null;
        job.ConversionProgress = 0;
        job.IsConverting = true;
        job.Status = ArchiveExportStatus.Converting;
        Process? process = null;
        try
        {
            // The concat list names each file relative to the list's own folder, in the job's file
            // order.
            await File.WriteAllLinesAsync(list, job.Files.Select(file => $"file '{Path.GetFileName(file.FileName)}'"), _lifetime.Token);
            var bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg", OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
            var start = new ProcessStartInfo(File.Exists(bundled) ? bundled : "ffmpeg")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var argument in new[] { "-y", "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1", "-f", "concat", "-safe", "0", "-i", list })
                start.ArgumentList.Add(argument);
            // Crop fractions scale the input size, and width and height are rounded down to even
            // values: iw 1920 and Width 0.333 give trunc(639.36/2)*2 = 638. Cropping re-encodes
            // the video with libx264 and copies the audio; without a crop every stream is copied.
            if (job.CropRegion is { } crop)
                foreach (var argument in new[] { "-vf", string.Create(CultureInfo.InvariantCulture,
                    $"crop=trunc(iw*{crop.Width}/2)*2:trunc(ih*{crop.Height}/2)*2:trunc(iw*{crop.X}):trunc(ih*{crop.Y})"), "-c:v", "libx264", "-c:a", "copy" })
                    start.ArgumentList.Add(argument);
            else
                foreach (var argument in new[] { "-c", "copy" }) start.ArgumentList.Add(argument);
            // +faststart moves the MP4 index to the front of the file.
            foreach (var argument in new[] { "-movflags", "+faststart", folder + ".mp4" }) start.ArgumentList.Add(argument);
            process = Process.Start(start)!;
            // Standard error is read alongside, so ffmpeg does not stall on a full pipe while
            // standard output is read; its text goes into the error message.
            var diagnostics = ArchiveExportProcessIO.ReadBoundedAsync(process.StandardError, 4000, CancellationToken.None);
            // ffmpeg reports "out_time_us=<microseconds written>"; one tick is a tenth of a microsecond.
            while (await process.StandardOutput.ReadLineAsync(_lifetime.Token) is { } line)
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line[12..], out var written) && job.Duration > TimeSpan.Zero)
                    job.ConversionProgress = written * 10d / job.Duration.Ticks * 100;
            // Standard output ends as ffmpeg finishes. For a 60 s job (600,000,000 ticks),
            // out_time_us=30000000 gives 300,000,000 / 600,000,000 × 100 = 50 %.
            await process.WaitForExitAsync(_lifetime.Token);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"ffmpeg завершился с кодом {process.ExitCode}. {await diagnostics}".Trim());
            job.ConvertedPath = folder + ".mp4";
            job.ConversionProgress = 100;
            job.IsConverted = true;
        }
        catch (Exception error)
        {
            // A failed or cancelled conversion does not fail the export: the finally below returns
            // the job to Completed and its files stay in place.
            job.ConversionError = error is OperationCanceledException ? "Конвертация прервана." : error.Message;
        }
        finally
        {
            if (process is not null)
            {
                // Reached in every outcome, including cancellation while ffmpeg is still running.
                await ArchiveExportProcessIO.TerminateAsync(process);
                process.Dispose();
            }
            // The concat list is removed in every outcome, so only the exported files and the MP4
            // remain.
            if (File.Exists(list)) File.Delete(list);
            job.IsConverting = false;
            job.Status = ArchiveExportStatus.Completed;
        }
    }
}
