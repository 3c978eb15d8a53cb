/*
 * Holds the settings for buffered replay of recorded camera footage, the exceptions that mark a
 * source as unfit for it, and a per-view guard that decides whether to switch to compatible
 * playback. The caller reports each generation and its visibility through Observe and the first
 * painted frame through MarkPainted. It then asks IsFirstFrameOverdue or TryBeginFallback, while
 * static helpers classify failures and chain the retirement of earlier playback per camera.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Buffers.Binary;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

/// <summary>
/// The positional callback builds a fetch-window URI from start, end and a Guid; init properties
/// that are left out keep the defaults shown.
/// </summary>
public sealed record RecorderArchivePlaybackOptions(Func<DateTimeOffset, DateTimeOffset, Guid, Uri> FetchWindowUri,
    DateTimeOffset RangeStartUtc, DateTimeOffset RangeEndUtc, DateTimeOffset InitialCursorUtc, int InitialDirection = 1)
{
    public int ProtocolVersion { get; init; } = 1;
    public ArchiveWallClock WallClock { get; init; }
    public Func<DateTimeOffset, bool> IsKnownEmptyAt { get; init; }
    public Func<DateTimeOffset, DateTimeOffset, Guid, double, Uri>? FetchNativeWindowUri { get; init; }
    public Func<DateTimeOffset, DateTimeOffset, Guid, int, int, Uri>? NativeSessionUri { get; init; }
    public Func<DateTimeOffset, DateTimeOffset, Guid, int, Uri>? FullFrameSessionUri { get; init; }
    public Action? FullFrameSourceRejected { get; init; }
    public Func<Guid, long, int, bool, bool, Uri>? NativeSessionControlUri { get; init; }
    public Func<DateTimeOffset, int, DateTimeOffset?>? FindNearestRecord { get; init; }
    public Func<DateTimeOffset, DateTimeOffset, bool>? IsRecordingGap { get; init; }
    public Func<DateTimeOffset, DateTimeOffset, TimeSpan, bool>? IsRecordingBoundaryGap { get; init; }
    public long CompressedBudgetBytes { get; init; } = 25165824L;
    public long DecodedBudgetBytes { get; init; } = 50331648L;
    public int MaximumPresentationWidth { get; init; } = 1280;

    public TimeSpan FetchTimeout { get; init; } = TimeSpan.FromSeconds(20.0);
}
public sealed class BufferedRecorderArchiveUnsupportedException : IOException
{
    public int StatusCode { get; }
}

/// <summary>
/// The parameterless form uses the reason code "unsupported_source_timing".
/// </summary>
public sealed class BufferedRecorderArchiveUnsupportedSourceTimingException(string reasonCode, Exception? inner = null)
    : IOException("Recorder GOP timing cannot establish reliable picture presentation timestamps; compatible playback is required.", inner)
{
    public BufferedRecorderArchiveUnsupportedSourceTimingException() : this("unsupported_source_timing") { }

    public string ReasonCode { get; } = reasonCode;
}

public sealed class BufferedRecorderArchiveUnsupportedCadenceProfileException(string reasonCode, Exception? inner = null)
    : IOException("Recorder GOP source does not support the negotiated estimated frame cadence.", inner)
{
    public string ReasonCode { get; } = reasonCode;
}

public sealed class BufferedRecorderArchiveUnsupportedPresentationException(string reasonCode)
    : IOException("Recorder GOP presentation exceeds the bounded preview work policy; compatible playback is required.")
{
    public string ReasonCode { get; } = reasonCode;
}

public sealed class BufferedRecorderArchiveTransportException(Exception inner)
    : IOException("Recorder GOP transport failed before a usable window was received.", inner);

/// <summary>Explicit, terminal decision point for replacing the proven route with the bounded backend archive path.</summary>
internal sealed class BufferedRecorderArchiveFailSafe
{
    /// <summary>
    /// Measured from the later of the last generation change and the last Observe call that
    /// reported the view as not visible.
    /// </summary>
    public static readonly TimeSpan FirstFrameDeadline = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RetirementDeadline = TimeSpan.FromSeconds(10);
    private Guid _generation;
    private long _started;
    /// <summary>
    /// _fallbackStarted is never cleared, so one instance begins at most one fallback.
    /// </summary>
    private bool _painted, _fallbackStarted, _terminal;
    public bool IsStopped => _terminal;
    public static bool IsEnabled(bool userOptIn, bool serverCapable, bool cameraDisabled) => userOptIn && serverCapable && !cameraDisabled;
    /// <summary>
    /// A faulted or canceled retirement still defers replacement, because only successful
    /// completion clears it.
    /// </summary>
    public static bool MustDeferReplacement(bool isArchive, int cameraId,
        IReadOnlyDictionary<int, Task> retirements) => isArchive && retirements.TryGetValue(cameraId, out var task) && !task.IsCompletedSuccessfully;
    public static bool CanCommitFallback(Guid failedGeneration, Guid currentGeneration, int failedVersion, int currentVersion)
        => failedGeneration == currentGeneration && failedVersion == currentVersion;
    /// <summary>
    /// If previous is still running and differs from next, the result is WhenAll of both; the same
    /// task passed twice is returned once; if previous is null or finished, only next is returned.
    /// </summary>
    public static Task CombineRetirements(Task? previous, Task next) => previous is { IsCompletedSuccessfully: false }
        ? ReferenceEquals(previous, next) ? previous : Task.WhenAll(previous, next)
        : next;
    public void Observe(Guid generation, long now, bool visible)
    {
        // A new generation restarts the clock and clears the painted flag, and it undoes Stop only
        // if no fallback has begun.
        if (_generation != generation) { _generation = generation; _started = now; _painted = false; if (!_fallbackStarted) _terminal = false; }
        if (!visible) _started = now;
    }
    public void MarkPainted(Guid generation) { if (_generation == generation) _painted = true; }
    public void Stop() => _terminal = true;
    /// <summary>
    /// now must be a Stopwatch timestamp; with _started at T, a call 15 s later returns true unless
    /// the generation is stale, a frame was painted, Stop was called or a fallback began.
    /// </summary>
    public bool IsFirstFrameOverdue(Guid generation, long now) => !_terminal && !_fallbackStarted && !_painted && generation == _generation
        && Stopwatch.GetElapsedTime(_started, now) >= FirstFrameDeadline;
    public bool TryBeginFallback(Guid failedGeneration, Guid currentGeneration, Exception error)
    {
        bool unsupported = error is BufferedRecorderArchiveUnsupportedException
            or BufferedRecorderArchiveUnsupportedSourceTimingException
            or BufferedRecorderArchiveUnsupportedPresentationException
            or BufferedRecorderArchiveUnsupportedCadenceProfileException;
        // Unsupported-source errors allow a fallback even after a paint, but transport failures
        // and timeouts allow one only before the first paint.
        bool transient = !unsupported && !_painted && error is BufferedRecorderArchiveTransportException or TimeoutException;
        // Both generations must equal the last observed one, so a failure from a superseded load
        // cannot switch the current view.
        if (_terminal || _fallbackStarted || failedGeneration != currentGeneration || failedGeneration != _generation || !(unsupported || transient))
            return false;
        _fallbackStarted = true;
        return true;
    }
    /// <summary>
    /// Counts as transient: no HTTP status, or 408, 502 or 504; any cancellation; and any
    /// IOException except end of stream and the four unsupported types, so the transport exception
    /// qualifies.
    /// </summary>
    public static bool IsTransientFetchFailure(Exception error) => error is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout }
        or OperationCanceledException
        or IOException and not EndOfStreamException and not BufferedRecorderArchiveUnsupportedException and not BufferedRecorderArchiveUnsupportedSourceTimingException and not BufferedRecorderArchiveUnsupportedPresentationException and not BufferedRecorderArchiveUnsupportedCadenceProfileException;
    public static async Task<bool> WaitForRetirementAsync(Task retirement, TimeSpan deadline, CancellationToken token)
    {
        // Returns false only when the deadline passes; cancellation or a faulted retirement
        // surfaces as an exception.
        try { await retirement.WaitAsync(deadline, token).ConfigureAwait(false); return true; }
        catch (TimeoutException) { return false; }
    }
}
