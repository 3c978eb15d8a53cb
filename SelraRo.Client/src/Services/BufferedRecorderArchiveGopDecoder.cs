/*
 * The one decode pass behind every BufferedRecorderArchiveGopDecoder entry. It lifts each video
 * frame's elementary stream out of its DHAV record (24-byte header, the extension whose length is
 * at byte 22, the 8-byte footer), names the codec from the key frame's 0x81 declaration, decodes
 * the GOP in order from its key frame and converts the wanted pictures to BGRA. Each picture is
 * charged to the decoded-memory budget until it is disposed and carries the frame's timing pin,
 * source UTC and relative clock, so the player can place it.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

internal static partial class BufferedRecorderArchiveGopDecoder
{
    /// <summary>
    /// Wanted pictures are, in order of precedence: the exact frame index, the frame mapped exactly
    /// to the exact source time, the next preview chunk (up to MaximumPreviewChunkPictures of the
    /// selection from its offset), the selection set, none when only validating, else one frame
    /// per presentation slot of 1000 × rate / fps ms. Full resolution ignores the requested size.
    /// With reserveAll the budget for every wanted picture is taken before the first is built, so
    /// a refusal leaves nothing half published. Published pictures go to publish and are not
    /// returned.
    /// </summary>
    static unsafe IReadOnlyList<DecodedVideoFrame> DecodeCore(
        RecorderArchiveGop gop, BufferedRecorderArchiveBudget budget,
        int requestedWidth, int requestedHeight, int maximumWidth, int presentationFps, double rate,
        CancellationToken token, Action<VideoFrameTiming>? decoded, Action<VideoFrameTiming>? prepared,
        DateTimeOffset? exactSourceUtc, int? exactFrameIndex, bool fullResolution,
        PreviewSelection? preview, bool validateOnly, Action<DecodedVideoFrame>? publish,
        HashSet<int>? selection, bool reserveAll)
    {
        var frames = gop.Metadata.Frames;
        List<int> wanted;
        if (exactFrameIndex is { } index) wanted = [index];
        else if (exactSourceUtc is { } exact)
            wanted = Enumerable.Range(0, frames.Count).Where(i => BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, frames[i]) == exact).Take(1).ToList();
        else if (preview is not null) wanted = preview.Indices.Skip(preview.Offset).Take(MaximumPreviewChunkPictures).ToList();
        else if (selection is not null) wanted = selection.Order().ToList();
        else if (validateOnly) wanted = [];
        else
        {
            wanted = [];
            var slot = 1000 * Math.Clamp(rate, .25, 32) / Math.Clamp(presentationFps, 1, 30);
            DateTimeOffset? kept = null;
            for (var i = 0; i < frames.Count; i++)
            {
                var at = BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, frames[i]);
                if (kept is { } previous && (at - previous).TotalMilliseconds < slot) continue;
                wanted.Add(i);
                kept = at;
            }
        }
        if (!validateOnly && wanted.Count == 0)
            throw new InvalidDataException("Recorder GOP holds no picture for the request.");
        var last = validateOnly ? frames.Count - 1 : wanted.Max();
        var pictures = new Dictionary<int, DecodedVideoFrame>();
        var published = new HashSet<int>();
        var reservations = new Queue<IDisposable>();
        var reserved = false;

        AVCodecContext* context = null;
        AVPacket* packet = null;
        AVFrame* frame = null;
        SwsContext* scaler = null;
        try
        {
            var codec = ffmpeg.avcodec_find_decoder(DeclaredCodec(gop));
            if (codec == null) throw new InvalidDataException("Recorder GOP codec is not available.");
            context = ffmpeg.avcodec_alloc_context3(codec);
            context->thread_count = 1;
            Check(ffmpeg.avcodec_open2(context, codec, null));
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            for (var sent = 0; sent <= last + 1; sent++)
            {
                token.ThrowIfCancellationRequested();
                if (sent <= last)
                {
                    // The frame index travels as the pts, so reordered output maps back to its
                    // metadata entry.
                    var record = gop.Payload.AsSpan(frames[sent].Offset, frames[sent].Length);
                    var start = 24 + record[22];
                    var length = record.Length - 8 - start;
                    if (length <= 0) continue;
                    ffmpeg.av_packet_unref(packet);
                    Check(ffmpeg.av_new_packet(packet, length));
                    record.Slice(start, length).CopyTo(new Span<byte>(packet->data, length));
                    packet->pts = packet->dts = sent;
                    if (frames[sent].IsKeyFrame) packet->flags |= ffmpeg.AV_PKT_FLAG_KEY;
                    var sentResult = ffmpeg.avcodec_send_packet(context, packet);
                    if (sentResult < 0 && sentResult != ffmpeg.AVERROR(ffmpeg.EAGAIN)) Check(sentResult);
                }
                else Check(ffmpeg.avcodec_send_packet(context, null));
                while (true)
                {
                    var received = ffmpeg.avcodec_receive_frame(context, frame);
                    if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
                    Check(received);
                    try
                    {
                        var frameIndex = (int)frame->best_effort_timestamp;
                        if (frameIndex < 0 || frameIndex >= frames.Count) continue;
                        var metadata = frames[frameIndex];
                        var sourceUtc = BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, metadata);
                        var mediaSeconds = (sourceUtc - gop.Metadata.SourceStartUtcSecond).TotalSeconds;
                        decoded?.Invoke(new VideoFrameTiming(Stopwatch.GetTimestamp(), mediaSeconds, false, 0));
                        if (!wanted.Contains(frameIndex) || pictures.ContainsKey(frameIndex) || published.Contains(frameIndex)) continue;
                        ValidateDimensions(frame->width, frame->height);
                        var (width, height) = fullResolution
                            ? (frame->width, frame->height)
                            : ResolvePreviewDimensions(frame->width, frame->height, requestedWidth, requestedHeight, maximumWidth);
                        var stride = width * 4;
                        var pictureBytes = stride * height;
                        ValidatePreviewPictureBudget(pictureBytes, budget.Limit);
                        if (!reserved && (reserveAll || preview is not null))
                        {
                            // The budget for the whole tail, or for as much of the preview chunk
                            // as fits, is taken before the first picture; a chunk keeps the
                            // prefix of its selection that the budget covers.
                            reserved = true;
                            while (reservations.Count < wanted.Count && budget.TryReserve(pictureBytes) is { } taken) reservations.Enqueue(taken);
                            if (reservations.Count == 0 || reserveAll && reservations.Count < wanted.Count)
                                throw new BufferedRecorderArchiveBudgetUnavailableException();
                            wanted = wanted.Take(reservations.Count).ToList();
                            if (!wanted.Contains(frameIndex)) continue;
                        }
                        var reservation = reservations.Count > 0 ? reservations.Dequeue() : budget.TryReserve(pictureBytes)
                            ?? throw new BufferedRecorderArchiveBudgetUnavailableException();
                        var started = Stopwatch.GetTimestamp();
                        var pixels = ArrayPool<byte>.Shared.Rent(pictureBytes);
                        try
                        {
                            scaler = ffmpeg.sws_getCachedContext(scaler, frame->width, frame->height, (AVPixelFormat)frame->format, width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BICUBIC, null, null, null);
                            if (scaler == null) throw new InvalidDataException("Recorder GOP picture cannot be converted.");
                            LibAvVideoDecoder.ConfigureArchiveFrameColor(scaler, frame, context);
                            fixed (byte* destination = pixels)
                                ffmpeg.sws_scale(scaler, frame->data, frame->linesize, 0, frame->height, new[] { destination, null, null, null }, new[] { stride, 0, 0, 0 });
                        }
                        catch
                        {
                            ArrayPool<byte>.Shared.Return(pixels);
                            reservation.Dispose();
                            throw;
                        }
                        var relative = BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(gop, metadata);
                        var picture = new DecodedVideoFrame(pixels, width, height, stride, pictureBytes, null, reservation.Dispose)
                        {
                            BufferedArchiveFrameIndex = frameIndex,
                            SourceUtc = sourceUtc,
                            BufferedArchiveRelativeClockMilliseconds = relative,
                            BufferedArchiveTimingPin = new BufferedRecorderArchiveWindowTiming.Pin(metadata.FrameNumber, metadata.Clock16, metadata.SourceUtcSecond, sourceUtc)
                            {
                                RelativeClockMilliseconds = relative,
                                PresentationFramesPerSecond = gop.Metadata.PresentationFramesPerSecond
                            }
                        };
                        prepared?.Invoke(new VideoFrameTiming(Stopwatch.GetTimestamp(), mediaSeconds, false, Stopwatch.GetElapsedTime(started).TotalMilliseconds));
                        // A published picture belongs to the callback from here on.
                        if (publish is null) pictures.Add(frameIndex, picture);
                        else { published.Add(frameIndex); publish(picture); }
                    }
                    finally { ffmpeg.av_frame_unref(frame); }
                }
            }
            if (preview is not null) preview.Consumed = wanted.TakeWhile(i => pictures.ContainsKey(i) || published.Contains(i)).Count();
            else if (!validateOnly && wanted.Any(i => !pictures.ContainsKey(i) && !published.Contains(i)))
                throw new InvalidDataException("Recorder GOP did not decode every requested picture.");
            var result = wanted.Where(pictures.ContainsKey).Select(i => pictures[i]).ToList();
            pictures.Clear();
            return result;
        }
        finally
        {
            // Pictures still listed here were not handed over.
            foreach (var picture in pictures.Values) picture.Dispose();
            while (reservations.Count > 0) reservations.Dequeue().Dispose();
            if (scaler != null) ffmpeg.sws_freeContext(scaler);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (context != null) ffmpeg.avcodec_free_context(&context);
        }
    }

    /// <summary>
    /// The codec byte of the key frame's 0x81 extension entry: 2, 4 and 8 are H.264, 12 is H.265,
    /// 1 is MPEG-4 and 3 is MJPEG; a record without one is taken as H.264.
    /// </summary>
    static AVCodecID DeclaredCodec(RecorderArchiveGop gop)
    {
        var record = gop.Payload.AsSpan(gop.Metadata.Frames[0].Offset, gop.Metadata.Frames[0].Length);
        for (var cursor = 24; cursor + 4 <= 24 + record[22];)
        {
            var tag = record[cursor];
            if (tag == 0x81) return record[cursor + 2] switch
            {
                12 => AVCodecID.AV_CODEC_ID_HEVC,
                1 => AVCodecID.AV_CODEC_ID_MPEG4,
                3 => AVCodecID.AV_CODEC_ID_MJPEG,
                _ => AVCodecID.AV_CODEC_ID_H264
            };
            cursor += tag == 0x88 ? 8 : 4;
        }
        return AVCodecID.AV_CODEC_ID_H264;
    }
}
