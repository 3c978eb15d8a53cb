/*
 * One session of the compatibility decode loop that Run repeats: it opens the media URI, reads
 * packets, decodes video (through the shared Direct3D11 device when hardware is asked for, with
 * the GPU converter scaling to the presentation size and a CPU copy when it cannot) and audio,
 * and raises the decoder's events. Live streams that discard frames until the live edge read on
 * a second thread, so each packet's arrival time is known: the earliest arrival against the media
 * clock marks the live edge, the spread of arrivals is the jitter, and each frame is held until
 * the edge plus the target that LivePlaybackProfile gives for the configured mode; frames further
 * behind than the mode's maximum queue are dropped. Archive streams are paced to the media clock
 * at the playback rate; in reverse, each GOP is decoded forward and shown backwards.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen;

namespace SelraRo.Client.Services;

public sealed partial class LibAvVideoDecoder
{
    /// <summary>
    /// Stored as an int so the reader and decode threads can pass it through Volatile; a live
    /// session starts out Balanced until ConfigureLiveBuffer is called.
    /// </summary>
    private int _liveBufferMode = (int)LivePlaybackMode.Balanced;
    private int _liveManualBufferMilliseconds;

    /// <summary>
    /// Sets the live buffering mode; a running session applies it from its next frame.
    /// </summary>
    internal void ConfigureLiveBuffer(LivePlaybackMode mode, int manualMilliseconds)
    {
        // The manual value is written before the mode, and the decode thread reads the mode before
        // the manual value, so a thread that sees the new mode also sees the manual value that
        // came with it.
        Volatile.Write(ref _liveManualBufferMilliseconds, manualMilliseconds);
        Volatile.Write(ref _liveBufferMode, (int)mode);
    }

    /// <summary>
    /// Arrival statistics written by the reader thread and read by the decode thread: the live edge
    /// is the smallest arrival-minus-media time over the last two 10 s windows, so it follows clock
    /// drift either way, and jitter is the RFC 3550 running mean of transit differences.
    /// </summary>
    private sealed class LiveArrivalClock
    {
        /// <summary>
        /// NaN in _windowStarted marks that no packet has been observed yet; both minimums start at
        /// MaxValue, which Read treats as having no edge.
        /// </summary>
        private readonly object _gate = new();
        private double _currentMinimum = double.MaxValue, _previousMinimum = double.MaxValue, _windowStarted = double.NaN;
        private double? _previousTransit;
        private double _jitter;

        /// <summary>
        /// Called on the reader thread for each video packet that carries a dts or pts, with the
        /// arrival and media times in seconds.
        /// </summary>
        public void Observe(double arrivalSeconds, double mediaSeconds)
        {
            var transit = arrivalSeconds - mediaSeconds;
            lock (_gate)
            {
                // The window turns over on the first sample and whenever 10 s of arrival time have
                // passed since the window began. For example, a window opened at 100.0 s is closed
                // by a packet arriving at 110.2 s.
                if (double.IsNaN(_windowStarted) || arrivalSeconds - _windowStarted >= 10)
                {
                    // On the first sample there is no earlier window, so the previous minimum
                    // stays empty rather than taking the initial MaxValue as a real reading.
                    _previousMinimum = double.IsNaN(_windowStarted) ? double.MaxValue : _currentMinimum;
                    _currentMinimum = double.MaxValue;
                    _windowStarted = arrivalSeconds;
                }
                // Transit is arrival minus media time. The packet that was delayed least gives the
                // smallest value, and that value is the offset from the media clock to the wall
                // clock at the live edge.
                _currentMinimum = Math.Min(_currentMinimum, transit);
                // RFC 3550 smoothing with gain 1/16. For example, with jitter 0 and a transit
                // change of 0.032 s, jitter becomes 0.002 s.
                if (_previousTransit is { } previous) _jitter += (Math.Abs(transit - previous) - _jitter) / 16;
                _previousTransit = transit;
            }
        }

        /// <summary>
        /// Returns null until at least one packet has been observed.
        /// </summary>
        public (double Edge, double JitterMilliseconds)? Read()
        {
            lock (_gate)
            {
                // Taking the smaller of the two window minimums keeps between 10 and 20 s of
                // history, so an old low value leaves the edge once two windows have gone by.
                var edge = Math.Min(_currentMinimum, _previousMinimum);
                return edge == double.MaxValue ? null : (edge, _jitter * 1000);
            }
        }
    }

    /// <summary>
    /// On any failure the finally block releases every native object. Hardware failures surface as
    /// HardwareDecodeException so that the caller can retry on the CPU.
    /// </summary>
    private unsafe void Decode(CancellationToken cancellationToken, bool hardware)
    {
        var uri = _mediaUriProvider();
        var rate = MediaPlaybackRate;
        // Only network streams with no positive playback rate get the reader thread and the
        // arrival-based hold. Files and archive playback read directly on this thread.
        var liveBuffered = _discardBufferedFramesUntilLiveEdge && rate <= 0 && !uri.IsFile;
        // Cancelled on every way out, so a read blocked in the network or on a full queue ends.
        using var stopReading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // FFmpeg polls this callback during blocking I/O; returning 1 makes the call fail, so
        // cancelling stopReading aborts an open or a read in progress.
        AVIOInterruptCB_callback interrupt = _ => stopReading.IsCancellationRequested ? 1 : 0;
        AVCodecContext_get_format selectFormat = (_, formats) =>
        {
            // The D3D11 surface is taken when the decoder offers it, else the first software
            // format, so an unsupported profile still decodes on the CPU.
            for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
                if (*format == AVPixelFormat.AV_PIX_FMT_D3D11) return *format;
            // The second pass runs only when the D3D11 format is not on offer. It picks the first
            // format whose descriptor lacks the hwaccel flag.
            for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
                if ((ffmpeg.av_pix_fmt_desc_get(*format)->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) == 0) return *format;
            // Neither a D3D11 nor a software format was offered, so the decoder gets no format.
            return AVPixelFormat.AV_PIX_FMT_NONE;
        };
        // Allocated before the try block. If avformat_open_input fails, it frees the context and
        // clears the pointer, so the null check in finally does not close it twice.
        AVFormatContext* input = ffmpeg.avformat_alloc_context();
        AVCodecContext* video = null, audio = null;
        AVPacket* packet = null;
        AVFrame* frame = null, transfer = null;
        SwsContext* scaler = null;
        SwrContext* resampler = null;
        D3D11FrameConverter? gpu = null;
        // Present only for live-buffered sessions. It carries packets that the reader allocated,
        // each stamped with its arrival time.
        BlockingCollection<(nint Packet, long Arrival)>? queue = null;
        Task? reader = null;
        // The reader stores its negative av_read_frame result here. The decode thread checks it
        // after the queue drains.
        var readFailure = 0;
        // Pictures of the GOP being decoded while playing in reverse. They are kept until the next
        // keyframe or the end of the stream.
        var reversed = new List<ReversePreparedFrame>();
        try
        {
            // Set before avformat_open_input so that even the connection attempt can be
            // interrupted.
            input->interrupt_callback.callback = interrupt;
            AVDictionary* options = null;
            // Ten seconds without data ends the read, and Run reconnects.
            ffmpeg.av_dict_set(&options, "rw_timeout", "10000000", 0);
            ffmpeg.av_dict_set(&options, "rtsp_transport", "tcp", 0);
            if (liveBuffered)
            {
                // nobuffer drops FFmpeg's input buffering. The two probe limits cap stream
                // analysis at 1,000,000 bytes and 1 s, so the first live picture comes sooner.
                ffmpeg.av_dict_set(&options, "fflags", "nobuffer", 0);
                ffmpeg.av_dict_set(&options, "probesize", "1000000", 0);
                ffmpeg.av_dict_set(&options, "analyzeduration", "1000000", 0);
            }
            var opened = ffmpeg.avformat_open_input(&input, uri.IsFile ? uri.LocalPath : uri.AbsoluteUri, null, &options);
            // Frees whatever options the open call did not consume.
            ffmpeg.av_dict_free(&options);
            ThrowIfError(opened, "avformat_open_input");
            ThrowIfError(ffmpeg.avformat_find_stream_info(input, null), "avformat_find_stream_info");
            var videoIndex = _audioOnly ? -1 : ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            // Audio is not opened when playing in reverse. It is searched for as a stream related
            // to the chosen video stream.
            var audioIndex = _mediaPlaybackDirection < 0 ? -1 : ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, videoIndex, null, 0);
            if (videoIndex < 0 && audioIndex < 0) throw new IOException("Поток не содержит видео и звука");
            AVStream* videoStream = videoIndex >= 0 ? input->streams[videoIndex] : null;
            AVStream* audioStream = audioIndex >= 0 ? input->streams[audioIndex] : null;
            if (videoStream != null)
            {
                // Only video can open on the hardware device; audio below always decodes on the
                // CPU.
                video = OpenCodec(videoStream, hardware, selectFormat, liveBuffered);
                if (hardware) gpu = new D3D11FrameConverter();
                // Each session replaces the packet history, because the new history takes this
                // session's codec parameters and time base.
                if (_exactArchiveFrames)
                {
                    _archivePacketHistory?.Dispose();
                    _archivePacketHistory = new ArchivePacketHistory(videoStream->codecpar, videoStream->time_base);
                }
            }
            if (audioStream != null) audio = OpenCodec(audioStream, false, null, liveBuffered);
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            // Target for copying a D3D11 surface into system memory when the GPU converter cannot
            // be used.
            transfer = ffmpeg.av_frame_alloc();

            // Created in every session but fed only by the reader thread. Otherwise Read keeps
            // returning null.
            var arrivals = new LiveArrivalClock();
            var videoTimeBase = videoStream != null ? ffmpeg.av_q2d(videoStream->time_base) : 0;
            // Null when the stream does not declare a start time. Positions then fall back to raw
            // media seconds.
            var videoStart = videoStream != null && videoStream->start_time != ffmpeg.AV_NOPTS_VALUE ? videoStream->start_time : (long?)null;
            if (liveBuffered)
            {
                // The reader owns av_read_frame; the bounded queue pushes back on the socket when
                // the decode thread falls behind.
                var inputPointer = (nint)input;
                // Holds up to 4096 packets. Once full, Add blocks the reader and TCP flow control
                // slows the sender.
                queue = new BlockingCollection<(nint, long)>(4096);
                var pending = queue;
                reader = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (!stopReading.IsCancellationRequested)
                        {
                            // Each packet is allocated separately because ownership passes to the
                            // decode thread through the queue.
                            var read = ffmpeg.av_packet_alloc();
                            var result = ffmpeg.av_read_frame((AVFormatContext*)inputPointer, read);
                            // On a read error or end of stream, the reader records the code and
                            // stops. Completing the queue then ends the decode loop.
                            if (result < 0) { ffmpeg.av_packet_free(&read); Volatile.Write(ref readFailure, result); break; }
                            var arrival = Stopwatch.GetTimestamp();
                            // The dts is preferred to the pts, so arrival is compared with decode
                            // order, the order in which packets arrive.
                            if (read->stream_index == videoIndex && (read->dts != ffmpeg.AV_NOPTS_VALUE || read->pts != ffmpeg.AV_NOPTS_VALUE))
                                arrivals.Observe(arrival / (double)Stopwatch.Frequency, (read->dts != ffmpeg.AV_NOPTS_VALUE ? read->dts : read->pts) * videoTimeBase);
                            // A cancelled Add never queues the packet, so the reader frees it
                            // itself before rethrowing.
                            try { pending.Add(((nint)read, arrival), stopReading.Token); }
                            catch { ffmpeg.av_packet_free(&read); throw; }
                        }
                    }
                    catch (OperationCanceledException) { }
                    finally { pending.CompleteAdding(); }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            // Drives archive pacing and stands in for media time for pictures without a timestamp.
            var presentationClock = Stopwatch.StartNew();
            TimeSpan? basePosition = null;
            double? nextSlot = null;
            long previousPresentation = 0;
            // -1 never equals a real version, so the first archive video packet always picks up
            // the current rate.
            var rateVersion = -1L;
            // The set and queue keep a bounded record of the time buckets already used, which
            // ReserveReversePreparationSlot uses to thin reverse pictures.
            var recentBuckets = new HashSet<long>();
            var recentBucketOrder = new Queue<long>();
            // Fixed by the first picture shown in reverse and kept for the whole session, so
            // reverse positions grow across GOPs.
            long? reverseOrigin = null;
            LiveStartupGate? audioGate = liveBuffered ? new LiveStartupGate() : null;
            var telemetryClock = Stopwatch.StartNew();
            long telemetryBytes = 0;
            var telemetryFrames = 0;
            VideoColorProfile? scalerProfile = null;
            var sessionFirst = true;

            // Presents one prepared frame: pacing, the frame and position events, the first-frame
            // state, then the pause gate.
            void Present(DecodedVideoFrame prepared, bool discontinuity)
            {
                // Archive pictures are paced by their position at the current rate. Other non-live
                // pictures only keep a minimum interval. Live pictures were already held against
                // the arrival clock.
                if (rate > 0 && prepared.Position is { } position)
                    PaceMediaFrame(position, MediaPlaybackRate, presentationClock, ref basePosition, discontinuity, cancellationToken);
                else if (!liveBuffered) PaceMinimumPresentationInterval(PresentationFramesPerSecond, ref previousPresentation, cancellationToken);
                // Without a subscriber the picture is disposed here, so its pixels are not left
                // waiting.
                if (FrameReady is { } handler) handler(prepared); else prepared.Dispose();
                if (prepared.Position is { } reached && ReserveNotificationSlot(ref _lastPositionNotificationTimestamp, 4)) PositionChanged?.Invoke(reached);
                // Every session reports live with its first picture; only the decoder's first
                // picture parks it when it was asked to pause after one.
                if (sessionFirst) StateChanged?.Invoke("live", rate > 0 ? "Воспроизведение архива" : "Живое видео");
                sessionFirst = false;
                // The exchange lets exactly one picture over the decoder's lifetime trigger the
                // pause after the first frame.
                if (Interlocked.Exchange(ref _firstFramePresented, 1) == 0 && _pauseAfterFirstFrame) PausePlayback();
                WaitAfterPausedFrame(cancellationToken);
            }

            void FlushReversed()
            {
                // The GOP was decoded forward; it is shown from its last picture back, and the
                // position counts the media travelled backwards from the first picture shown.
                foreach (var item in reversed.OrderByDescending(item => item.PresentationSeconds).ToArray())
                {
                    reversed.Remove(item);
                    // The first picture shown, the latest in media time, fixes the origin. For
                    // example, with an origin of 100.0 s, a picture at 99.6 s gets position 0.4 s.
                    var origin = reverseOrigin ??= (long)Math.Round(item.PresentationSeconds * TimeSpan.TicksPerSecond);
                    item.Frame.Position = TimeSpan.FromTicks(origin - (long)Math.Round(item.PresentationSeconds * TimeSpan.TicksPerSecond));
                    Present(item.Frame, false);
                }
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                var arrival = 0L;
                if (queue is not null)
                {
                    // Blocks until the reader hands over a packet. It returns false once the
                    // reader has completed the queue and it is empty, which ends the session.
                    if (!queue.TryTake(out var taken, Timeout.Infinite, cancellationToken)) break;
                    ffmpeg.av_packet_unref(packet);
                    var owned = (AVPacket*)taken.Packet;
                    // The reader's packet data moves into the reused packet, and only the reader's
                    // empty packet is freed.
                    ffmpeg.av_packet_move_ref(packet, owned);
                    ffmpeg.av_packet_free(&owned);
                    arrival = taken.Arrival;
                }
                else
                {
                    var result = ffmpeg.av_read_frame(input, packet);
                    // End of file ends the loop normally. Any other error ends the session through
                    // ThrowIfError.
                    if (result == ffmpeg.AVERROR_EOF) break;
                    ThrowIfError(result, "av_read_frame");
                    arrival = Stopwatch.GetTimestamp();
                }
                try
                {
                    if (packet->stream_index == videoIndex)
                    {
                        telemetryBytes += packet->size;
                        PacketRead?.Invoke(new VideoPacketTiming(arrival, packet->size,
                            packet->pts == ffmpeg.AV_NOPTS_VALUE ? null : packet->pts * videoTimeBase,
                            packet->dts == ffmpeg.AV_NOPTS_VALUE ? null : packet->dts * videoTimeBase,
                            (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0));
                        _archivePacketHistory?.Add(packet);
                        var version = Interlocked.Read(ref _mediaPlaybackRateVersion);
                        // Only archive playback follows rate changes. A non-positive rate keeps
                        // the previous one, and resetting nextSlot restarts slot reservation at
                        // the new rate.
                        if (version != rateVersion && rate > 0)
                        {
                            rateVersion = version;
                            rate = MediaPlaybackRate > 0 ? MediaPlaybackRate : rate;
                            video->skip_frame = ResolveArchiveDiscard(rate);
                            nextSlot = null;
                        }
                        // A keyframe starts a new GOP, so the previous GOP is complete and can be
                        // shown backwards before the keyframe is sent.
                        if (_mediaPlaybackDirection < 0 && (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0) FlushReversed();
                        var sent = ffmpeg.avcodec_send_packet(video, packet);
                        // A packet the decoder refuses is skipped. EAGAIN still falls through, so
                        // pending pictures are drained.
                        if (sent < 0 && sent != ffmpeg.AVERROR(ffmpeg.EAGAIN)) continue;
                        while (true)
                        {
                            var received = ffmpeg.avcodec_receive_frame(video, frame);
                            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
                            if (received < 0)
                            {
                                // A hardware decode error ends the session so the caller can fall
                                // back. A software error only drops this packet's pictures.
                                if (hardware) throw new HardwareDecodeException(new IOException($"avcodec_receive_frame: {received}"));
                                break;
                            }
                            try
                            {
                                telemetryFrames++;
                                var timestamp = frame->best_effort_timestamp;
                                var mediaSeconds = timestamp == ffmpeg.AV_NOPTS_VALUE ? (double?)null : timestamp * videoTimeBase;
                                var onHardware = frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11;
                                FrameDecoded?.Invoke(new VideoFrameTiming(Stopwatch.GetTimestamp(), mediaSeconds, onHardware, 0));
                                // Reported at most once a second as bits per second and frames per
                                // second, averaged over the time that has actually elapsed.
                                if (telemetryClock.Elapsed.TotalSeconds >= 1)
                                {
                                    var seconds = telemetryClock.Elapsed.TotalSeconds;
                                    TelemetryChanged?.Invoke(new VideoTelemetry(FormatCodecName(ffmpeg.avcodec_get_name(video->codec_id)), telemetryBytes * 8 / seconds, telemetryFrames / seconds, frame->width, frame->height));
                                    telemetryClock.Restart(); telemetryBytes = 0; telemetryFrames = 0;
                                }
                                // With presentation off, pictures are still decoded and counted in
                                // telemetry but never converted.
                                if (!PresentationEnabled) continue;
                                // The first picture of a session skips slot reservation and the
                                // live hold, so a picture appears at once.
                                var first = sessionFirst;
                                var frameSeconds = mediaSeconds ?? presentationClock.Elapsed.TotalSeconds;
                                var discontinuity = false;
                                if (rate > 0 && _mediaPlaybackDirection < 0)
                                {
                                    // In reverse, pictures are thinned by time buckets before they
                                    // are converted, because the whole GOP has to be stored.
                                    if (!ReserveReversePreparationSlot(frameSeconds, rate, PresentationFramesPerSecond, recentBuckets, recentBucketOrder)) continue;
                                }
                                else if (rate > 0)
                                {
                                    // Measured from the stream start when both timestamps are
                                    // known, so slots follow the distance travelled in the
                                    // archive.
                                    var travelled = videoStart is { } start && timestamp != ffmpeg.AV_NOPTS_VALUE ? (timestamp - start) * videoTimeBase : frameSeconds;
                                    // The first picture reserves its slot at the bootstrap rate
                                    // from ResolveArchiveBootstrapPresentationRate, and later
                                    // pictures at the playback rate.
                                    if (!ReserveArchivePresentationSlot(travelled, first ? ResolveArchiveBootstrapPresentationRate(rate) : rate, PresentationFramesPerSecond, ref nextSlot, out discontinuity)) continue;
                                }
                                else if (!first && !ReserveMediaPresentationSlot(frameSeconds, PresentationFramesPerSecond, ref nextSlot)) continue;
                                if (liveBuffered && !first && mediaSeconds is { } liveSeconds && arrivals.Read() is { } live)
                                {
                                    var mode = (LivePlaybackMode)Volatile.Read(ref _liveBufferMode);
                                    var manual = Volatile.Read(ref _liveManualBufferMilliseconds);
                                    var target = LivePlaybackProfile.TargetMilliseconds(mode, manual, live.JitterMilliseconds) / 1000.0;
                                    var limit = LivePlaybackProfile.MaximumQueueMilliseconds(mode, manual) / 1000.0;
                                    // Due time on the Stopwatch clock is media time plus the edge
                                    // offset plus the target. For example, media 50.0 s, edge
                                    // 1000.2 s and target 0.3 s give 1050.5 s.
                                    var due = liveSeconds + live.Edge + target;
                                    var lateness = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency - due;
                                    // Further behind the live edge than the queue allows: dropped,
                                    // which also discards the backlog a stream starts with.
                                    if (target + lateness > Math.Max(limit, target)) continue;
                                    // An early picture waits in steps of at most 10 ms, and
                                    // lateness is re-read each step. The wait handle signalling
                                    // means cancellation.
                                    while (lateness < 0)
                                    {
                                        if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Min(-lateness, .01)))) throw new OperationCanceledException(cancellationToken);
                                        lateness = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency - due;
                                    }
                                }
                                var prepareStarted = Stopwatch.GetTimestamp();
                                var prepared = PrepareFrame(frame, video, gpu, transfer, ref scaler, ref scalerProfile);
                                FramePrepared?.Invoke(new VideoFrameTiming(Stopwatch.GetTimestamp(), mediaSeconds, onHardware, Stopwatch.GetElapsedTime(prepareStarted).TotalMilliseconds));
                                // The raw stream timestamp, kept alongside the presentation
                                // position.
                                prepared.SourceTimestamp = timestamp == ffmpeg.AV_NOPTS_VALUE ? null : timestamp;
                                if (rate > 0 && _mediaPlaybackDirection < 0)
                                {
                                    // In reverse, converted pictures are held for FlushReversed
                                    // instead of being presented now.
                                    reversed.Add(new ReversePreparedFrame(prepared, frameSeconds));
                                    continue;
                                }
                                // Position counts from the stream start when it is known,
                                // otherwise it is the raw media time. Without any timestamp it
                                // stays null.
                                prepared.Position = videoStart is { } origin && timestamp != ffmpeg.AV_NOPTS_VALUE
                                    ? TimeSpan.FromSeconds((timestamp - origin) * videoTimeBase)
                                    : mediaSeconds is { } known ? TimeSpan.FromSeconds(known) : null;
                                Present(prepared, discontinuity);
                            }
                            finally { ffmpeg.av_frame_unref(frame); }
                        }
                    }
                    else if (packet->stream_index == audioIndex && AudioEnabled)
                    {
                        // An audio packet the decoder refuses is skipped without affecting video.
                        if (ffmpeg.avcodec_send_packet(audio, packet) < 0) continue;
                        while (ffmpeg.avcodec_receive_frame(audio, frame) >= 0)
                        {
                            try
                            {
                                var audioSeconds = frame->best_effort_timestamp == ffmpeg.AV_NOPTS_VALUE ? (double?)null : frame->best_effort_timestamp * ffmpeg.av_q2d(audioStream->time_base);
                                // Live audio waits until its timeline runs with the wall clock,
                                // so the backlog a stream starts with is not played in a burst.
                                if (audioGate?.Observe(audioSeconds, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency) == false) continue;
                                // Empty conversions produce no event.
                                if (ResampleAudio(frame, ref resampler) is { } samples) AudioFrameReady?.Invoke(samples);
                            }
                            finally { ffmpeg.av_frame_unref(frame); }
                        }
                    }
                }
                finally { ffmpeg.av_packet_unref(packet); }
            }
            // A reader failure other than end of file surfaces only after the queue has drained,
            // and not when the session was cancelled.
            if (!cancellationToken.IsCancellationRequested && Volatile.Read(ref readFailure) is var failure && failure < 0 && failure != ffmpeg.AVERROR_EOF)
                ThrowIfError(failure, "av_read_frame");
            // At end of stream, the last GOP collected in reverse is shown.
            if (!cancellationToken.IsCancellationRequested) FlushReversed();
        }
        finally
        {
            // Cancelling first unblocks the reader, which may be waiting in the network or on a
            // full queue.
            stopReading.Cancel();
            if (reader is not null)
            {
                // The reader must finish before the input is closed below, because it still calls
                // av_read_frame on that context.
                try { reader.Wait(); } catch (AggregateException) { }
                // Packets left in the queue were never handed over, so they are freed here.
                while (queue!.TryTake(out var left)) { var owned = (AVPacket*)left.Packet; ffmpeg.av_packet_free(&owned); }
                queue.Dispose();
            }
            // Pictures collected in reverse but never shown are disposed.
            foreach (var item in reversed) item.Frame.Dispose();
            gpu?.Dispose();
            if (scaler != null) ffmpeg.sws_freeContext(scaler);
            if (resampler != null) ffmpeg.swr_free(&resampler);
            if (transfer != null) ffmpeg.av_frame_free(&transfer);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (audio != null) ffmpeg.avcodec_free_context(&audio);
            if (video != null) ffmpeg.avcodec_free_context(&video);
            if (input != null) ffmpeg.avformat_close_input(&input);
            // The delegates were passed to native code. Keeping them alive until here stops them
            // from being collected while FFmpeg can still call them.
            GC.KeepAlive(interrupt);
            GC.KeepAlive(selectFormat);
        }
    }

    /// <summary>
    /// Opens a decoder context for the stream. Hardware contexts get the shared D3D11 device and
    /// the format selector, and software contexts get automatic threading.
    /// </summary>
    private unsafe AVCodecContext* OpenCodec(AVStream* stream, bool hardware, AVCodecContext_get_format? selectFormat, bool lowDelay)
    {
        var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
        if (codec == null) throw new IOException($"Нет декодера для {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)}");
        var context = ffmpeg.avcodec_alloc_context3(codec);
        try
        {
            ThrowIfError(ffmpeg.avcodec_parameters_to_context(context, stream->codecpar), "avcodec_parameters_to_context");
            // The packet time base lets the decoder compute best_effort_timestamp in stream units.
            context->pkt_timebase = stream->time_base;
            if (lowDelay) context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
            if (hardware)
            {
                // A missing shared device or a codec that cannot open on it sends Run to the CPU.
                context->hw_device_ctx = AcquireHardwareDevice();
                if (context->hw_device_ctx == null) throw new HardwareDecodeException(new IOException("Direct3D11 device unavailable"));
                context->get_format = selectFormat!;
                var opened = ffmpeg.avcodec_open2(context, codec, null);
                if (opened < 0) throw new HardwareDecodeException(new IOException($"avcodec_open2: {opened}"));
            }
            else
            {
                // Zero lets FFmpeg choose the thread count.
                context->thread_count = 0;
                ThrowIfError(ffmpeg.avcodec_open2(context, codec, null), "avcodec_open2");
            }
            return context;
        }
        catch
        {
            // The context is freed on any failure, so callers only ever receive an opened decoder.
            ffmpeg.avcodec_free_context(&context);
            throw;
        }
    }

    /// <summary>
    /// Converts a decoded picture to BGRA at the presentation size (never larger than the source,
    /// covering the requested box, even sides). A D3D11 surface goes through the GPU converter
    /// and, when that is disabled or fails, is copied to system memory for the software scaler.
    /// </summary>
    private unsafe DecodedVideoFrame PrepareFrame(AVFrame* frame, AVCodecContext* context, D3D11FrameConverter? gpu, AVFrame* transfer, ref SwsContext* scaler, ref VideoColorProfile? scalerProfile)
    {
        var width = frame->width;
        var height = frame->height;
        var requestedWidth = Volatile.Read(ref _presentationWidth);
        var requestedHeight = Volatile.Read(ref _presentationHeight);
        if (requestedWidth > 0 && requestedHeight > 0)
        {
            // Scales to cover the requested box without upscaling. For example, 1920x1080 into
            // 960x400 takes max(0.5, 0.37) = 0.5 and gives 960x540.
            var scale = Math.Min(1, Math.Max(requestedWidth / (double)width, requestedHeight / (double)height));
            // Each side is rounded down to an even number, with a minimum of 2.
            width = Math.Max(2, (int)(width * scale) / 2 * 2);
            height = Math.Max(2, (int)(height * scale) / 2 * 2);
        }
        var profile = ResolveVideoColorProfile(frame, context);
        var source = frame;
        if (frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11)
        {
            // In FFmpeg's D3D11 frames, data[0] holds the texture and data[1] the array slice
            // index. On success the GPU converter's pixels are returned with a no-op release.
            if (gpu is not null && gpu.TryConvert((nint)frame->data[0], (uint)(nint)frame->data[1], frame->width, frame->height, width, height, profile.FullRange, profile.Bt709, out var gpuPixels, out var gpuStride, out var gpuSize, out _))
                return new DecodedVideoFrame(gpuPixels, width, height, gpuStride, gpuSize, null, static () => { });
            ffmpeg.av_frame_unref(transfer);
            // Reached when the converter is absent or declines. A failed copy to system memory is
            // treated as a hardware failure.
            var copied = ffmpeg.av_hwframe_transfer_data(transfer, frame, 0);
            if (copied < 0) throw new HardwareDecodeException(new IOException($"av_hwframe_transfer_data: {copied}"));
            ffmpeg.av_frame_copy_props(transfer, frame);
            source = transfer;
        }
        var previous = scaler;
        // The cached context is reused while source size, format and output size stay the same.
        scaler = ffmpeg.sws_getCachedContext(scaler, source->width, source->height, (AVPixelFormat)source->format, width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (scaler == null) throw new IOException("sws_getCachedContext failed");
        // Colour settings are applied again whenever a new scaler context was created or the
        // colour profile changed.
        if (scaler != previous || scalerProfile != profile)
        {
            ConfigureSoftwareColorConversion(scaler, profile);
            scalerProfile = profile;
        }
        var stride = width * 4;
        var size = stride * height;
        // The rented array may be longer than the frame, which is why the size travels with the
        // frame.
        var pixels = ArrayPool<byte>.Shared.Rent(size);
        try
        {
            fixed (byte* destination = pixels)
                ffmpeg.sws_scale(scaler, source->data, source->linesize, 0, source->height, new[] { destination, null, null, null }, new[] { stride, 0, 0, 0 });
        }
        catch
        {
            ArrayPool<byte>.Shared.Return(pixels);
            throw;
        }
        return new DecodedVideoFrame(pixels, width, height, stride, size, null, static () => { });
    }

    /// <summary>
    /// Interleaved signed 16-bit PCM at the source rate, mixed down to at most two channels.
    /// </summary>
    private static unsafe DecodedAudioFrame? ResampleAudio(AVFrame* frame, ref SwrContext* resampler)
    {
        // Mono stays mono, and anything wider is mixed down to two channels.
        var channels = Math.Clamp(frame->ch_layout.nb_channels, 1, 2);
        // The resampler is built on the first audio frame from that frame's layout and rate, and
        // reused on later calls.
        if (resampler == null)
        {
            AVChannelLayout output;
            ffmpeg.av_channel_layout_default(&output, channels);
            SwrContext* created = null;
            ThrowIfError(ffmpeg.swr_alloc_set_opts2(&created, &output, AVSampleFormat.AV_SAMPLE_FMT_S16, frame->sample_rate,
                &frame->ch_layout, (AVSampleFormat)frame->format, frame->sample_rate, 0, null), "swr_alloc_set_opts2");
            resampler = created;
            ThrowIfError(ffmpeg.swr_init(resampler), "swr_init");
        }
        // This is an upper bound on output samples, including any the resampler still holds. Zero
        // or a negative value yields no frame.
        var capacity = ffmpeg.swr_get_out_samples(resampler, frame->nb_samples);
        if (capacity <= 0) return null;
        // Two bytes per 16-bit sample per channel.
        var samples = new byte[capacity * channels * 2];
        int converted;
        fixed (byte* destination = samples)
        {
            var planes = destination;
            converted = ThrowIfError(ffmpeg.swr_convert(resampler, &planes, capacity, frame->extended_data, frame->nb_samples), "swr_convert");
        }
        // The buffer is trimmed to the samples actually converted.
        return converted == 0 ? null : new DecodedAudioFrame(samples[..(converted * channels * 2)], frame->sample_rate, channels);
    }
}
