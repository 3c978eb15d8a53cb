/*
 * Keeps a rolling copy of one video stream's compressed packets, along with its own codec
 * parameters, so that a frame next to a known source timestamp can be decoded again from memory.
 * Add copies packet payloads under a lock and trims the oldest packets to stay within 8 MiB, 1800
 * packets and about 30 seconds of pts span. Find takes, under the lock, a snapshot of packets from
 * the last suitable keyframe and a copy of the parameters. It then decodes outside the lock with a
 * new decoder and converts the chosen frame to BGRA. Dispose frees the parameters, after which Add
 * stores nothing and Find returns null.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace SelraRo.Client.Services;

internal sealed class ArchivePacketHistory : IDisposable
{
    /// <summary>
    /// Guards _packets, _bytes and _parameters across Add, Find and Dispose.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Packet> _packets = [];
    /// <summary>
    /// Owned by this instance; null after Dispose marks the history as unusable.
    /// </summary>
    private unsafe AVCodecParameters* _parameters;
    /// <summary>
    /// Converts pts differences into seconds for trimming and for frame positions.
    /// </summary>
    private readonly AVRational _timeBase;
    private long _bytes;

    public unsafe ArchivePacketHistory(AVCodecParameters* parameters, AVRational timeBase)
    {
        // Holds its own copy of the parameters, independent of the pointer passed in.
        _parameters = ffmpeg.avcodec_parameters_alloc();
        if (_parameters == null || ffmpeg.avcodec_parameters_copy(_parameters, parameters) < 0)
        {
            // A partial allocation is freed before throwing, because a failed constructor leaves
            // no instance for Dispose to clean up.
            var value = _parameters;
            _parameters = null;
            if (value != null) ffmpeg.avcodec_parameters_free(&value);
            throw new InvalidOperationException("Cannot retain archive codec parameters");
        }
        _timeBase = timeBase;
    }

    public unsafe void Add(AVPacket* packet)
    {
        // Empty packets and packets larger than the whole 8 MiB budget are not stored.
        if (packet->size <= 0 || packet->size > 8 * 1024 * 1024) return;
        lock (_gate)
        {
            if (_parameters == null) return;
            var bytes = new byte[packet->size];
            // The payload is copied into a managed array, so stored packets own their bytes
            // independently of the source packet's buffer.
            Marshal.Copy((IntPtr)packet->data, bytes, 0, bytes.Length);
            _packets.Add(new(bytes, packet->pts, packet->dts, packet->duration, packet->flags));
            _bytes += bytes.Length;
            // Trims from the oldest end but always keeps one packet. The time check is skipped
            // when either pts is missing. Example with a 1/90000 time base: the newest pts is
            // 3,600,000; an oldest pts of 900,000 spans exactly 30 s and is kept, while 810,000
            // spans 31 s and is removed.
            while (_packets.Count > 1 && (_bytes > 8 * 1024 * 1024 || _packets.Count > 1800 ||
                                          (packet->pts != ffmpeg.AV_NOPTS_VALUE &&
                                           _packets[0].Pts != ffmpeg.AV_NOPTS_VALUE &&
                                           (packet->pts - _packets[0].Pts) * ffmpeg.av_q2d(_timeBase) > 30)))
            {
                _bytes -= _packets[0].Bytes.Length;
                _packets.RemoveAt(0);
            }
        }
    }

    public unsafe DecodedVideoFrame? Find(long sourceTimestamp, TimeSpan mediaPosition, int direction, CancellationToken token)
    {
        AVCodecParameters* parameters = null;
        Packet[] packets;
        lock (_gate)
        {
            if (_parameters == null) return null;
            // A backward search needs a keyframe strictly before the target, so that an earlier
            // frame can be decoded; a forward search may start at the target itself. If trimming
            // has removed every suitable keyframe, the result is null.
            var keyframe = _packets.FindLastIndex(packet => (packet.Flags & ffmpeg.AV_PKT_FLAG_KEY) != 0 &&
                                                            (direction < 0 ? packet.Pts < sourceTimestamp : packet.Pts <= sourceTimestamp));
            if (keyframe < 0) return null;
            packets = _packets.Skip(keyframe).ToArray();
            // Decoding uses this copy, so a concurrent Dispose freeing _parameters cannot affect
            // it.
            parameters = ffmpeg.avcodec_parameters_alloc();
            if (parameters == null || ffmpeg.avcodec_parameters_copy(parameters, _parameters) < 0)
            {
                if (parameters != null) ffmpeg.avcodec_parameters_free(&parameters);
                throw new InvalidOperationException("Cannot copy archive codec parameters");
            }
        }

        AVCodecContext* context = null;
        AVFrame* decoded = null;
        AVFrame* previous = null;
        AVPacket* input = null;
        SwsContext* scaler = null;
        try
        {
            var codec = ffmpeg.avcodec_find_decoder(parameters->codec_id);
            if (codec == null) return null;
            context = ffmpeg.avcodec_alloc_context3(codec);
            if (context == null) return null;
            if (ffmpeg.avcodec_parameters_to_context(context, parameters) < 0) return null;
            context->thread_count = 1;
            if (ffmpeg.avcodec_open2(context, codec, null) < 0) return null;
            decoded = ffmpeg.av_frame_alloc();
            previous = ffmpeg.av_frame_alloc();
            input = ffmpeg.av_packet_alloc();
            if (decoded == null || previous == null || input == null) throw new OutOfMemoryException();

            // The extra final pass sends a null packet, which flushes the decoder and delivers any
            // frames it still holds.
            for (var index = 0; index <= packets.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                if (index < packets.Length)
                {
                    var packet = packets[index];
                    // Unref releases the previous payload before a new buffer of the exact size is
                    // allocated.
                    ffmpeg.av_packet_unref(input);
                    if (ffmpeg.av_new_packet(input, packet.Bytes.Length) < 0) throw new OutOfMemoryException();
                    Marshal.Copy(packet.Bytes, 0, (IntPtr)input->data, packet.Bytes.Length);
                    input->pts = packet.Pts;
                    input->dts = packet.Dts;
                    input->duration = packet.Duration;
                    input->flags = packet.Flags;
                }
                // A packet the decoder rejects is skipped, and decoding goes on with the next one.
                if (ffmpeg.avcodec_send_packet(context, index == packets.Length ? null : input) < 0) continue;
                while (ffmpeg.avcodec_receive_frame(context, decoded) >= 0)
                {
                    token.ThrowIfCancellationRequested();
                    var frameTimestamp = decoded->best_effort_timestamp;
                    // A frame without a timestamp cannot be placed relative to the target, so it
                    // is skipped.
                    if (frameTimestamp == ffmpeg.AV_NOPTS_VALUE) continue;
                    // Backward searches keep a reference to the latest frame before the target.
                    // Example: with the target at 9000 and frames at 3000, 6000 and 9000, previous
                    // holds 6000 when 9000 arrives.
                    if (direction < 0 && frameTimestamp < sourceTimestamp)
                    {
                        ffmpeg.av_frame_unref(previous);
                        if (ffmpeg.av_frame_ref(previous, decoded) < 0) throw new OutOfMemoryException();
                        continue;
                    }
                    AVFrame* selected = null;
                    // A width above zero shows that previous holds a frame; if the first frame
                    // decoded is already at or past the target, nothing is selected.
                    if (direction < 0 && frameTimestamp >= sourceTimestamp && previous->width > 0) selected = previous;
                    if (direction > 0 && frameTimestamp > sourceTimestamp) selected = decoded;
                    if (selected == null) continue;
                    // BGRA rows use 4 bytes per pixel with no padding; checked makes oversized
                    // frames throw.
                    var stride = checked(selected->width * 4);
                    var byteCount = checked(stride * selected->height);
                    // The rented array may be longer than byteCount. On success it passes into the
                    // returned frame, and only the failure path returns it to the pool here.
                    var bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(byteCount);
                    try
                    {
                        // The method returns after the first selected frame, so at most one scaler
                        // is created; finally frees it.
                        scaler = ffmpeg.sws_getContext(selected->width, selected->height, (AVPixelFormat)selected->format,
                            selected->width, selected->height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BICUBIC, null, null, null);
                        if (scaler == null) throw new InvalidOperationException("Cannot convert archive frame");
                        LibAvVideoDecoder.ConfigureArchiveFrameColor(scaler, selected, context);
                        fixed (byte* destination = bytes)
                        {
                            byte_ptrArray4 target = default;
                            int_array4 stride4 = default;
                            if (ffmpeg.av_image_fill_arrays(ref target, ref stride4, destination,
                                    AVPixelFormat.AV_PIX_FMT_BGRA, selected->width, selected->height, 1) < 0)
                                throw new InvalidOperationException("Invalid archive frame");
                            ffmpeg.sws_scale(scaler, selected->data, selected->linesize, 0, selected->height, target, stride4);
                        }

                        // The position is shifted by the pts distance from the target. Example
                        // with a 1/90000 time base: a source of 90000 and a selection of 93000 add
                        // 0.0333 s; backward results give a negative offset.
                        var frame = new DecodedVideoFrame(bytes, selected->width, selected->height, stride, byteCount,
                            mediaPosition + TimeSpan.FromSeconds((selected->best_effort_timestamp - sourceTimestamp) * ffmpeg.av_q2d(_timeBase)), () => { }, true)
                        { SourceTimestamp = selected->best_effort_timestamp };
                        return frame;
                    }
                    catch
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
                        throw;
                    }
                }
            }
            // Reached when the packets run out with no frame on the requested side of the target.
            return null;
        }
        finally
        {
            // Runs on every exit from the try block, including early returns and cancellation, and
            // frees the parameters copy too.
            if (scaler != null) ffmpeg.sws_freeContext(scaler);
            if (input != null) ffmpeg.av_packet_free(&input);
            if (previous != null) ffmpeg.av_frame_free(&previous);
            if (decoded != null) ffmpeg.av_frame_free(&decoded);
            if (context != null) ffmpeg.avcodec_free_context(&context);
            ffmpeg.avcodec_parameters_free(&parameters);
        }
    }

    /// <summary>
    /// Taking the lock keeps Dispose from freeing the parameters while Find is copying them; a Find
    /// already decoding keeps its own copy.
    /// </summary>
    public unsafe void Dispose()
    {
        lock (_gate)
        {
            var value = _parameters;
            _parameters = null;
            if (value != null) ffmpeg.avcodec_parameters_free(&value);
            _packets.Clear();
            _bytes = 0;
        }
    }

    private sealed record Packet(byte[] Bytes, long Pts, long Dts, long Duration, int Flags);
}
