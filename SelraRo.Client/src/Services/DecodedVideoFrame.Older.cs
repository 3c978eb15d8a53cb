/*
 * Defines value records for video telemetry, packet and frame timing, and decoded audio, plus a
 * video frame that holds a pooled pixel array. Disposing the frame returns that array to the
 * shared ArrayPool once and then runs the callback supplied at construction.
 */
using FFmpeg.AutoGen;
using System.Buffers;

namespace SelraRo.Client.Services;

public sealed record VideoTelemetry(
    string Codec,
    double BitsPerSecond,
    double FramesPerSecond,
    int Width,
    int Height)
{
    /// <summary>
    /// Shared all-zero instance with an empty codec name.
    /// </summary>
    public static readonly VideoTelemetry Empty = new(string.Empty, 0, 0, 0, 0);
}

public readonly record struct VideoPacketTiming(
    long WallTimestamp,
    int Bytes,
    double? PresentationSeconds,
    double? DecodeSeconds,
    bool IsKeyFrame);

public readonly record struct VideoFrameTiming(
    long WallTimestamp,
    double? PresentationSeconds,
    bool Hardware,
    double PreparationMilliseconds);

public sealed record DecodedAudioFrame(
    byte[] Samples,
    int SampleRate,
    int Channels);

/// <summary>
/// A decoded video frame backed by a pooled pixel buffer.
/// The backing array is returned to ArrayPool when the frame is disposed.
/// </summary>
public sealed class DecodedVideoFrame : IDisposable
{
    private byte[]? _pixels;
    private Action? _onDisposed;

    internal DecodedVideoFrame(
        byte[] pixels,
        int width,
        int height,
        int stride,
        int bufferSize,
        TimeSpan? position,
        Action onDisposed)
    {
        _pixels = pixels;
        _onDisposed = onDisposed;
        Width = width;
        Height = height;
        Stride = stride;
        BufferSize = bufferSize;
        Position = position;
    }

    /// <summary>
    /// After disposal the array is gone, so this getter throws rather than handing out a returned
    /// buffer.
    /// </summary>
    public byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(DecodedVideoFrame));
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public int BufferSize { get; }
    public TimeSpan? Position { get; internal set; }

    public void Dispose()
    {
        // Swapping in null lets only the first Dispose call reach the pool, so repeated or
        // concurrent calls return early.
        byte[]? pixels = Interlocked.Exchange(ref _pixels, null);
        if (pixels is null)
            return;
        try
        {
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
        finally
        {
            // Runs in finally so the callback still fires if Return throws, and the exchange keeps
            // it to one invocation.
            Action? callback = Interlocked.Exchange(ref _onDisposed, null);
            callback?.Invoke();
        }
    }
}
