/*
 * Tracks fetch and decode timings as peak-decayed averages and turns them into how many source
 * seconds to download and hold in reserve, and how many decoded pictures to keep ready. A decoder
 * for recorded groups of pictures validates caller-chosen frame indices, bounds decode work and
 * picture sizes, and returns frames either as a list or through a publish callback. Every public
 * decode entry delegates to DecodeCore with its own mix of target frame, selection and callbacks.
 */
namespace SelraRo.Client.Services;

using SelraRo.Contracts;

/// <summary>
/// Peak-decayed fetch and decode timings that size the download window,
/// the reserve ahead of playback and the decoded-picture low watermark.
/// </summary>
internal sealed class BufferedRecorderArchiveBufferPolicy {
    public double FetchSeconds { get; private set; } = 2;
    public double DecodeSeconds { get; private set; } = 0.08;
    public double CompressedBytesPerSecond { get; private set; }
    public long PictureBytes { get; private set; }

    /// <summary>
    /// A larger sample replaces the value at once, while a smaller one pulls it down by 15% of the
    /// gap per call: previous 2 s and sample 1 s give 1.85 s.
    /// </summary>
    static double PeakDecay(double previous, double sample) =>
        Math.Max(sample, previous * 0.85 + sample * 0.15);

    public void ObserveFetch(double seconds, long bytes, double sourceSeconds) {
        // Non-positive or non-finite input leaves every estimate unchanged; a fetch time outside
        // 0.05 to 20 s is clamped before it is mixed in.
        if (!double.IsFinite(seconds) || seconds <= 0 || bytes <= 0 || !double.IsFinite(sourceSeconds)
            || sourceSeconds <= 0) return;
        FetchSeconds = PeakDecay(FetchSeconds, Math.Clamp(seconds, .05, 20));
        CompressedBytesPerSecond = PeakDecay(CompressedBytesPerSecond, bytes / sourceSeconds);
    }

    public void ObserveDecode(double seconds, long pictureBytes) {
        if (!double.IsFinite(seconds) || seconds <= 0 || pictureBytes <= 0) return;
        DecodeSeconds = PeakDecay(DecodeSeconds, Math.Clamp(seconds, .005, 2));
        // Unlike the timings, the picture size takes the latest sample directly.
        PictureBytes = pictureBytes;
    }

    public double ReserveSourceSeconds(double rate, long compressedLimit) {
        // With rate 1, fetch 2 s and decode 0.08 s the time is 3.58 + 3 = 6.58 s; at 1,000,000
        // bytes/s and a 10,000,000-byte limit, the 60% byte bound caps it at 6 s, and that bound
        // never drops below 1 s.
        var time = Math.Min(256, Math.Clamp(rate, .25, 32)
            * Math.Clamp(FetchSeconds * 1.5 + DecodeSeconds + .5, 1, 32) + 3);
        return CompressedBytesPerSecond <= 0
            ? time
            : Math.Min(time, Math.Max(1, compressedLimit * .6 / CompressedBytesPerSecond));
    }

    public double WindowSourceSeconds(double rate, long compressedLimit) {
        // The time estimate is held to 12–28 s, and the byte bound, 30% of the limit, may lower
        // the result to as little as 2 s; with no byte rate measured yet the time estimate alone
        // applies.
        var time = Math.Clamp(rate * (FetchSeconds * 1.5 + 1) + 3, 12, 28);
        return CompressedBytesPerSecond <= 0
            ? time
            : Math.Clamp(Math.Min(time, compressedLimit * .3 / CompressedBytesPerSecond), 2, 28);
    }

    public int ReadyLowWatermark(long decodedLimit) {
        // memoryBound is always at least 1, so the clamp range below stays valid; decode 0.08 s
        // asks for ceil(4.8) = 5 pictures, and a 100,000,000-byte limit with 8,000,000-byte
        // pictures bounds it at 6, so 5 stays.
        var memoryBound = PictureBytes > 0
            ? Math.Max(1, (int)Math.Min(30, decodedLimit * .55 / PictureBytes))
            : 2;
        return Math.Clamp((int)Math.Ceiling(30 * (DecodeSeconds * 1.5 + .04)), 1, memoryBound);
    }
}

/// <summary>
/// DecodeForward catches this on its one-pass tail path and falls back to the two-pass decode.
/// </summary>
internal sealed class BufferedRecorderArchiveBudgetUnavailableException : Exception;

