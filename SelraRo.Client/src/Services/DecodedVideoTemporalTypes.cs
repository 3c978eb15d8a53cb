/*
 * Defines the small immutable carriers that leave the decoder: stream telemetry, one timing record
 * per encoded packet, one per exposed frame, and decoded PCM audio chunks. Being records, they
 * compare by value, so a consumer can tell whether a new telemetry instance differs from the last
 * one it saw, and unknown media times stay null rather than zero.
 */
namespace SelraRo.Client.Services;

/// <summary>
/// Telemetry for a decoded video stream. Cheap immutable transit from the
/// decoding thread to the consumer; <see cref="Empty"/> when nothing is known yet.
/// </summary>
public sealed record VideoTelemetry(string Codec, double BitsPerSecond, double FramesPerSecond, int Width, int Height)
{
    /// <summary>
    /// A single shared instance with every number at zero, so callers can test for it by reference
    /// or by value equality.
    /// </summary>
    public static readonly VideoTelemetry Empty = new VideoTelemetry(string.Empty, 0d, 0d, 0, 0);
}

/// <summary>Immutable arrival/decode record for one encoded video access unit.</summary>
/// <remarks>Media presentation and decode times may be absent; absence is represented
/// by <c>null</c> rather than by zero.</remarks>
public readonly record struct VideoPacketTiming(
    long WallTimestamp,
    int Bytes,
    double? PresentationSeconds,
    double? DecodeSeconds,
    bool IsKeyFrame);

/// <summary>Immutable origin and preparation timing for one exposed colour frame.</summary>
public readonly record struct VideoFrameTiming(
    long WallTimestamp,
    double? PresentationSeconds,
    bool Hardware,
    double PreparationMilliseconds);

/// <summary>
/// A decoded chunk of PCM audio ready for playback, described by its sample rate and
/// channel count.
/// </summary>
public sealed record DecodedAudioFrame(byte[] Samples, int SampleRate, int Channels);
