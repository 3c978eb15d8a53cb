/*
 * Wraps one decoded frame's pixel array with its geometry, the timing and archive metadata that
 * internal code sets after construction, and a single release path. Dispose hands the array back
 * to the shared pool when it was pooled, then runs the owner's callback exactly once. After that,
 * Pixels throws, so every reader must finish before the last consumer disposes.
 */
using System.Buffers;

namespace SelraRo.Client.Services;

/// <summary>
/// A decoded BGRA video frame together with its buffer-pool handle.
/// <para>
/// The pixel buffer is usually rented from <see cref="ArrayPool{Byte}.Shared"/> for the
/// frame's whole life instead of being allocated per frame.
/// </para>
/// <para>
/// Ownership rule: whoever disposes the frame must be its LAST consumer. A retained copy
/// would keep reading the array after it has been returned to the pool and reused.
/// </para>
/// </summary>
public sealed class DecodedVideoFrame : IDisposable
{
    /// <summary>
    /// Set per frame, so a plainly allocated array can be passed with pooled false and Dispose will
    /// not push it into the shared pool.
    /// </summary>
    private readonly bool _pooled;

    // -1 means the frame is not bound to a buffered archive frame.
    internal int BufferedArchiveFrameIndex { get; set; } = -1;
    /// <summary>
    /// Non-null until disposal. Dispose swaps it to null, which both marks the frame as disposed
    /// and makes Pixels throw.
    /// </summary>
    private byte[]? _pixels;
    /// <summary>
    /// Cleared by its own exchange in Dispose, so the callback runs at most once and is not kept
    /// alive by the frame afterwards.
    /// </summary>
    private Action? _onDisposed;

    /// <summary>
    /// Only code inside the assembly can create frames. The caller hands over the pixel array and
    /// must not return it to the pool itself, or it would be returned twice. The geometry values
    /// are stored exactly as given, with no checks.
    /// </summary>
    internal DecodedVideoFrame(
        byte[] pixels,
        int width,
        int height,
        int stride,
        int bufferSize,
        TimeSpan? position,
        Action onDisposed,
        bool pooled = true)
    {
        _pixels = pixels;
        _onDisposed = onDisposed;
        _pooled = pooled;
        Width = width;
        Height = height;
        Stride = stride;
        BufferSize = bufferSize;
        Position = position;
    }

    /// <summary>
    /// The BGRA buffer. Only the first <see cref="BufferSize"/> bytes are valid —
    /// the array may be larger than that. Valid until <see cref="Dispose"/>.
    /// </summary>
    public byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(DecodedVideoFrame));
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public int BufferSize { get; }

    /// <summary>
    /// Presentation position declared by the source stream, or null when it is unknown,
    /// which must be distinguished from a zero timestamp.
    /// </summary>
    public TimeSpan? Position { get; internal set; }

    /// <summary>
    /// The presentation timestamp declared by the source, or null when unknown.
    /// </summary>
    public long? SourceTimestamp { get; internal set; }

    /// <summary>
    /// Wall-clock UTC time declared by the source timeline, or null when the source UTC
    /// is unknown.
    /// </summary>
    public DateTimeOffset? SourceUtc { get; internal set; }

    /// <summary>
    /// Archive-navigation instant presented by this frame, when known.
    /// </summary>
    public DateTimeOffset? ArchiveNavigationUtc { get; internal set; }

    /// <summary>
    /// Identity of the archive clock segment that goes with <see cref="ArchiveNavigationUtc"/>.
    /// </summary>
    public Guid? ArchiveGeneration { get; internal set; }

    /// <summary>Pinned pair for converting a buffered frame PTS after retention has advanced.</summary>
    internal BufferedRecorderArchiveWindowTiming.Pin? BufferedArchiveTimingPin { get; set; }

    /// <summary>Observed relative-clock milliseconds paired with this frame.</summary>
    internal long? BufferedArchiveRelativeClockMilliseconds { get; set; }

    /// <summary>
    /// Recorder-frame identity, or <c>null</c> when it is not known.
    /// </summary>
    public RecorderArchiveFrameIdentity? ArchiveIdentity { get; internal set; }

    /// <summary>
    /// Uncertainty radius for <see cref="SourceUtc"/>, or null when none is declared.
    /// </summary>
    public int? SourceUtcUncertaintyRadiusMilliseconds { get; internal set; }

    /// <summary>
    /// Start and end of the source span this buffered frame covers. Null when none is attached; no
    /// ordering between the two instants is checked here.
    /// </summary>
    internal (DateTimeOffset Start, DateTimeOffset End)? BufferedArchiveSourceCoverage { get; set; }
    /// <summary>
    /// Null when no gap has been attached. The three instants are stored exactly as internal code
    /// sets them.
    /// </summary>
    internal (DateTimeOffset Before, DateTimeOffset After, DateTimeOffset Recording)? BufferedArchiveRecordingGap
    {
        get;
        set;
    }

    /// <summary>
    /// Returns the pixel buffer to the pool and runs the disposal callback. Idempotent:
    /// every call after the first is a no-op rather than a double return.
    /// </summary>
    public void Dispose()
    {
        // Atomic swap: if two threads dispose at once, only one receives the array, so it cannot
        // reach the pool twice.
        var pixels = Interlocked.Exchange(ref _pixels, null);
        if (pixels is null)
        {
            return;
        }

        // The finally block makes the disposal callback run even when returning the array throws.
        try
        {
            if (_pooled)
            {
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _onDisposed, null)?.Invoke();
        }
    }
}