/// <summary>Decoded frames of a preview chunk and the number of selected indices it consumed.</summary>
internal sealed record BufferedRecorderArchivePreviewChunk(
    IReadOnlyList<DecodedVideoFrame> Frames, int ConsumedSelectionCount);

internal static partial class BufferedRecorderArchiveGopDecoder {
    /// <summary>
    /// DecodeForward decodes remaining selections of this size or smaller in one pass.
    /// </summary>
    const int MaximumPreviewChunkPictures = 4;
    /// <summary>
    /// The worst-case picture count (4096) and this frame product are
    /// independent limits.
    /// </summary>
    const long MaximumPreviewDecodeWorkFrames = 65_536;

    public static void DecodeForward(RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget,
                                     IReadOnlyList<int> indices, int offset, int width, int height, int maximumWidth,
                                     CancellationToken token, Action<DecodedVideoFrame> publish,
                                     Action<VideoFrameTiming> decoded, Action<VideoFrameTiming> prepared) {
        // Indices must lie within the group's frames and be strictly increasing; offset picks the
        // first one still to be delivered.
        if (offset < 0 || offset >= indices.Count || indices.Any(i => i < 0 || i >= gop.Metadata.Frames.Count)
            || indices.Zip(indices.Skip(1)).Any(pair => pair.First >= pair.Second))
            throw new ArgumentException("Forward presentation indices must be strictly increasing.");
        var remaining = indices.Skip(offset).ToHashSet();
        // A small tail is decoded in one pass; without budget, fall back
        // to the two-pass path below.
        if (remaining.Count <= MaximumPreviewChunkPictures) {
            IReadOnlyList<DecodedVideoFrame>? tail = null;
            try {
                tail = DecodeCore(gop, budget, width, height, maximumWidth, 30, 1, token, decoded, prepared,
                                  null, null, false, null, false, null, remaining, true);
            } catch (BufferedRecorderArchiveBudgetUnavailableException) {
            }
            if (tail != null) {
                var yielded = 0;
                // Frames passed to publish belong to the callback; if publishing throws or is
                // cancelled, the finally disposes only those not yet handed over.
                try { foreach (var item in tail) { token.ThrowIfCancellationRequested(); publish(item); ++yielded; } }
                finally { for (var i = yielded; i < tail.Count; ++i) tail[i].Dispose(); }
                return;
            }
        }
        // The first pass gets no prepared callback, publish action or selection; only the second
        // pass publishes the remaining indices.
        DecodeCore(gop, budget, width, height, maximumWidth, 30, 1, token, decoded, null,
                   null, null, false, null, true, null, null, false);
        DecodeCore(gop, budget, width, height, maximumWidth, 30, 1, token, decoded, prepared,
                   null, null, false, null, false, publish, remaining, false);
    }

    public static BufferedRecorderArchivePreviewChunk DecodePreviewChunk(
        RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget, IReadOnlyList<int> selectedFrameIndices,
        int selectionOffset, int requestedWidth, int requestedHeight, int maximumWidth,
        CancellationToken cancellationToken, Action<VideoFrameTiming>? decoded = null,
        Action<VideoFrameTiming>? prepared = null) {
        ArgumentNullException.ThrowIfNull(selectedFrameIndices);
        if (selectedFrameIndices.Count == 0 || selectedFrameIndices.Count > 4096
            || selectionOffset < 0 || selectionOffset >= selectedFrameIndices.Count) throw new ArgumentOutOfRangeException(nameof(selectionOffset));
        cancellationToken.ThrowIfCancellationRequested();
        var selection = selectedFrameIndices.ToArray();
        var direction = 0;
        // Indices may run either way but must keep one direction without repeats: 5, 3, 1 passes,
        // while 1, 3, 2 or 3, 3 throws.
        for (var i = 0; i < selection.Length; ++i) {
            var index = selection[i];
            if (index < 0 || index >= gop.Metadata.Frames.Count) throw new ArgumentOutOfRangeException(nameof(selectedFrameIndices));
            if (i > 0) {
                var sign = Math.Sign(index - selection[i - 1]);
                if (sign == 0 || (direction != 0 && sign != direction))
                    throw new ArgumentException("Preview source indices must be distinct and ordered.", nameof(selectedFrameIndices));
                direction = sign;
            }
        }
        // Bound the decode work of a caller-selected chunk.
        if ((long)gop.Metadata.Frames.Count * selection.Length > MaximumPreviewDecodeWorkFrames)
            throw new BufferedRecorderArchiveUnsupportedPresentationException("bounded_decode_work");
        var requested = new PreviewSelection(selection, selectionOffset);
        var pictures = DecodeCore(gop, budget, requestedWidth, requestedHeight, maximumWidth, 30, 1, cancellationToken,
            decoded, prepared, null, null, false, requested, false, null, null, false);
        // The consumed count is whatever the decode left in requested.Consumed.
        return new(pictures, requested.Consumed);
    }

