/*
 * Plays a live camera stream or a recorded archive on one long-running worker. The worker first
 * tries the buffered recorder-archive player. If that player is absent or the server is
 * unsupported before any command, it drops to a reconnecting decode loop that falls back from
 * hardware to CPU. Public controls write shared fields that the worker reads through Volatile and
 * Interlocked, and they forward to the buffered player when one exists. A second, audio-only
 * instance of this class is swapped in or out as playback conditions change, and it releases
 * samples against a wall clock. Disposal cancels the lifetime token, awaits the worker, then
 * releases the player, the audio reader and the wait handles.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using System.Windows.Interop;
using System.Threading;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed partial class LibAvVideoDecoder : IAsyncDisposable
{
    // Buffered recorder-archive state (see TryRunBufferedArchive).
    private BufferedRecorderArchivePlayer? _bufferedArchivePlayer;
    /// <summary>
    /// Kept so BuildBufferedAudioUri can refuse to build an audio URI without a buffered archive
    /// and can fall back to its RangeEndUtc.
    /// </summary>
    private RecorderArchivePlaybackOptions? _bufferedArchiveOptions;
    /// <summary>
    /// The secondary audio-only decoder. It is replaced or disposed only while _bufferedAudioGate
    /// is held inside the queued refresh tasks and during disposal.
    /// </summary>
    private LibAvVideoDecoder? _bufferedAudio;
    /// <summary>
    /// Serializes swapping the audio reader. The same object also serves as a Monitor lock for the
    /// generation check in RefreshBufferedArchiveAudio, and that lock is independent of the
    /// semaphore count.
    /// </summary>
    private readonly SemaphoreSlim _bufferedAudioGate=new(1,1);
    /// <summary>
    /// Player generation that the current audio request was made for, or Guid.Empty when no audio
    /// is wanted. A refresh that computes the same value returns without queuing work.
    /// </summary>
    private Guid _bufferedAudioGeneration;
    /// <summary>
    /// Bumped on every audio request and at disposal. Queued tasks and frame handlers compare their
    /// captured value with it and stop once a newer request exists.
    /// </summary>
    private long _bufferedAudioVersion;
    /// <summary>
    /// Takes the values disabled, unavailable, separate-stream-alignment-unverified or failed, and
    /// is written by the refresh task.
    /// </summary>
    public string BufferedArchiveAudioStatus {get;private set;}="disabled";
    public bool IsBufferedRecorderArchive=>_bufferedArchivePlayer is not null;
    public bool UsesRelativeRecorderArchiveClock=>_bufferedArchivePlayer?.UsesRelativeClock==true;
    public DateTimeOffset? ArchiveCalendarCursor=>_bufferedArchivePlayer?.CalendarCursor;
    /// <summary>
    /// Returns the input unchanged when there is no buffered player.
    /// </summary>
    public DateTimeOffset NavigationToCalendarUtc(DateTimeOffset navigationUtc)=>_bufferedArchivePlayer?.NavigationToCalendarUtc(navigationUtc)??navigationUtc;
    public event Action<DateTimeOffset>? SourceUtcChanged;
    public bool IsBufferedArchiveBuffering=>_bufferedArchivePlayer?.IsBuffering==true;
    /// <summary>
    /// Reports legacy whenever the compatibility reader is in use.
    /// </summary>
    public string BufferedArchiveState=>_bufferedArchivePlayer?.State??"legacy";
    public Guid ArchiveGeneration=>_bufferedArchivePlayer?.Generation??Guid.Empty;
    public BufferedRecorderArchiveDiagnostics? BufferedArchiveDiagnostics=>_bufferedArchivePlayer?.Diagnostics;
    public BufferedRecorderArchiveDiagnostics? BufferedArchiveFailureDiagnostics=>_bufferedArchivePlayer?.LastFailureDiagnostics;
    /// <summary>
    /// The linked token cancels the capture when either the caller's token or the decoder lifetime
    /// is cancelled. Without a buffered player it throws InvalidOperationException. Disposal waits
    /// for pending captures before the player's sources are released.
    /// </summary>
    public async Task<DecodedVideoFrame> CaptureBufferedArchiveFrameAsync(DateTimeOffset sourceUtc,CancellationToken token)
    {
        var player=_bufferedArchivePlayer??throw new InvalidOperationException("Буферизированный архив недоступен.");
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
        return await player.CaptureBufferedArchiveFrameAsync(sourceUtc,lifetime.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Same as the timestamp overload, but looks the frame up by its identity.
    /// </summary>
    public async Task<DecodedVideoFrame> CaptureBufferedArchiveFrameAsync(RecorderArchiveFrameIdentity identity,CancellationToken token)
    {
        var player=_bufferedArchivePlayer??throw new InvalidOperationException("Буферизированный архив недоступен.");
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
        return await player.CaptureBufferedArchiveFrameAsync(identity,lifetime.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Audio is refreshed even without a buffered player, and then it resolves to no audio.
    /// </summary>
    public void SeekArchive(DateTimeOffset utc,int direction,bool? playing=null){_bufferedArchivePlayer?.Seek(utc,direction,playing);RefreshBufferedArchiveAudio();}

    /// <summary>
    /// A relative-clock player changes direction in place. A calendar-clock player is reseeked at
    /// its current cursor with the new direction, and passing !IsPaused keeps its play or pause
    /// state. Without a buffered player nothing happens.
    /// </summary>
    public void SetArchiveDirection(int direction)
    {
        if(_bufferedArchivePlayer is { UsesRelativeClock:true } relative)
        {
            relative.SetDirection(direction);
            RefreshBufferedArchiveAudio();
            return;
        }
        if(_bufferedArchivePlayer is { } player)
            SeekArchive(player.Cursor,direction,!player.IsPaused);
    }

    /// <summary>
    /// Like SeekArchive, but the target is given in navigation time, which the player maps itself.
    /// </summary>
    public void SeekArchiveNavigation(DateTimeOffset navigationUtc,int direction,bool? playing=null){_bufferedArchivePlayer?.SeekNavigation(navigationUtc,direction,playing);RefreshBufferedArchiveAudio();}
    public bool StepBufferedArchiveFrame(RecorderArchiveFrameIdentity identity,int direction)
    {
        // Audio is refreshed only when the step succeeded. The result is false when there is no
        // buffered player.
        var stepped=_bufferedArchivePlayer?.Step(identity,direction)==true;
        if(stepped) RefreshBufferedArchiveAudio();
        return stepped;
    }

    public void UpdateArchiveRange(DateTimeOffset start,DateTimeOffset end)
    {
        // Changing the range does not refresh audio. An audio reader opened later picks up the new
        // end through RangeEnd in BuildBufferedAudioUri.
        _bufferedArchivePlayer?.UpdateRange(start,end);
    }

    /// <summary>
    /// Nudges a calendar-clock cursor by one tick in the sign of direction and seeks paused, so
    /// both -1 and -5 move back one tick. Relative-clock players and the compatibility reader
    /// return false.
    /// </summary>
    public bool StepBufferedArchiveFrame(int direction)
    {
        if(_bufferedArchivePlayer is not {} player) return false;
        if(player.UsesRelativeClock) return false;
        player.Seek(player.Cursor.AddTicks(direction<0?-1:1),direction,false);
        return true;
    }

    private void InitializeBufferedArchive(RecorderArchivePlaybackOptions? options)
    {
        // Runs in the constructor before the worker starts, so Run sees the player. Null options
        // leave no player, and Run goes straight to the compatibility loop.
        _bufferedArchiveOptions=options;
        if(options is null) return;
        _bufferedArchivePlayer=new(
            options,
            MediaPlaybackRate,
            _pauseAfterFirstFrame,
            frame=>
            {
                // A FrameReady subscriber takes ownership of the frame. With no subscriber the
                // frame is disposed at once. An exception raised anywhere in the callback disposes
                // the frame and propagates to the player.
                try
                {
                    if(FrameReady is { } handler) handler(frame);
                    else frame.Dispose();
                    if(frame.SourceUtc is { } sourceUtc) SourceUtcChanged?.Invoke(sourceUtc);
                    if(frame.Position is { } position) PositionChanged?.Invoke(position);
                    RefreshBufferedArchiveAudio();
                }
                catch
                {
                    frame.Dispose();
                    throw;
                }
            },
            (state,detail)=>StateChanged?.Invoke(state,detail),
            telemetry=>TelemetryChanged?.Invoke(telemetry),
            timing=>PacketRead?.Invoke(timing),
            timing=>FrameDecoded?.Invoke(timing),
            timing=>FramePrepared?.Invoke(timing),
            ()=>
            {
                // Audio is re-evaluated before PlaybackEnded is raised, so the audio reader is
                // checked against the player's ended state.
                RefreshBufferedArchiveAudio();
                PlaybackEnded?.Invoke();
            });
    }

    private void UpdateBufferedArchivePresentation()
    {
        // Pushes width, height and frame rate together, because a change to any of them goes
        // through this one call.
        _bufferedArchivePlayer?.SetPresentation(Volatile.Read(ref _presentationWidth),Volatile.Read(ref _presentationHeight),Volatile.Read(ref _presentationFramesPerSecond));
    }

    /// <summary>
    /// Returns true when the buffered path handled the session (completed, cancelled or reported an
    /// error). It returns false only when the server is unsupported before any playback command, so
    /// Run continues into the compatibility loop. RunAsync is awaited synchronously on the worker
    /// thread.
    /// </summary>
    private bool TryRunBufferedArchive(CancellationToken token)
    {
        var player=_bufferedArchivePlayer;
        if(player is null) return false;
        try
        {
            StateChanged?.Invoke("buffering","Подготовка окна архива…");
            player.RunAsync(token).GetAwaiter().GetResult();
            // Cancellation suppresses PlaybackEnded, so disposal is not reported as a natural end.
            if(!token.IsCancellationRequested) PlaybackEnded?.Invoke();
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){}
        catch(BufferedRecorderArchiveUnsupportedException exception)
        {
            // Once playback commands have been issued the failure is reported; otherwise the
            // buffered player is released and the compatibility reader takes over.
            if(player.HasPlaybackCommand)
            {
                StateChanged?.Invoke("error","Требуется совместимый режим архива");
                if(!token.IsCancellationRequested) PlaybackFailed?.Invoke(exception);
                return true;
            }
            // Releasing the player and nulling the field turns every forwarding member into a
            // no-op and makes IsBufferedRecorderArchive false before the compatibility reader
            // starts.
            player.Dispose();
            player.DisposeSourcesAfterRun();
            _bufferedArchivePlayer=null;
            RefreshBufferedArchiveAudio();
            StateChanged?.Invoke("starting","Сервер не поддерживает новый проигрыватель · совместимый режим…");
            return false;
        }
        catch(BufferedRecorderArchiveUnsupportedSourceTimingException exception)
        {
            // Stop explicitly; never mimic a successful playback.
            StateChanged?.Invoke("error","Требуется совместимый режим времени архива");
            if(!token.IsCancellationRequested) PlaybackFailed?.Invoke(exception);
        }
        catch(Exception exception)
        {
            StateChanged?.Invoke("error","Ошибка буферизированного архива");
            if(!token.IsCancellationRequested) PlaybackFailed?.Invoke(exception);
        }
        finally
        {
            // Runs in every outcome, including cancellation and the fallback return, so the audio
            // reader is re-evaluated once the player stops.
            RefreshBufferedArchiveAudio();
        }
        return true;
    }

    public bool StepPlaybackFrame()
    {
        var buffered=_bufferedArchivePlayer;
        // The buffered player steps itself. The compatibility path steps only while paused: it
        // adds one to the budget and opens the gate so the worker decodes one more frame, then
        // WaitAfterPausedFrame consumes the budget and closes the gate. Two quick calls give a
        // budget of two.
        if(buffered is not null) return buffered.Step();
        if(Volatile.Read(ref _playbackPaused)==0) return false;
        Interlocked.Increment(ref _frameStepBudget);
        _playbackPauseGate.Set();
        return true;
    }

    public void ReleasePrefetchedPlayback()
    {
        // Rebasing first makes the clock restart at the next frame, instead of racing to catch up
        // over the time spent held.
        RebasePlaybackClock();
        ResumePlayback();
    }
    public bool PresentationEnabled
    {
        // Stored as an int so it can be read and written with Volatile from the worker and UI
        // threads.
        get=>Volatile.Read(ref _presentationEnabled)!=0;
        set
        {
            Volatile.Write(ref _presentationEnabled,value?1:0);
            _bufferedArchivePlayer?.SetPresentationEnabled(value);
        }
    }
    public bool AudioEnabled
    {
        get=>Volatile.Read(ref _audioEnabled)!=0;
        set
        {
            Volatile.Write(ref _audioEnabled,value?1:0);
            RefreshBufferedArchiveAudio();
        }
    }
    public int PresentationFramesPerSecond
    {
        get=>Volatile.Read(ref _presentationFramesPerSecond);
        set
        {
            // Clamped to 1..30, so 60 is stored as 30 and 0 as 1.
            Volatile.Write(ref _presentationFramesPerSecond,Math.Clamp(value,1,30));
            UpdateBufferedArchivePresentation();
        }
    }
    public void SetPresentationSize(int width,int height)
    {
        // Negative sizes are stored as 0.
        Volatile.Write(ref _presentationWidth,Math.Max(0,width));
        Volatile.Write(ref _presentationHeight,Math.Max(0,height));
        UpdateBufferedArchivePresentation();
    }
    /// <summary>
    /// Handlers own each delivered frame. In buffered mode a frame is disposed here only when no
    /// handler is attached.
    /// </summary>
    public event Action<DecodedVideoFrame>? FrameReady;
    /// <summary>
    /// In buffered mode this is raised from the secondary reader's frames once their wall-clock
    /// pacing allows.
    /// </summary>
    public event Action<DecodedAudioFrame>? AudioFrameReady;
    public event Action<VideoPacketTiming>? PacketRead;
    public event Action<VideoFrameTiming>? FrameDecoded;
    public event Action<VideoFrameTiming>? FramePrepared;
    public event Action<string,string>? StateChanged;
    public event Action<VideoTelemetry>? TelemetryChanged;
    public event Action<TimeSpan>? PositionChanged;
    public event Action? PlaybackEnded;
    public event Action<Exception>? PlaybackFailed;

    public Task<DecodedVideoFrame> FindArchiveFrameAsync(long sourceTimestamp,TimeSpan mediaPosition,int direction,CancellationToken token)
    {
        // Searches the decoded packet history instead of seeking playback to the recording timestamp.
        var history=_archivePacketHistory;
        // Runs the search on the thread pool. The result is null when no packet history exists.
        return Task.Run(()=>history?.Find(sourceTimestamp,mediaPosition,direction,token),token)!;
    }

    public Uri ArchiveReplayUri
    {
        get
        {
            // File URIs come back unchanged. For network URIs every speed= part is removed,
            // matching case-insensitively, and speed=1 is appended, with the other parts kept in
            // order. For example, a=1&speed=8 becomes a=1&speed=1.
            var uri=_mediaUriProvider();
            if(uri.IsFile) return uri;
            var builder=new UriBuilder(uri);
            builder.Query=string.Join('&',builder.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)
                .Where(part=>!part.StartsWith("speed=",StringComparison.OrdinalIgnoreCase))
                .Append("speed=1"));
            return builder.Uri;
        }
    }

    private int _audioEnabled;
    private readonly bool _audioOnly;
    /// <summary>
    /// Cancelled by DisposeAsync, observed by the worker loop, and linked into frame captures.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new();
    /// <summary>
    /// Invoked each time a URI is needed, so reconnects, replay URIs and audio URIs use its current
    /// value.
    /// </summary>
    private readonly Func<Uri> _mediaUriProvider;
    /// <summary>
    /// Long-running task that executes Run; DisposeAsync awaits it before releasing shared
    /// resources.
    /// </summary>
    private readonly Task _worker;
    private int _presentationEnabled=1;
    private int _presentationWidth;
    private int _presentationHeight;
    private int _presentationFramesPerSecond=30;
    private long _lastPositionNotificationTimestamp;
    /// <summary>
    /// 0 means not disposed, 1 means disposal is in progress and 2 means disposal is complete.
    /// CompareExchange picks a single owner.
    /// </summary>
    private int _disposeStarted;
    private readonly bool _discardBufferedFramesUntilLiveEdge;
    private readonly bool _reconnectOnFailure;
    /// <summary>
    /// Either 0, when no positive finite rate was given, or a value within 0.25..32.
    /// </summary>
    private double _mediaPlaybackRate;
    /// <summary>
    /// Incremented on every rate change and every rebase, together with signalling
    /// _mediaPlaybackRateChanged, which wakes the pacing waits.
    /// </summary>
    private long _mediaPlaybackRateVersion;
    private readonly ManualResetEventSlim _mediaPlaybackRateChanged=new(false);
    private int _playbackPaused;
    /// <summary>
    /// Frames the worker may still present while paused, added by StepPlaybackFrame and consumed by
    /// WaitAfterPausedFrame.
    /// </summary>
    private int _frameStepBudget;
    /// <summary>
    /// Open while playing. It is reset on pause and set by resume, by a frame step and at disposal.
    /// </summary>
    private readonly ManualResetEventSlim _playbackPauseGate=new(true);
    /// <summary>
    /// Always -1 or 1.
    /// </summary>
    private readonly int _mediaPlaybackDirection;
    private readonly bool _hardwareAcceleration;
    private readonly bool _pauseAfterFirstFrame;
    private int _firstFramePresented;
    private readonly bool _exactArchiveFrames;
    private ArchivePacketHistory? _archivePacketHistory;
    private readonly ArchiveWallClock? _sharedArchiveClock;
    private readonly DateTimeOffset? _archiveCalendarOrigin;
    /// <summary>
    /// Set to 1 only while PaceMediaFrame is blocked waiting for the shared archive clock.
    /// </summary>
    private int _waitingForArchiveWallClock;
    public bool IsWaitingForArchiveWallClock => Volatile.Read(ref _waitingForArchiveWallClock)!=0;

    /// <summary>
    /// Wraps a fixed URI in a provider that always returns it.
    /// </summary>
    public LibAvVideoDecoder(int cameraId, StreamQuality quality, Uri mediaUri, bool discardBufferedFramesUntilLiveEdge=true, bool reconnectOnFailure=true, double mediaPlaybackRate=0, bool hardwareAcceleration=true, int mediaPlaybackDirection=1, bool pauseAfterFirstFrame=false, bool audioOnly=false, bool exactArchiveFrames=false, RecorderArchivePlaybackOptions? bufferedArchive=null, ArchiveWallClock? sharedArchiveClock=null, DateTimeOffset? archiveCalendarOrigin=null)
        : this(cameraId,quality,() => mediaUri, discardBufferedFramesUntilLiveEdge, reconnectOnFailure, mediaPlaybackRate, hardwareAcceleration, mediaPlaybackDirection, pauseAfterFirstFrame, audioOnly, exactArchiveFrames, bufferedArchive, sharedArchiveClock, archiveCalendarOrigin) { }

    public LibAvVideoDecoder(int cameraId, StreamQuality quality, Func<Uri> mediaUriProvider, bool discardBufferedFramesUntilLiveEdge=true, bool reconnectOnFailure=true, double mediaPlaybackRate=0, bool hardwareAcceleration=true, int mediaPlaybackDirection=1, bool pauseAfterFirstFrame=false, bool audioOnly=false, bool exactArchiveFrames=false, RecorderArchivePlaybackOptions? bufferedArchive=null, ArchiveWallClock? sharedArchiveClock=null, DateTimeOffset? archiveCalendarOrigin=null)
    {
        // Native libraries and the shared hardware device are set up before any field that depends
        // on them.
        EnsureNativeInitialized();
        _mediaUriProvider=mediaUriProvider??throw new ArgumentNullException(nameof(mediaUriProvider));
        CameraId = cameraId;
        Quality = quality;
        _discardBufferedFramesUntilLiveEdge = discardBufferedFramesUntilLiveEdge;
        _reconnectOnFailure=reconnectOnFailure;
        _audioOnly=audioOnly;
        _hardwareAcceleration=hardwareAcceleration;
        // A rate of 50 becomes 32, 0.1 becomes 0.25, and zero, negative or NaN become 0.
        _mediaPlaybackRate=double.IsFinite(mediaPlaybackRate)&&mediaPlaybackRate>0?Math.Clamp(mediaPlaybackRate,.25,32):0;
        _mediaPlaybackDirection=mediaPlaybackDirection<0?-1:1;
        _pauseAfterFirstFrame=pauseAfterFirstFrame;
        _exactArchiveFrames=exactArchiveFrames;
        _sharedArchiveClock=sharedArchiveClock;
        _archiveCalendarOrigin=archiveCalendarOrigin;
        InitializeBufferedArchive(bufferedArchive);
        // LongRunning gives Run its own thread because it blocks on waits. CancellationToken.None
        // makes the task always start and observe the lifetime token itself.
        _worker = Task.Factory.StartNew(() => Run(_lifetime.Token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public int CameraId { get; }
    public StreamQuality Quality { get; }
    /// <summary>
    /// Uses the same normalization as the constructor. A change smaller than 0.0001 is ignored, so
    /// repeated sets do not rebase pacing. Otherwise the version is bumped and the event signalled
    /// so PaceMediaFrame rebases, the buffered player is updated and audio is re-evaluated, because
    /// audio runs only near 1x.
    /// </summary>
    public double MediaPlaybackRate { get => Volatile.Read(ref _mediaPlaybackRate); set {var normalized=double.IsFinite(value)&&value>0?Math.Clamp(value,.25,32):0;if(Math.Abs(Volatile.Read(ref _mediaPlaybackRate)-normalized)<.0001)return;Volatile.Write(ref _mediaPlaybackRate,normalized);Interlocked.Increment(ref _mediaPlaybackRateVersion);_mediaPlaybackRateChanged.Set();_bufferedArchivePlayer?.SetRate(normalized);RefreshBufferedArchiveAudio();}}
    /// <summary>
    /// Restarts the playback clock from the next decoded frame.
    /// </summary>
    public void RebasePlaybackClock()
    {
        // Reuses the rate-change signal, so pacing rebases without the rate actually changing.
        Interlocked.Increment(ref _mediaPlaybackRateVersion);
        _mediaPlaybackRateChanged.Set();
    }
    public void PausePlayback()
    {
        Volatile.Write(ref _playbackPaused,1);
        // The worker stops at WaitAfterPausedFrame once it has finished its current frame.
        _playbackPauseGate.Reset();
        _bufferedArchivePlayer?.Pause();
        RefreshBufferedArchiveAudio();
    }
    public void ResumePlayback()
    {
        Volatile.Write(ref _playbackPaused,0);
        // Discards any leftover step budget, so a later pause does not let extra frames through.
        Interlocked.Exchange(ref _frameStepBudget,0);
        _playbackPauseGate.Set();
        _bufferedArchivePlayer?.Resume();
        RefreshBufferedArchiveAudio();
    }
    /// <summary>
    /// Only SwsCoefficientSet and FullRange are consulted when configuring the scaler.
    /// </summary>
    private readonly record struct VideoColorProfile(bool FullRange, bool Bt709, int SwsCoefficientSet);

    private sealed record ReversePreparedFrame(DecodedVideoFrame Frame, double PresentationSeconds);

    /// <summary>
    /// Configures the scaler from the frame's colour range and matrix, falling back to the codec
    /// context's tags when the frame leaves them unspecified.
    /// </summary>
    internal static unsafe void ConfigureArchiveFrameColor(SwsContext* scaler,AVFrame* frame,AVCodecContext* context)
    {
        // Tags set on the frame take precedence over those on the codec context.
        var profile=ResolveVideoColorProfile(frame,context);
        ConfigureSoftwareColorConversion(scaler,profile);
    }

    private static unsafe VideoColorProfile ResolveVideoColorProfile(AVFrame* frame,AVCodecContext* codecContext)
    {
        // Full range applies when the frame is JPEG-range, or when the frame is unspecified and
        // the codec context is JPEG-range.
        var fullRange=frame->color_range==AVColorRange.AVCOL_RANGE_JPEG ||
            (frame->color_range==AVColorRange.AVCOL_RANGE_UNSPECIFIED && codecContext->color_range==AVColorRange.AVCOL_RANGE_JPEG);
        var colourspace=frame->colorspace;
        if(colourspace==AVColorSpace.AVCOL_SPC_UNSPECIFIED) colourspace=codecContext->colorspace;
        // When neither source names a colourspace, the width decides: 1920 wide picks ITU709 and
        // 720 wide picks ITU601.
        var set=colourspace switch
        {
            AVColorSpace.AVCOL_SPC_BT709=>ffmpeg.SWS_CS_ITU709,
            AVColorSpace.AVCOL_SPC_SMPTE170M=>ffmpeg.SWS_CS_ITU601,
            AVColorSpace.AVCOL_SPC_BT470BG=>ffmpeg.SWS_CS_ITU601,
            AVColorSpace.AVCOL_SPC_FCC=>ffmpeg.SWS_CS_FCC,
            AVColorSpace.AVCOL_SPC_SMPTE240M=>ffmpeg.SWS_CS_SMPTE240M,
            AVColorSpace.AVCOL_SPC_BT2020_NCL or AVColorSpace.AVCOL_SPC_BT2020_CL=>ffmpeg.SWS_CS_BT2020,
            _=>frame->width>=1280?ffmpeg.SWS_CS_ITU709:ffmpeg.SWS_CS_ITU601
        };
        return new VideoColorProfile(fullRange,set is ffmpeg.SWS_CS_ITU709 or ffmpeg.SWS_CS_SMPTE240M or ffmpeg.SWS_CS_BT2020,set);
    }

    private static unsafe void ConfigureSoftwareColorConversion(SwsContext* scaler,VideoColorProfile colorProfile)
    {
        // The same coefficient table describes both the source and the destination. When no table
        // exists for the set, the scaler keeps its current settings.
        var coefficients=ffmpeg.sws_getCoefficients(colorProfile.SwsCoefficientSet);
        if(coefficients==null) return;
        var srcCoefficients=*(int_array4*)coefficients;
        // The destination is always full range. Brightness is 0, and contrast and saturation are
        // 1<<16, which is unity in the library's 16.16 fixed point. A negative result throws
        // IOException.
        ThrowIfError(ffmpeg.sws_setColorspaceDetails(
            scaler,
            ref srcCoefficients,colorProfile.FullRange ? 1 : 0,
            ref srcCoefficients,1,0,1<<16,1<<16),"sws_setColorspaceDetails");
    }

    /// <summary>
    /// Guards one-time native setup and every read or swap of the shared hardware device pointer.
    /// </summary>
    private static readonly object NativeGate = new();
    private static bool _nativeInitialized;
    private static unsafe AVBufferRef* _hardwareDevice;
    private static long _lastHardwareResetUtcTicks;

    /// <summary>
    /// Replaces the shared Direct3D11 device, at most once per <paramref name="minimumInterval"/>.
    /// </summary>
    public static unsafe bool TryResetHardwareDevice(TimeSpan minimumInterval)
    {
        lock(NativeGate)
        {
            var now=DateTime.UtcNow.Ticks;
            // The timestamp is recorded before the create attempt, so a failed attempt also counts
            // against the interval. With a 30 s interval, a call 10 s after the last one returns
            // false.
            if(now-_lastHardwareResetUtcTicks<minimumInterval.Ticks) return false;
            _lastHardwareResetUtcTicks=now;
            AVBufferRef* replacement=null;
            if(ffmpeg.av_hwdevice_ctx_create(&replacement,AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,null,null,0)<0 || replacement==null) return false;
            var previous=_hardwareDevice;
            _hardwareDevice=replacement;
            // Decoders that already hold references from AcquireHardwareDevice keep the old device
            // alive. Only the shared reference is released here.
            if(previous!=null) ffmpeg.av_buffer_unref(&previous);
            return true;
        }
    }

    private static unsafe AVBufferRef* AcquireHardwareDevice()
    {
        // Returns a new reference that the caller must unref, or null when no device exists.
        lock(NativeGate) return _hardwareDevice==null ? null : ffmpeg.av_buffer_ref(_hardwareDevice);
    }

    private static unsafe void EnsureNativeInitialized()
    {
        lock (NativeGate)
        {
            // Runs once per process. If avformat_network_init throws, the flag stays false and the
            // next constructor retries.
            if (_nativeInitialized) return;
            ffmpeg.RootPath = Path.Combine(AppContext.BaseDirectory,"ffmpeg");
            ThrowIfError(ffmpeg.avformat_network_init(),"avformat_network_init");
            // Create the shared hardware device once, before any decoder opens a codec.
            AVBufferRef* device=null;
            // A failed device creation leaves the pointer null, and AcquireHardwareDevice then
            // yields null.
            if(ffmpeg.av_hwdevice_ctx_create(&device,AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,null,null,0)>=0)
                _hardwareDevice=device;
            _nativeInitialized = true;
        }
    }
    private void Run(CancellationToken cancellationToken)
    {
        // When the buffered archive handled the session, the compatibility loop never runs.
        if(TryRunBufferedArchive(cancellationToken))
            return;
        // Setting SELRARO_DISABLE_HW_ACCEL to exactly 1 forces CPU decoding.
        var attempt = 0; var hardware = _hardwareAcceleration && Environment.GetEnvironmentVariable("SELRARO_DISABLE_HW_ACCEL") != "1"; var fallbackReported=false;
        while (!cancellationToken.IsCancellationRequested)
        {
            // A hardware failure switches to CPU with attempt reset and is logged only the first
            // time. Other errors are logged on the first attempt and then on the 10th, 20th and so
            // on. Without reconnection, errors raise PlaybackFailed and end the loop.
            try
            {
                TelemetryChanged?.Invoke(VideoTelemetry.Empty);
                StateChanged?.Invoke(attempt == 0 ? "starting" : "reconnecting", attempt == 0 ? "Подключение к медиасерверу…" : "Переподключение медиапотока…");
                Decode(cancellationToken,hardware);
                // Without reconnection a finished stream ends playback; otherwise the end of the
                // stream is treated as an interruption and the stream is reopened.
                if(!_reconnectOnFailure) { if(!cancellationToken.IsCancellationRequested) PlaybackEnded?.Invoke(); break; }
                // The thrown IOException reaches the general catch, so a stream that ends on a
                // reconnecting session follows the same backoff path as a failure.
                if(!cancellationToken.IsCancellationRequested) throw new IOException("Медиапоток завершён");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (HardwareDecodeException exception) when (hardware) { hardware=false; attempt=0; if(!fallbackReported){fallbackReported=true;ClientDiagnostics.Write("hardware-decode-fallback",$"camera={CameraId} quality={Quality}: {exception.InnerException ?? exception}");} StateChanged?.Invoke("starting","Аппаратный декодер недоступен · переход на CPU…"); continue; }
            catch (Exception exception) {StateChanged?.Invoke("reconnecting","Поток прерван: "+exception.Message); if(attempt==0||attempt%10==9){ClientDiagnostics.Write("live-decode-reconnect",$"camera={CameraId} quality={Quality} attempt={attempt+1}: {exception}");} if(!_reconnectOnFailure) {if(!cancellationToken.IsCancellationRequested) PlaybackFailed?.Invoke(exception);break;}}
            // Backoff is min(250·attempt, 2000) ms plus (CameraId·137)%251 to stagger cameras. For
            // camera 5 on attempt 3 that is 750+183 = 933 ms. WaitOne returns true on
            // cancellation, which ends Run.
            attempt++; var delay = Math.Min(250 * attempt, 2000) + CameraId * 137 % 251; if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(delay))) return;
        }
    }

    /// <summary>
    /// At 10 fps the interval is 0.1 s. With the next slot at 2.0, a frame at 1.95 is rejected and
    /// a frame at 2.03 is accepted and moves the slot to 2.1. A frame at 0.5 is more than 1 s
    /// early, so the slot rebases to 0.6.
    /// </summary>
    private static bool ReserveMediaPresentationSlot(double presentationSeconds,int framesPerSecond,ref double? nextPresentationSeconds)
    {
        var interval=1.0/Math.Clamp(framesPerSecond,1,30);
        if(nextPresentationSeconds is null || presentationSeconds < nextPresentationSeconds.Value-1 || presentationSeconds > nextPresentationSeconds.Value+5)
        {
            // Seeking/loop restarts rebase the slot rather than discarding the whole media
            // interval between two distant timestamps.
            nextPresentationSeconds=presentationSeconds+interval;
            return true;
        }
        // The 0.5 ms tolerance keeps frames whose timestamps land fractionally before the slot
        // from being dropped.
        if(presentationSeconds+0.0005<nextPresentationSeconds.Value) return false;
        do nextPresentationSeconds+=interval; while(nextPresentationSeconds.Value<=presentationSeconds);
        return true;
    }

    /// <summary>
    /// Reserves a presentation slot on the decoded media timeline for archive playback. Jumps
    /// wider than the allowed media gap are treated as seeks or loops and rebase the slot.
    /// </summary>
    private static bool ReserveArchivePresentationSlot(double mediaPositionSeconds,double playbackRate,int framesPerSecond,ref double? nextPresentationSeconds,out bool discontinuity)
    {
        // Media seconds per displayed frame: rate 8 at 25 fps gives 0.32 s. The floor of 1/120 s
        // keeps the interval from collapsing.
        var interval=Math.Max(1/120.0,Math.Clamp(playbackRate,.25,32)/Math.Clamp(framesPerSecond,1,30));
        // Allow at least five seconds, or eight intervals at high rates, before treating a jump as a seek.
        var maxMediaGap=Math.Max(5.0,interval*8.0);
        // A discontinuity is reported so PaceMediaFrame rebases its clock instead of waiting
        // across the jump.
        discontinuity=nextPresentationSeconds is null || mediaPositionSeconds<nextPresentationSeconds.Value-maxMediaGap || mediaPositionSeconds>nextPresentationSeconds.Value+maxMediaGap;
        // Establish a fresh slot after a seek without waiting interval-scaled wall-clock time.
        if(discontinuity)
        {
            nextPresentationSeconds=mediaPositionSeconds+interval;
            return true;
        }
        if(mediaPositionSeconds+0.0005<nextPresentationSeconds!.Value) return false;
        // Advances in whole intervals until the slot lies past this frame, so a long decode stall
        // does not admit a burst of stale frames.
        do nextPresentationSeconds=nextPresentationSeconds.Value+interval; while(nextPresentationSeconds.Value<=mediaPositionSeconds);
        return true;
    }

    /// <summary>
    /// Returns true only for the first decoded frame whose presentation position falls within a
    /// normalized media interval at the maximum reverse display cadence. The sets must be owned
    /// exclusively by one worker.
    /// </summary>
    private static bool ReserveReversePreparationSlot(double mediaPositionSeconds,double playbackRate,int framesPerSecond,HashSet<long> recentBuckets,Queue<long> recentBucketOrder)
    {
        // NaN or infinite positions are rejected before any bucket is computed.
        if(!double.IsFinite(mediaPositionSeconds)) return false;
        var interval=Math.Max(1/120.0,Math.Clamp(playbackRate,.25,32)/Math.Clamp(framesPerSecond,1,30));
        // At rate 4 and 20 fps the interval is 0.2 s. Position 1.0 maps to bucket 5, and 1.15 also
        // maps to 5 and is rejected as a duplicate.
        var bucketValue=Math.Floor(mediaPositionSeconds/interval+0.0005);
        // The range check keeps the cast to long from overflowing on extreme positions.
        if(bucketValue<=long.MinValue || bucketValue>=long.MaxValue) return false;
        var bucket=(long)bucketValue;
        if(!recentBuckets.Add(bucket)) return false;
        recentBucketOrder.Enqueue(bucket);
        while(recentBucketOrder.Count>256) recentBuckets.Remove(recentBucketOrder.Dequeue());
        return true;
    }

    /// <summary>
    /// At the 32x ceiling the decoder skips bidirectional frames.
    /// </summary>
    private static AVDiscard ResolveArchiveDiscard(double playbackRate)
        => playbackRate>=32 ? AVDiscard.AVDISCARD_BIDIR : AVDiscard.AVDISCARD_DEFAULT;

    /// <summary>
    /// Caps the bootstrap presentation rate at 4x without exceeding the selected rate.
    /// </summary>
    private static double ResolveArchiveBootstrapPresentationRate(double playbackRate)
        => Math.Min(playbackRate,4);
    /// <summary>
    /// Lock-free throttle in which timestamp holds the earliest Stopwatch tick for the next
    /// notification. framesPerSecond must be positive. At 4 fps, calls before the stored tick
    /// return false. The compare-exchange loop retries on a race, so only one caller wins each
    /// slot.
    /// </summary>
    private static bool ReserveNotificationSlot(ref long timestamp,int framesPerSecond)
    {
        var interval=Math.Max(1,Stopwatch.Frequency/framesPerSecond);
        var now=Stopwatch.GetTimestamp();
        long previous,desired;
        do
        {
            previous=Interlocked.Read(ref timestamp);
            if(previous!=0 && now<previous) return false;
            // A caller more than one interval late restarts the schedule from now. Otherwise the
            // schedule advances by one interval to keep a steady cadence.
            desired=previous==0 || now-previous>interval ? now+interval : previous+interval;
        }while(Interlocked.CompareExchange(ref timestamp,desired,previous)!=previous);
        return true;
    }

    /// <summary>
    /// Does nothing while playing. With a budget of 3 it decrements to 2 and returns. With a budget
    /// of 1 or 0 it blocks until resume, a step or disposal opens the gate, and cancellation throws
    /// OperationCanceledException.
    /// </summary>
    private void WaitAfterPausedFrame(CancellationToken cancellationToken)
    {
        if(Volatile.Read(ref _playbackPaused)==0) return;
        _playbackPauseGate.Reset();
        if(Volatile.Read(ref _playbackPaused)==0) { _playbackPauseGate.Set(); return; }
        while(true)
        {
            var remaining=Volatile.Read(ref _frameStepBudget);
            if(remaining<=0) break;
            if(Interlocked.CompareExchange(ref _frameStepBudget,remaining-1,remaining)!=remaining) continue;
            if(remaining>1) return;
            break;
        }
        _playbackPauseGate.Wait(cancellationToken);
    }

    /// <summary>
    /// Converts a decoded media timestamp into the display clock. Values greater than one make
    /// live RTSP catch up to its source, while archive playback uses the same timestamp lineage
    /// and can run slower than real time without timestamps restarting at zero.
    /// </summary>
    private void PaceMediaFrame(TimeSpan framePosition,double playbackRate,Stopwatch clock,ref TimeSpan? basePosition,bool discontinuity,CancellationToken cancellationToken)
    {
        // The shared-clock branch applies only after the first frame. The calendar position is
        // origin plus position times direction. With origin T, a position of 10 s and direction -1
        // it is T-10 s. With the cursor at T-5 s the product is positive, so the wait continues.
        if(basePosition is not null && _archiveCalendarOrigin is {} archiveCalendarOrigin && _sharedArchiveClock?.Read() is not null)
        {
            // With a shared archive clock, wait only while the frame lies ahead of the shared
            // cursor in the playback direction; frames behind it are presented immediately.
            var calendarPosition=archiveCalendarOrigin.AddTicks(framePosition.Ticks*_mediaPlaybackDirection);
            try
            {
                while(_sharedArchiveClock.Read() is {} current && (calendarPosition-current).Ticks*_mediaPlaybackDirection>0)
                {
                    Volatile.Write(ref _waitingForArchiveWallClock,1);
                    cancellationToken.ThrowIfCancellationRequested();
                    // A rate change or rebase wakes the wait early.
                    _mediaPlaybackRateChanged.Wait(TimeSpan.FromMilliseconds(5));
                    _mediaPlaybackRateChanged.Reset();
                }
            }
            finally { Volatile.Write(ref _waitingForArchiveWallClock,0); }
            // After the shared cursor reaches the frame, the local clock is rebased so the
            // fallback pacing starts fresh.
            basePosition=framePosition; clock.Restart(); return;
        }
        // The first frame, a backwards timestamp and a reported discontinuity are all presented
        // immediately as a new base.
        if(basePosition is null || framePosition<basePosition.Value || discontinuity){basePosition=framePosition;clock.Restart();return;}
        var elapsedMedia=framePosition-basePosition.Value;
        // The wall time due equals media elapsed divided by rate, so 2 s of media at rate 4 is due
        // after 500 ms. A rate of 0 is clamped to 0.25 here.
        var desired=TimeSpan.FromTicks((long)Math.Clamp(elapsedMedia.Ticks/Math.Clamp(playbackRate,.25,32),0,TimeSpan.MaxValue.Ticks));
        var remaining=desired-clock.Elapsed;
        // Falling more than 100 ms behind rebases instead of presenting a catch-up burst.
        if(remaining < TimeSpan.FromMilliseconds(-100)){basePosition=framePosition;clock.Restart();return;}
        // Keep sleeps bounded so pause/shutdown remain responsive even after a long frame interval.
        while(remaining>TimeSpan.FromMilliseconds(1))
        {
            var sleep=remaining>TimeSpan.FromMilliseconds(10)?TimeSpan.FromMilliseconds(10):remaining;
            // A rate change or rebase signal ends the wait early.
            if(_mediaPlaybackRateChanged.Wait(sleep))
            {
                _mediaPlaybackRateChanged.Reset();
                // Changing the producer/display ratio must rebase the clock; otherwise lowering
                // from 120x to 32x can appear to stop while the first updated frame catches up.
                basePosition=framePosition;
                clock.Restart();
                return;
            }
            if(cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
            remaining=desired-clock.Elapsed;
        }
    }

    /// <summary>
    /// Enforces a minimum wall-clock interval between presented frames so that frames with
    /// nearly identical timestamps are not published as one burst.
    /// </summary>
    private static void PaceMinimumPresentationInterval(int framesPerSecond,ref long previousTimestamp,CancellationToken cancellationToken)
    {
        // At 25 fps the interval is 40 ms. The first call only records a start time.
        var interval=Math.Max(1,Stopwatch.Frequency/Math.Clamp(framesPerSecond,1,30));
        if(previousTimestamp==0){previousTimestamp=Stopwatch.GetTimestamp();return;}
        var target=previousTimestamp+interval;
        long remaining;
        while((remaining=target-Stopwatch.GetTimestamp())>0)
        {
            var sleep=(int)Math.Min(10,Math.Max(1,Math.Ceiling(remaining*1000.0/Stopwatch.Frequency)));
            // WaitOne returns true only when the token is cancelled.
            if(cancellationToken.WaitHandle.WaitOne(sleep)) throw new OperationCanceledException(cancellationToken);
        }
        var now=Stopwatch.GetTimestamp();
        // Waking more than one interval late restarts the schedule from now. Otherwise the target
        // becomes the new base, which holds an even cadence.
        previousTimestamp=now-target>interval?now:target;
    }
    /// <summary>
    /// Known codec names map to fixed labels, empty or null maps to a dash, and anything else is
    /// uppercased.
    /// </summary>
    private static string FormatCodecName(string? value)=>value?.ToLowerInvariant() switch{"h264"=>"H264","hevc" or "h265"=>"H265","mjpeg"=>"MJPEG","" or null=>"—",_=>value.ToUpperInvariant()};
    /// <summary>
    /// Run catches this type to switch the session to CPU decoding.
    /// </summary>
    private sealed class HardwareDecodeException(Exception innerException) : Exception("The hardware video decoder failed.", innerException);

    private static unsafe int ThrowIfError(int error, string operation)
    {
        // Non-negative results are returned, so calls can be wrapped inline.
        if (error >= 0) return error;
        var buffer = stackalloc byte[1024];
        // The library's error text goes into a 1024-byte stack buffer and is thrown as an
        // IOException prefixed with the operation name.
        ffmpeg.av_strerror(error, buffer, 1024);
        var message = Marshal.PtrToStringAnsi((nint)buffer) ?? $"FFmpeg error {error}";
        throw new IOException($"{operation}: {message}");
    }
    public async ValueTask DisposeAsync()
    {
        // Only the first caller cancels and releases resources. The pause gate is opened first, so
        // a worker parked there can continue and observe the cancellation.
        var ownsDispose=Interlocked.CompareExchange(ref _disposeStarted,1,0)==0;
        if(ownsDispose) { _playbackPauseGate.Set(); _lifetime.Cancel(); }
        // Every caller awaits the worker, but only the owner goes on to release resources.
        await _worker.ConfigureAwait(false);
        if(ownsDispose)
        {
            await DisposeBufferedArchiveAsync().ConfigureAwait(false);
            _archivePacketHistory?.Dispose();
            _lifetime.Dispose();
            _mediaPlaybackRateChanged.Dispose();
            _playbackPauseGate.Dispose();
            Volatile.Write(ref _disposeStarted,2);
        }
    }

    private async Task DisposeBufferedArchiveAsync()
    {
        // The player is stopped first, in-flight captures are awaited, and only then are its
        // sources released.
        _bufferedArchivePlayer?.Dispose();
        if(_bufferedArchivePlayer is not null) await _bufferedArchivePlayer.WaitForCapturesAsync().ConfigureAwait(false);
        _bufferedArchivePlayer?.DisposeSourcesAfterRun();
        // The version bump makes queued refresh tasks and audio frame handlers bail out before the
        // current reader is taken under the gate and disposed.
        Interlocked.Increment(ref _bufferedAudioVersion);
        await _bufferedAudioGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var audio=_bufferedAudio; _bufferedAudio=null;
            if(audio is not null) await audio.DisposeAsync().ConfigureAwait(false);
        }finally{_bufferedAudioGate.Release();}
    }

    /// <summary>Opens a secondary archive-audio reader aligned to the buffered player cursor.</summary>
    private void RefreshBufferedArchiveAudio()
    {
        var player=_bufferedArchivePlayer;
        // Audio is wanted only while the player is running, has presented a frame, plays forward,
        // unpaused, at a rate within 0.99..1.01, with audio enabled and the decoder not disposing.
        var wanted=player is {IsRunning:true,HasPresented:true} && AudioEnabled && player.Direction>0 &&
            Math.Abs(MediaPlaybackRate-1)<.01 && !player.IsPaused && !_lifetime.IsCancellationRequested;
        var generation=wanted?player!.Generation:Guid.Empty;
        long version;
        // Comparing under the lock lets concurrent callers that want the same generation queue
        // just one task.
        // Tasks that queued earlier find this version moved on and return without touching the
        // reader.
        lock(_bufferedAudioGate) { if(_bufferedAudioGeneration==generation) return; _bufferedAudioGeneration=generation; version=Interlocked.Increment(ref _bufferedAudioVersion); }
        _=Task.Run(async()=>
        {
            await _bufferedAudioGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if(version!=Interlocked.Read(ref _bufferedAudioVersion)) return;
                // Any existing reader is disposed before a new one is considered, including when
                // audio is no longer wanted.
                var stale=_bufferedAudio; _bufferedAudio=null;
                if(stale is not null) await stale.DisposeAsync().ConfigureAwait(false);
                BufferedArchiveAudioStatus="disabled";
                if(!wanted || generation==Guid.Empty || _lifetime.IsCancellationRequested) return;
                // The audio reader starts at the player's current calendar cursor, which is its
                // only alignment with the video.
                var cursor=player!.CalendarCursor; var uri=BuildBufferedAudioUri(cursor);
                if(uri is null) { BufferedArchiveAudioStatus="unavailable"; return; }
                // Audio-only instance that does not reconnect, decodes on CPU at 1x forward and
                // has no buffered archive, so it runs the compatibility loop.
                var audio=new LibAvVideoDecoder(CameraId,Quality,uri,discardBufferedFramesUntilLiveEdge:false,reconnectOnFailure:false,mediaPlaybackRate:1,hardwareAcceleration:false,mediaPlaybackDirection:1,pauseAfterFirstFrame:false,audioOnly:true);
                // Samples are released at the rate they play, measured against a wall clock.
                var clock=Stopwatch.StartNew(); var played=0d;
                audio.AudioEnabled=true;
                audio.AudioFrameReady+=frame=>
                {
                    // Drops the frame once a newer request exists, audio is turned off or the
                    // player generation has changed.
                    if(version!=Interlocked.Read(ref _bufferedAudioVersion) || !AudioEnabled || _bufferedArchivePlayer?.Generation!=generation) return;
                    // played counts the seconds already released. A frame waits until the wall
                    // clock catches up with that total, in sleeps of 10 ms or 1 ms.
                    var wait=TimeSpan.FromSeconds(played)-clock.Elapsed;
                    while(wait>TimeSpan.Zero && version==Interlocked.Read(ref _bufferedAudioVersion) && !_lifetime.IsCancellationRequested)
                    {
                        System.Threading.Thread.Sleep(wait>TimeSpan.FromMilliseconds(10)?10:1);
                        wait=TimeSpan.FromSeconds(played)-clock.Elapsed;
                    }
                    if(version!=Interlocked.Read(ref _bufferedAudioVersion) || _lifetime.IsCancellationRequested) return;
                    AudioFrameReady?.Invoke(frame);
                    // The frame's length is divided by rate × channels × 2. For example, 3840 at
                    // 48000 Hz and 2 channels adds 0.02 s.
                    played+=frame.Samples.Length/(double)(Math.Max(1,frame.SampleRate)*Math.Max(1,frame.Channels)*2);
                };
                _bufferedAudio=audio;
                BufferedArchiveAudioStatus="separate-stream-alignment-unverified";
            }
            catch(Exception exception) { BufferedArchiveAudioStatus="failed"; ClientDiagnostics.Write("buffered-archive-audio",exception.GetType().Name); }
            finally { _bufferedAudioGate.Release(); }
        });
    }

    private Uri? BuildBufferedAudioUri(DateTimeOffset cursor)
    {
        var uri=_mediaUriProvider();
        // File sources and decoders without buffered options get no audio URI.
        if(uri.IsFile || _bufferedArchiveOptions is null) return null;
        var builder=new UriBuilder(uri);
        // Existing startUtc, endUtc, speed and direction parts are removed, matching
        // case-insensitively, and the other parts are kept in order.
        var parts=builder.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)
            .Where(part=>!part.StartsWith("startUtc=",StringComparison.OrdinalIgnoreCase) && !part.StartsWith("endUtc=",StringComparison.OrdinalIgnoreCase)
                && !part.StartsWith("speed=",StringComparison.OrdinalIgnoreCase) && !part.StartsWith("direction=",StringComparison.OrdinalIgnoreCase));
        // The start is the cursor, and the end is the player's RangeEnd or else the configured
        // end. Both are in UTC round-trip format and escaped, with speed=1 and direction=1
        // appended.
        builder.Query=string.Join('&',parts.Concat(new[]{"startUtc="+Uri.EscapeDataString(cursor.ToUniversalTime().ToString("O")),"endUtc="+Uri.EscapeDataString((_bufferedArchivePlayer?.RangeEnd ?? _bufferedArchiveOptions.RangeEndUtc).ToUniversalTime().ToString("O")),"speed=1","direction=1"}));
        return builder.Uri;
    }
}