    /// <summary>
    /// The exact source time is passed as the target and, by being non-null, also sets the exact
    /// flag.
    /// </summary>
    public static IReadOnlyList<DecodedVideoFrame> Decode(
        RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget, int requestedWidth, int requestedHeight,
        int maximumWidth, int presentationFps, double rate, CancellationToken cancellationToken,
        Action<VideoFrameTiming>? decoded = null, Action<VideoFrameTiming>? prepared = null,
        DateTimeOffset? exactNativeSourceUtc = null)
        => DecodeCore(gop, budget, requestedWidth, requestedHeight, maximumWidth, presentationFps, rate,
            cancellationToken, decoded, prepared, exactNativeSourceUtc,
            null, exactNativeSourceUtc != null, null, false, null, null, false);

    public static IReadOnlyList<DecodedVideoFrame> DecodeExactFrame(
        RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget, int frameIndex, CancellationToken cancellationToken) {
        if (frameIndex < 0 || frameIndex >= gop.Metadata.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
        return DecodeCore(gop, budget, 0, 0, 8192, 30, 1, cancellationToken, null, null, null, frameIndex,
            true, null, false, null, null, false);
    }

    public static IReadOnlyList<DecodedVideoFrame> DecodeExactPreviewFrame(
        RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget, int frameIndex,
        int requestedWidth, int requestedHeight, int maximumWidth, CancellationToken cancellationToken,
        Action<VideoFrameTiming> decoded, Action<VideoFrameTiming> prepared) {
        if (frameIndex < 0 || frameIndex >= gop.Metadata.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
        return DecodeCore(gop, budget, requestedWidth, requestedHeight, maximumWidth, 30, 1,
            cancellationToken, decoded, prepared, null, frameIndex, false, null, false, null, null, false);
    }

    static (int Width, int Height) ResolvePreviewDimensions(
        int width, int height, int requestedWidth, int requestedHeight, int maximumWidth) {
        // Zero or negative requests add no limit; 1920×1080 with maximum 1280 and requested height
        // 360 gives target min(1280, 640) = 640, so 640×360.
        var aspect = (double)width / height;
        var target = Math.Min(width, maximumWidth > 0 ? maximumWidth : width);
        if (requestedWidth > 0) target = Math.Min(target, requestedWidth);
        if (requestedHeight > 0) target = Math.Min(target, (int)(requestedHeight * aspect));
        if (target >= width) return (width, height);
        // Output is only ever shrunk, and both sides are rounded down to even numbers of at least
        // 2.
        target = Math.Max(2, target / 2 * 2);
        return (target, Math.Max(2, (int)(target / aspect) / 2 * 2));
    }

    static void ValidatePreviewPictureBudget(long pictureBytes, long viewLimit) {
        if (pictureBytes > viewLimit)
                throw new BufferedRecorderArchiveUnsupportedPresentationException("preview_picture_budget");
    }

    /// <summary>
    /// Negative results from FFmpeg calls are errors; zero and positive results pass.
    /// </summary>
    static void Check(int result) { if (result < 0) throw new InvalidDataException($"Recorder GOP codec error ({result})."); }

    static void ValidateDimensions(int width, int height) {
        // The pixel cap equals 4096×4096, so 8192×2048 is accepted and 8192×4096 is rejected.
        if (width <= 0 || height <= 0 || width > 8192 || height > 8192 || (long)width * height > 16_777_216)
            throw new InvalidDataException("Recorder GOP dimensions exceed the bounded decoder limit.");
    }

    /// <summary>
    /// Consumed is settable so the decode can record how many selected indices it used, which
    /// DecodePreviewChunk reads afterwards.
    /// </summary>
    sealed class PreviewSelection(IReadOnlyList<int> indices, int offset) {
        public IReadOnlyList<int> Indices { get; } = indices;
        public int Offset { get; } = offset;
        public int Consumed { get; set; }
    }
}
