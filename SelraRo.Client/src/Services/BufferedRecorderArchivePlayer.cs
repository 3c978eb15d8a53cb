/*
 * Plays a recorder's archive by running a fetch loop, a decode loop and a present loop at the same
 * time, all coordinated through one lock. The decode loop picks ready compressed GOPs from the
 * cache near the cursor and decodes them into `_ready`, a list kept sorted by source time. The
 * present loop compares those frames with a target clock and hands due frames to the frame
 * callback. The target clock is the shared wall clock, the recorder's relative clock, or a
 * stopwatch scaled by rate and direction. Commands such as seek, rate, direction, pause and step
 * cancel `_command` and bump `_epoch`, so work started under an older command is thrown away.
 * Snapshots decode one cached GOP separately, at full resolution, under their own budget.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;

namespace SelraRo.Client.Services;

internal sealed partial class BufferedRecorderArchivePlayer : IDisposable
{
    /// <summary>
    /// Passed to the snapshot decode in the position where window decoding passes
    /// `_options.MaximumPresentationWidth`, together with a requested width and height of zero.
    /// </summary>
    private const int MaximumReadyTimingFrames = 8192;
    /// <summary>
    /// Static, so these limits apply to every player in the process: at most four fetches and two
    /// decodes run at once. Both the decode loop and snapshot capture take a `DecodeSlots` permit.
    /// </summary>
    private static readonly SemaphoreSlim FetchSlots = new(4, 4);
    private static readonly SemaphoreSlim DecodeSlots = new(2, 2);
    /// <summary>
    /// One client shared by all players, so connections are pooled. Recycling pooled connections
    /// every five minutes lets DNS changes take effect. The overall timeout is infinite, so long
    /// streamed bodies are not cut off; every deadline must come from a cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly RecorderArchivePlaybackOptions _options;
    /// <summary>
    /// Compressed GOP cache. Selection code only ever looks at items that pass `IsReady`.
    /// </summary>
    private readonly BufferedRecorderArchiveCache _cache;
    /// <summary>
    /// Budget for decoded pictures. The decode loop stops selecting work once usage passes 60% of
    /// the limit, in calendar mode or in reverse.
    /// </summary>
    private readonly BufferedRecorderArchiveBudget _budget;
    private readonly Action<DecodedVideoFrame> _frame;
    /// <summary>
    /// Guards every mutable field below. The `_frame` and `_state` callbacks are invoked while it
    /// is held, and `Monitor` is reentrant, so a callback may issue commands on this player.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Decoded frames waiting to be shown, sorted ascending by relative clock or by `SourceUtc`.
    /// The present loop takes the first one going forward and the last one going in reverse. The
    /// list owns its frames: any frame removed without being handed to `_frame` is disposed.
    /// </summary>
    private readonly List<DecodedVideoFrame> _ready = [];
    /// <summary>
    /// `Key` strings of GOPs that need no more decoding under the current command. The set is
    /// cleared by every command and pruned to the keys still in the cache.
    /// </summary>
    private readonly HashSet<string> _prepared = [];
    /// <summary>
    /// For relative-clock decoding, holds the thinned frame indices of each GOP and how many of
    /// them have been decoded, so one GOP can be decoded over several passes.
    /// </summary>
    private readonly Dictionary<string, PreviewProgress> _previewProgress = [];
    private readonly Action<string, string> _state;
    private readonly Action<VideoTelemetry> _telemetry;
    private readonly Action<VideoPacketTiming> _packet;
    private readonly Action<VideoFrameTiming> _decoded;
    private readonly Action<VideoFrameTiming> _preparedFrame;
    private readonly Action _ended;
    /// <summary>
    /// Cancelled only by `Dispose`. It is linked into the run token and into every capture token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Token for the current command. Every command that must abandon in-flight decodes cancels it,
    /// replaces it and increments `_epoch`.
    /// </summary>
    private CancellationTokenSource _command = new();
    /// <summary>
    /// Together with `_clockOrigin` and `_relativeClockOrigin` this forms the stopwatch clock:
    /// target = origin + elapsed seconds × rate × direction. It is re-anchored on pause, resume,
    /// re-enable and recovery from buffering.
    /// </summary>
    private long _clockStarted = Stopwatch.GetTimestamp();
    private DateTimeOffset _rangeStart;
    private DateTimeOffset _rangeEnd;
    private DateTimeOffset _cursor;
    private DateTimeOffset _clockOrigin;
    /// <summary>
    /// Replaced by every command and written into each presented frame as `ArchiveGeneration`.
    /// </summary>
    private Guid _generation = Guid.NewGuid();
    /// <summary>
    /// Relative-clock milliseconds of the last presented frame. It is null until a relative frame
    /// is shown, or after a command that does not preserve navigation.
    /// </summary>
    private long? _relativeCursor;
    /// <summary>
    /// Pairs a calendar time with a relative clock value, both taken from the first frame of the
    /// first GOP selected. `Navigation` maps relative milliseconds to navigation time linearly from
    /// this pair.
    /// </summary>
    private DateTimeOffset? _navigationAnchorUtc;
    private long _navigationAnchorRelative;
    /// <summary>
    /// When set, the first frame must lie strictly beyond this relative value in the play
    /// direction, so the picture already on screen is not shown again.
    /// </summary>
    private long? _initialRelativeExclusive;
    /// <summary>
    /// When set, the first frame must have exactly this relative clock value. A frame step uses it
    /// to land on one specific picture.
    /// </summary>
    private long? _initialRelativeTarget;
    private long _relativeClockOrigin;
    /// <summary>
    /// Captured by the decode loop before it decodes. Results whose captured epoch no longer
    /// matches are discarded.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Debounce deadline in `Stopwatch` ticks. Debounced commands set it about 1/12 s ahead.
    /// </summary>
    private long _notBeforeFetch;
    private int _direction;
    private int _width;
    private int _height;
    /// <summary>
    /// Frames still allowed through while paused. `Step()` increments it and each present
    /// decrements it.
    /// </summary>
    private int _stepBudget;
    private int _fps = 30;
    private double _rate;
    private bool _paused;
    /// <summary>
    /// True until the first present after a command. While it is set, the decode and present loops
    /// apply their initial-frame rules.
    /// </summary>
    private bool _firstFrame = true;
    private bool _disposed;
    private bool _running;
    private bool _hasPresented;
    private bool _endedNotified;
    private bool _buffering = true;
    private bool _presentationEnabled = true;
    private bool _hasPlaybackCommand;
    /// <summary>
    /// Set by `pauseAfterFirst`: show one frame, then pause.
    /// </summary>
    private bool _parkInitialFrame;
    /// <summary>
    /// Set while presentation deliberately holds a decoded frame until the source clock or the wall
    /// clock reaches it. `IsPresentationOverdue` then uses `_sourceClockWaitDeadline` instead of
    /// the time since the last present.
    /// </summary>
    private bool _waitingForSourceClock;
    private long _sourceClockWaitDeadline;
    private long? _sourceClockWaitTarget;
    /// <summary>
    /// Stage and wait-reason strings are diagnostic only; they are copied into `Diagnostics`.
    /// </summary>
    private string _fetchStage = "idle";
    private string _decodeStage = "idle";
    private string _presentationStage = "idle";
    private string? _waitReasonCode;
    private int _chunkOffset;
    private int _chunkSelectionCount;
    private long _decodeChunkPasses;
    private readonly BufferedRecorderArchiveBufferPolicy _bufferPolicy = new();
    /// <summary>
    /// Pairs of frame endpoints accepted as continuous across a GOP boundary even though their
    /// frame numbers are not consecutive. `TrimSourceSeams` removes pairs whose endpoints are no
    /// longer held anywhere.
    /// </summary>
    private readonly HashSet<BufferedRecorderArchiveSourceSeam> _sourceSeams = [];
    private BufferedRecorderArchiveDiagnostics? _lastFailureDiagnostics;
    private int _activeFetches;
    /// <summary>
    /// Exchanged with `Interlocked`, so `DisposeSourcesAfterRun` disposes the token sources only
    /// once.
    /// </summary>
    private int _sourcesDisposed;
    /// <summary>
    /// Counts captures in flight. `_capturesDrained` is replaced on the change from 0 to 1 and
    /// completed when the count returns to 0.
    /// </summary>
    private int _activeCaptures;
    private TaskCompletionSource _capturesDrained = CompletedCaptureDrain();
    private string _status = "buffering";
    private long _lastPresented = Stopwatch.GetTimestamp();
    private (DateTimeOffset Start, DateTimeOffset End)? _lastEmptyWindow;
    private DateTimeOffset _emptyUntil;
    private (DateTimeOffset Start, DateTimeOffset End)? _lastFetchedWindow;
    private long _lastFetchedAt;
    /// <summary>
    /// Written into every frame identity. A capture or step that carries a different epoch is
    /// rejected.
    /// </summary>
    private Guid _sourceEpoch = Guid.NewGuid();
    /// <summary>
    /// Cancelled and replaced whenever a command does not retain the native source.
    /// </summary>
    private CancellationTokenSource _sourceCommand = new();
    private BufferedRecorderArchiveWindowTiming.Interval? _timingProvenance;
    /// <summary>
    /// Timing pin of the last painted frame. It drives the frame-number continuity checks,
    /// `ToCalendar` and the end-of-range tests.
    /// </summary>
    private BufferedRecorderArchiveWindowTiming.Pin? _lastPresentedTimingPin;
    private bool _resetTimingAfterDrain;
    /// <summary>
    /// Per-direction flags. Once a direction is set, `CanUseNativeSession` is false for that
    /// direction.
    /// </summary>
    private bool _nativeForwardRejected;
    private bool _nativeReverseRejected;
    /// <summary>
    /// Makes the present loop treat the window as drained. It is set by
    /// `TryPlanWindowRecordingBoundary` and cleared by every command.
    /// </summary>
    private bool _nativeEnd;
    private bool _fullFrameSourceRejected;
    private bool _nativeSourceHasFullFrames;
    private NativeArchiveSessionRange? _nativeRequestRange;
    /// <summary>
    /// Calendar time at which playback restarts with fresh timing after a proven recording gap.
    /// `TryContinueNativeRange` consumes it.
    /// </summary>
    private DateTimeOffset? _nativeTimingRestartUtc;

    public BufferedRecorderArchivePlayer(
        RecorderArchivePlaybackOptions options, double rate, bool pauseAfterFirst,
        Action<DecodedVideoFrame> frame, Action<string, string> state,
        Action<VideoTelemetry> telemetry, Action<VideoPacketTiming> packet,
        Action<VideoFrameTiming> decoded,
        Action<VideoFrameTiming> preparedFrame,
        Action ended)
    {
        // The range end is exclusive, so a zero-length range is rejected. Only protocol versions
        // 1, 2 and 3 are accepted.
        if (options.RangeEndUtc <= options.RangeStartUtc)
            throw new ArgumentException("Recorder archive range is empty.");
        if (options.ProtocolVersion is not (1 or 2 or 3))
            throw new ArgumentOutOfRangeException(nameof(options.ProtocolVersion));
        _options = options;
        _rangeStart = options.RangeStartUtc;
        _rangeEnd = options.RangeEndUtc;
        // The cursor starts inside [start, end). `Clamp` maps the end itself to one tick before
        // it.
        _cursor = _clockOrigin = Clamp(options.InitialCursorUtc);
        _direction = options.InitialDirection < 0 ? -1 : 1;
        // Rate is kept between 0.25× and 32×; any negative direction becomes −1 and anything else
        // becomes 1.
        _rate = Math.Clamp(rate, 0.25, 32);
        _parkInitialFrame = pauseAfterFirst;
        _paused = pauseAfterFirst;
        _frame = frame;
        _state = state;
        _telemetry = telemetry;
        _packet = packet;
        _decoded = decoded;
        _preparedFrame = preparedFrame;
        _ended = ended;
        // The compressed budget is clamped to 16–64 MiB: a 200 MiB request becomes 64 MiB and 4
        // MiB becomes 16 MiB.
        _cache = new(Math.Clamp(options.CompressedBudgetBytes, 16L * 1024 * 1024,
            64L * 1024 * 1024), options.ProtocolVersion,
            CanUseNativeSession);
        _cache.UpdateDirection(_direction);
        _budget = new(options.DecodedBudgetBytes);
    }

    public Guid Generation
    {
        get { lock (_gate) return _generation; }
    }

    public bool IsBuffering
    {
        // Counts as buffering while waiting on the source clock too, even though that path sets
        // `_buffering` to false.
        get { lock (_gate) return _buffering || _waitingForSourceClock; }
    }

    public string State
    {
        get { lock (_gate) return _status; }
    }

    public DateTimeOffset Cursor
    {
        get { lock (_gate) return _cursor; }
    }

    public DateTimeOffset CalendarCursor
    {
        // Converts the navigation cursor to calendar time through `ToCalendar`. The two are equal
        // unless the relative clock is in use and anchored.
        get { lock (_gate) return ToCalendar(_cursor); }
    }

    public DateTimeOffset NavigationToCalendarUtc(DateTimeOffset navigationUtc)
    { lock (_gate) return ToCalendar(navigationUtc); }

    /// <summary>
    /// Read without the lock, because it depends only on `_options.ProtocolVersion`, which is fixed
    /// at construction.
    /// </summary>
    public bool UsesRelativeClock =>
        BufferedRecorderArchiveWindowTiming.UsesRelativeTiming(_options.ProtocolVersion);

    public bool IsPaused
    {
        get { lock (_gate) return _paused; }
    }

    public int Direction
    {
        get { lock (_gate) return _direction; }
    }

    public bool HasPresented
    {
        get { lock (_gate) return _hasPresented; }
    }

    public bool IsRunning { get { lock (_gate) return _running; } }
    public bool HasPlaybackCommand { get { lock (_gate) return _hasPlaybackCommand; } }
    public DateTimeOffset RangeEnd { get { lock (_gate) return _rangeEnd; } }

    public BufferedRecorderArchiveDiagnostics Diagnostics
    {
        get
        {
            lock (_gate)
            {
                // The next frame in play direction: the earliest one going forward, the latest one
                // going in reverse.
                var ready = _direction > 0 ? _ready.FirstOrDefault() : _ready.LastOrDefault();
                return new(
                    _generation, _cache.Bytes, _budget.Used, BufferedRecorderArchiveBudget.GlobalUsed,
                    _cache.Items.Count, _prepared.Count, _ready.Count, _activeFetches,
                    _status, BufferedRecorderArchiveCache.GlobalBytes,
                    _options.ProtocolVersion, _direction, _rate, _relativeCursor, RelativeTarget(),
                    ready?.BufferedArchiveRelativeClockMilliseconds,
                    ToCalendar(_cursor),
                    ready?.SourceUtc,
                    Stopwatch.GetElapsedTime(_lastPresented).TotalMilliseconds,
                    _fetchStage, _decodeStage, _presentationStage, _waitReasonCode,
                    _chunkOffset, _chunkSelectionCount, _decodeChunkPasses,
                    _bufferPolicy.FetchSeconds, _bufferPolicy.DecodeSeconds,
                    _bufferPolicy.ReserveSourceSeconds(_rate, _cache.Limit),
                    _bufferPolicy.ReadyLowWatermark(_budget.Limit),
                    _nativeTimingRestartUtc);
            }
        }
    }

    public BufferedRecorderArchiveDiagnostics? LastFailureDiagnostics
    { get { lock (_gate) return _lastFailureDiagnostics; } }

    /// <summary>
    /// Keeps only the first failure until a new command clears it. The exception is tested against
    /// each type in order and the first match gives the reason code. Reading `Diagnostics` inside
    /// the lock works because the lock is reentrant.
    /// </summary>
    private void CaptureFailure(Exception error)
    {
        lock (_gate)
        {
            if (_lastFailureDiagnostics is not null) return;
            var reason = error is BufferedRecorderArchiveUnsupportedPresentationException presentation
                ? presentation.ReasonCode
                : error is BufferedRecorderArchiveUnsupportedSourceTimingException sourceTiming
                    ? sourceTiming.ReasonCode
                : error is BufferedRecorderArchiveUnsupportedCadenceProfileException cadence
                    ? cadence.ReasonCode
                : error is BufferedRecorderArchiveUnsupportedException ? "unsupported_protocol"
                : error is BufferedRecorderArchiveTransportException ? "transport_failure"
                : error is TimeoutException ? "present_deadline"
                : error is InvalidDataException ? "invalid_media"
                : error is HttpRequestException ? "http_failure"
                : "unclassified_failure";
            _lastFailureDiagnostics = Diagnostics with { WaitReasonCode = reason };
        }
    }

    public long DecodedBytes => _budget.Used;
    public long CompressedBytes { get { lock (_gate) return _cache.Bytes; } }

    /// <summary>
    /// The source starts completed, so `WaitForCapturesAsync` returns at once when no capture is
    /// running. Continuations run asynchronously because `TrySetResult` is called while `_gate` is
    /// held.
    /// </summary>
    private static TaskCompletionSource CompletedCaptureDrain()
    {
        var drained = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        drained.SetResult();
        return drained;
    }

    public Task WaitForCapturesAsync()
    {
        lock (_gate) return _capturesDrained.Task;
    }

    public Task<DecodedVideoFrame> CaptureBufferedArchiveFrameAsync(
        DateTimeOffset sourceUtc, CancellationToken token)
    {
        // A calendar timestamp alone cannot identify a picture on the relative clock, so those
        // captures must use the identity overload.
        if (UsesRelativeClock)
            throw new InvalidOperationException("Для снимка относительного архива нужна точная идентичность показанного кадра.");
        return StartCapture(sourceUtc, null, token);
    }

    public Task<DecodedVideoFrame> CaptureBufferedArchiveFrameAsync(
        RecorderArchiveFrameIdentity identity, CancellationToken token) =>
        StartCapture(identity.EstimatedSourceUtc, identity, token);

    /// <summary>
    /// Runs under the lock, so the disposal check, the token linking and the capture count change
    /// together. Each request is limited to ten seconds and also ends when the player stops.
    /// `CaptureCoreAsync` owns and disposes the linked source.
    /// </summary>
    private Task<DecodedVideoFrame> StartCapture(
        DateTimeOffset sourceUtc, RecorderArchiveFrameIdentity? identity,
        CancellationToken token)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            token.ThrowIfCancellationRequested();
            var request = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
            request.CancelAfter(TimeSpan.FromSeconds(10));
            if (_activeCaptures++ == 0)
                _capturesDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return CaptureCoreAsync(sourceUtc, identity, request);
        }
    }

    /// <summary>
    /// Takes a decode slot, then under the lock finds exactly one ready GOP, matched by `GopId` or
    /// by an exact timestamp. The GOP is decoded off-thread at full resolution under its own
    /// budget. The single resulting picture gets a fresh identity and is returned to the caller,
    /// who then owns it. Every exit releases the slot, disposes the request and decrements the
    /// capture count.
    /// </summary>
    private async Task<DecodedVideoFrame> CaptureCoreAsync(
        DateTimeOffset sourceUtc, RecorderArchiveFrameIdentity? identity,
        CancellationTokenSource request)
    {
        var ownsSlot = false;
        IReadOnlyList<DecodedVideoFrame>? pictures = null;
        try
        {
            await DecodeSlots.WaitAsync(request.Token).ConfigureAwait(false);
            ownsSlot = true;
            SelraRo.Contracts.RecorderArchiveGop gop;
            Guid sourceEpoch;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                request.Token.ThrowIfCancellationRequested();
                // An identity from an older source epoch refers to pictures this cache no longer
                // holds.
                if (identity is { } captureIdentity &&
                    captureIdentity.SourceEpoch != _sourceEpoch)
                    throw new InvalidOperationException(
                        "Исходный кадр относится к завершённой эпохе архива.");
                var matches = _cache.Items
                    .Where(BufferedRecorderArchiveWindowTiming.IsReady)
                    .Where(item => identity is { } captureIdentity
                        ? BufferedRecorderArchiveWindowTiming.GopId(item) ==
                          captureIdentity.GopId
                        : ContainsSnapshotUtc(item, sourceUtc, request.Token))
                    .ToArray();
                if (matches.Length == 0)
                    throw new InvalidOperationException(
                        "Исходный кадр уже отсутствует в кэше архива. Приостановите просмотр и повторите.");
                // A timestamp that falls inside two cached GOPs cannot be resolved to one picture,
                // so the capture fails.
                if (matches.Length != 1)
                    throw new InvalidDataException("Snapshot source timestamp is ambiguous across cached GOPs.");
                gop = matches[0];
                if (identity is { } candidateIdentity)
                    ValidateSnapshotIdentity(gop, candidateIdentity);
                sourceEpoch = _sourceEpoch;
            }
            // A fresh 128 MiB budget, separate from `_budget`. Running out of it becomes an
            // `InvalidOperationException`.
            var snapshotBudget = new BufferedRecorderArchiveBudget(128 * 1024 * 1024);
            try
            {
                pictures = await Task.Run(() => identity is { } candidateIdentity ?
                    BufferedRecorderArchiveGopDecoder.DecodeExactFrame(
                        gop, snapshotBudget, candidateIdentity.FrameIndex, request.Token) :
                    BufferedRecorderArchiveGopDecoder.Decode(
                        gop, snapshotBudget, 0, 0, MaximumReadyTimingFrames,
                        30, 1, request.Token, null, null, sourceUtc), request.Token)
                    .ConfigureAwait(false);
            }
            catch (BufferedRecorderArchiveBudgetUnavailableException)
            {
                throw new InvalidOperationException(
                    "Недостаточно свободного бюджета памяти для стоп-кадра в исходном разрешении.");
            }
            request.Token.ThrowIfCancellationRequested();
            // `Single` throws if the decode returned zero pictures or several. `pictures` is still
            // set at that point, so `finally` disposes them all. Setting it to null afterwards
            // keeps the returned picture from being disposed.
            var snapshot = pictures.Single();
            pictures = null;
            snapshot.ArchiveIdentity = IdentifyFrame(gop, snapshot, sourceEpoch);
            // Relative-clock pictures carry a ±1000 ms uncertainty on their calendar time;
            // calendar-protocol pictures carry none.
            snapshot.SourceUtcUncertaintyRadiusMilliseconds = UsesRelativeClock ? 1000 : null;
            return snapshot;
        }
        finally
        {
            if (pictures is not null)
                foreach (var picture in pictures) picture.Dispose();
            if (ownsSlot) DecodeSlots.Release();
            request.Dispose();
            lock (_gate)
            {
                var remaining = --_activeCaptures;
                if (remaining == 0) _capturesDrained.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Checks the index range first, then that frame number, `Clock16`, calendar second and mapped
    /// UTC all match. Any difference means the cached GOP no longer holds the identified picture.
    /// </summary>
    private static void ValidateSnapshotIdentity(
        SelraRo.Contracts.RecorderArchiveGop gop,
        RecorderArchiveFrameIdentity identity)
    {
        if (identity.FrameIndex < 0 || identity.FrameIndex >=
            gop.Metadata.Frames.Count)
            throw new InvalidDataException("Snapshot frame index is invalid.");
        var frame = gop.Metadata.Frames[identity.FrameIndex];
        if (frame.FrameNumber != identity.FrameNumber ||
            frame.Clock16 != identity.Clock16 ||
            frame.SourceUtcSecond != identity.SourceCalendarSecond ||
            BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, frame) !=
                identity.EstimatedSourceUtc)
            throw new InvalidDataException(
                "Snapshot identity does not match its retained source picture.");
    }

    private static RecorderArchiveFrameIdentity IdentifyFrame(
        SelraRo.Contracts.RecorderArchiveGop gop,
        DecodedVideoFrame frame, Guid sourceEpoch)
    {
        if (frame.BufferedArchiveTimingPin is not { } pin)
            throw new InvalidDataException("Decoded picture has no source identity.");
        return new RecorderArchiveFrameIdentity(
            sourceEpoch, BufferedRecorderArchiveWindowTiming.GopId(gop),
            frame.BufferedArchiveFrameIndex, pin.FrameNumber, pin.Clock16,
            pin.CalendarSecond, pin.SourceUtc);
    }

    /// <summary>
    /// First a coarse test against the GOP's whole-second range, with its end second included. Then
    /// an exact test: each frame's millisecond offset from the first frame, added to the first
    /// frame's mapped UTC, must equal `sourceUtc`. If the first frame maps to 12:00:00.000, a frame
    /// 40 ms later gives 12:00:00.040, and a request for .041 matches nothing.
    /// </summary>
    private static bool ContainsSnapshotUtc(
        SelraRo.Contracts.RecorderArchiveGop gop, DateTimeOffset sourceUtc,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (sourceUtc < gop.Metadata.SourceStartUtcSecond ||
            sourceUtc >= gop.Metadata.SourceEndUtcSecond.AddSeconds(1)) return false;
        var first = gop.Metadata.Frames[0];
        var anchor = BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, first);
        foreach (var candidate in gop.Metadata.Frames)
        {
            token.ThrowIfCancellationRequested();
            if (anchor.AddTicks(
                SelraRo.Contracts.RecorderArchiveGopProtocol.GetSourceOffsetMilliseconds(
                    first, candidate) * TimeSpan.TicksPerMillisecond) == sourceUtc) return true;
        }
        return false;
    }

    /// <summary>
    /// Frames per second are clamped to 1–30. The decode loop reads these values when it selects
    /// the next GOP, so a change affects later decodes only.
    /// </summary>
    public void SetPresentation(int width, int height, int fps)
    {
        lock (_gate)
        {
            _width = width;
            _height = height;
            _fps = Math.Clamp(fps, 1, 30);
        }
    }

    /// <summary>
    /// Disabling abandons decodes and drops every ready frame. Enabling re-anchors all clocks at
    /// the cursor, so time spent hidden is not treated as playback that was missed.
    /// </summary>
    public void SetPresentationEnabled(bool enabled)
    {
        lock (_gate)
        {
            _presentationEnabled = enabled;
            if (!enabled)
            {
                _command.Cancel();
                _command.Dispose();
                _command = new();
                _epoch++;
                ClearReady();
                _prepared.Clear();
                _previewProgress.Clear();
            }
            else
            {
                _clockOrigin = _cursor;
                _relativeClockOrigin = _relativeCursor ?? 0;
                _clockStarted = Stopwatch.GetTimestamp();
                _lastPresented = _clockStarted;
                _buffering = _ready.Count == 0;
                SetState(_buffering ? "buffering" : "playing");
            }
            _waitingForSourceClock = false;
            _sourceClockWaitTarget = null;
            _sourceClockWaitDeadline = 0;
            _presentationStage = enabled ? "buffering" : "disabled";
            _waitReasonCode = enabled ? "ready_empty" : null;
        }
    }

    /// <summary>
    /// Changes smaller than 0.0001 are ignored. With a native session, a drop to a lower speed tier
    /// forces a new command in reverse, or when the source lacks full frames. Otherwise only
    /// decoded frames are dropped and the clock re-anchored, and the cache and native source are
    /// kept. Without a native session a debounced command restarts at the cursor.
    /// </summary>
    public void SetRate(double rate)
    {
        lock (_gate)
        {
            if (Math.Abs(_rate - rate) < .0001) return;
            _hasPlaybackCommand = true;
            var previousNativeSpeed = NativeSpeed(_rate);
            _rate = Math.Clamp(rate, .25, 32);
            if (CanUseNativeSession)
            {
                if (NativeSpeed(_rate) < previousNativeSpeed &&
                    (_direction <= 0 || !_nativeSourceHasFullFrames))
                {
                    var paused = _relativeCursor;
                    // Not debounced, keeps navigation, and drops the native source. The exclusion
                    // is set after the call because `NewCommandCore` clears it. It stops the
                    // picture already on screen from being shown again as the first frame.
                    NewCommandCore(_cursor, _direction, false, true, false);
                    _initialRelativeExclusive = paused;
                    return;
                }
                _command.Cancel();
                _command.Dispose();
                _command = new();
                _epoch++;
                _generation = Guid.NewGuid();
                ClearReady();
                _prepared.Clear();
                _previewProgress.Clear();
                _clockOrigin = _cursor;
                _relativeClockOrigin = _relativeCursor ?? 0;
                _clockStarted = Stopwatch.GetTimestamp();
                _buffering = true;
                return;
            }
            NewCommand(_cursor, _direction, true, true);
        }
    }

    public void SetDirection(int direction)
    {
        lock (_gate)
        {
            _hasPlaybackCommand = true;
            NewCommand(_cursor, direction < 0 ? -1 : 1, true, true);
        }
    }

    /// <summary>
    /// `utc` is in navigation time. It is converted to calendar time and clamped. If the relative
    /// clock is anchored and the target is close enough, the seek stays on the current timing.
    /// Otherwise it falls back to a calendar `Seek`.
    /// </summary>
    public void SeekNavigation(
        DateTimeOffset utc, int direction, bool? playing)
    {
        lock (_gate)
        {
            var requestedCalendar = Clamp(ToCalendar(utc));
            if (UsesRelativeClock && _navigationAnchorUtc.HasValue &&
                !ShouldResetTiming(requestedCalendar))
            {
                _hasPlaybackCommand = true;
                // Adds whatever clamping moved the calendar time, which is zero for an in-range
                // target, so the navigation time moves by the same amount.
                utc = utc.AddTicks(
                    (requestedCalendar - ToCalendar(utc)).Ticks);
                NewCommandCore(
                    utc, direction < 0 ? -1 : 1, true, true,
                    CanRetainNativeSource(utc, direction));
                // Projects the relative cursor from the anchor. With the anchor at 10:00:00 and
                // 5000 ms, a seek to 10:00:02.500 gives 7500 ms. `checked` makes an overflow
                // throw.
                _relativeCursor = checked(
                    _navigationAnchorRelative +
                    (utc - _navigationAnchorUtc.Value).Ticks /
                    TimeSpan.TicksPerMillisecond);
                _relativeClockOrigin = _relativeCursor.Value;
                if (playing is { } relativePlaying)
                {
                    _paused = !relativePlaying;
                    _parkInitialFrame = false;
                }
                return;
            }
            Seek(requestedCalendar, direction, playing);
        }
    }

    /// <summary>
    /// Frame stepping on the relative clock works only while paused, anchored, and in the same
    /// source epoch. It finds the neighbouring picture, either the next index in the GOP or the
    /// edge frame of the nearest ready GOP beyond, and checks that it is contiguous. It then
    /// restarts at the current picture, excluding it and targeting the neighbour exactly. Returns
    /// false whenever any condition fails.
    /// </summary>
    public bool Step(
        RecorderArchiveFrameIdentity identity, int direction)
    {
        lock (_gate)
        {
            if (!UsesRelativeClock || !_paused || _navigationAnchorUtc is null ||
                identity.SourceEpoch != _sourceEpoch) return false;
            var gop = _cache.Items.FirstOrDefault(item =>
                BufferedRecorderArchiveWindowTiming.IsReady(item) &&
                BufferedRecorderArchiveWindowTiming.GopId(item) ==
                    identity.GopId);
            if (gop is null) return false;
            try
            {
                ValidateSnapshotIdentity(gop, identity);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            var relative = BufferedRecorderArchiveWindowTiming
                .RelativeClockMilliseconds(
                    gop, gop.Metadata.Frames[identity.FrameIndex])!.Value;
            // Index 7 of 12 stepping forward gives boundary 8. Index 11 forward, or index 0
            // backward, falls outside the GOP, so the nearest ready GOP edge is searched instead.
            var boundaryIndex = identity.FrameIndex +
                (direction < 0 ? -1 : 1);
            var boundaryGop = gop;
            SelraRo.Contracts.RecorderArchiveVideoFrameMetadata? boundary =
                boundaryIndex >= 0 &&
                    boundaryIndex < gop.Metadata.Frames.Count ?
                        gop.Metadata.Frames[boundaryIndex] : null;
            if (boundary is null)
            {
                // Takes each ready GOP's last frame going backward, or its first frame going
                // forward, and keeps those strictly beyond the current relative value. The one
                // with the smallest distance wins.
                var neighbor = _cache.Items
                    .Where(BufferedRecorderArchiveWindowTiming.IsReady)
                    .Select(item => (Gop: item,
                        Frame: direction < 0
                            ? item.Metadata.Frames[
                                item.Metadata.Frames.Count - 1]
                            : item.Metadata.Frames[0]))
                    .Select(item => (
                        item.Gop,
                        item.Frame,
                        Relative: BufferedRecorderArchiveWindowTiming
                            .RelativeClockMilliseconds(
                                item.Gop, item.Frame)!.Value))
                    .Where(item => direction < 0
                        ? item.Relative < relative
                        : item.Relative > relative)
                    .OrderBy(item => Math.Abs(item.Relative - relative))
                    .FirstOrDefault();
                if (neighbor.Gop is null) return false;
                var neighborCalendar = BufferedRecorderArchiveWindowTiming
                    .MapFrameUtc(neighbor.Gop, neighbor.Frame);
                var contiguous = direction < 0
                    ? neighbor.Frame.FrameNumber + 1 ==
                        identity.FrameNumber
                    : identity.FrameNumber + 1 == neighbor.Frame.FrameNumber;
                // A jump in frame numbers is accepted only when the option reports a recording gap
                // between the two calendar times.
                if (!contiguous && _options.IsRecordingGap?.Invoke(
                    identity.EstimatedSourceUtc, neighborCalendar) != true)
                    return false;
                boundaryGop = neighbor.Gop;
                boundary = neighbor.Frame;
            }
            var destination = BufferedRecorderArchiveWindowTiming
                .RelativeClockMilliseconds(boundaryGop, boundary)!.Value;
            _hasPlaybackCommand = true;
            // `keepCachedPictures` is true, so even without a retained native source the
            // compressed GOPs holding both pictures stay in the cache.
            NewCommandCore(
                Navigation(relative), direction < 0 ? -1 : 1, false, true,
                CanRetainNativeSource(Navigation(relative), direction), true);
            _relativeCursor = relative;
            _initialRelativeExclusive = relative;
            _initialRelativeTarget = destination;
            _paused = true;
            _parkInitialFrame = false;
            return true;
        }
    }

    /// <summary>
    /// `translated` expresses the calendar target in navigation time: cursor + (target −
    /// calendar(cursor)). It is used only when the native source is kept. If timing must reset, the
    /// cache and the painted pin are cleared, so fresh GOPs establish new timing.
    /// </summary>
    public void Seek(DateTimeOffset utc, int direction, bool? playing)
    {
        lock (_gate)
        {
            _hasPlaybackCommand = true;
            utc = Clamp(utc);
            var resetTiming = ShouldResetTiming(utc);
            var translated = _cursor.AddTicks((utc - ToCalendar(_cursor)).Ticks);
            var retainNative = !resetTiming && CanRetainNativeSource(translated, direction);
            NewCommandCore(
                retainNative ? translated : utc, direction < 0 ? -1 : 1, true,
                retainNative, retainNative);
            if (retainNative && _navigationAnchorUtc is { } anchor)
            {
                _relativeCursor = checked(
                    _navigationAnchorRelative +
                    (translated - anchor).Ticks / TimeSpan.TicksPerMillisecond);
                _relativeClockOrigin = _relativeCursor.Value;
            }
            if (resetTiming)
            {
                _cache.Clear();
                _lastPresentedTimingPin = null;
                _resetTimingAfterDrain = true;
            }
            if (playing is { } paused)
            {
                _paused = !paused;
                _parkInitialFrame = false;
            }
        }
    }

    /// <summary>
    /// Timing resets when the target is further than `MaximumReferenceDistance` minus two minutes
    /// from the provenance lower bound. On the relative clock, the same distance from the last
    /// painted calendar second also resets it.
    /// </summary>
    private bool ShouldResetTiming(DateTimeOffset calendar)
    {
        if (_timingProvenance is { } timing &&
            Math.Abs((calendar - timing.LowerUtc).Ticks) >
            (BufferedRecorderArchiveWindowTiming.MaximumReferenceDistance -
             TimeSpan.FromMinutes(2)).Ticks)
            return true;
        return UsesRelativeClock && _lastPresentedTimingPin is { } painted &&
            Math.Abs((calendar - painted.CalendarSecond).Ticks) >
            (BufferedRecorderArchiveWindowTiming.MaximumReferenceDistance -
             TimeSpan.FromMinutes(2)).Ticks;
    }

    /// <summary>
    /// Empty ranges are ignored, and the cursor is not re-clamped against the new bounds.
    /// </summary>
    public void UpdateRange(DateTimeOffset start, DateTimeOffset end)
    {
        if (end <= start) return;
        lock (_gate) { _rangeStart = start; _rangeEnd = end; }
    }

    public void Pause() { lock (_gate) PauseCore(); }

    /// <summary>
    /// The caller must hold `_gate`. Decodes are cancelled and ready frames dropped, so resuming
    /// decodes again from the re-anchored cursor.
    /// </summary>
    private void PauseCore()
    {
        _paused = true;
        _clockOrigin = _cursor;
        _clockStarted = Stopwatch.GetTimestamp();
        _relativeClockOrigin = _relativeCursor ?? 0;
        _command.Cancel(); _command.Dispose();
        _command = new(); _epoch++;
        ClearReady();
        _prepared.Clear();
        _previewProgress.Clear();
        _buffering = false;
        _waitingForSourceClock = false;
    }

    /// <summary>
    /// Does not bump the epoch. It only re-anchors the clocks, and buffers if nothing is ready.
    /// </summary>
    public void Resume()
    {
        lock (_gate)
        {
            _paused = false; _parkInitialFrame = false;
            _buffering = _ready.Count == 0;
            _clockOrigin = _cursor;
            _relativeClockOrigin = _relativeCursor ?? 0;
            _clockStarted = _lastPresented = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Each call while paused allows one more frame through both loops. When not paused it returns
    /// false and changes nothing.
    /// </summary>
    public bool Step() { lock (_gate) { if (!_paused) return false; _stepBudget++; return true; } }

    /// <summary>
    /// Keeps `utc` in [start, end): anything at or past the end becomes end minus one tick.
    /// </summary>
    private DateTimeOffset Clamp(DateTimeOffset utc) =>
        utc < _rangeStart ? _rangeStart : utc >= _rangeEnd ? _rangeEnd - TimeSpan.FromTicks(1) : utc;

    private void NewCommand(
        DateTimeOffset utc, int direction, bool debounce,
        bool preserveNavigation = false) =>
        NewCommandCore(utc, direction, debounce, preserveNavigation, false);

    /// <summary>
    /// Resets all per-command state. Without `retainNativeSource`, native timing is dropped, the
    /// source token is cancelled and, for native sessions, the cache is cleared unless
    /// `keepCachedPictures` is set. The epoch and generation always change, so stale decodes and
    /// presents are discarded.
    /// </summary>
    private void NewCommandCore(
        DateTimeOffset utc, int direction, bool debounce,
        bool preserveNavigation, bool retainNativeSource,
        bool keepCachedPictures = false)
    {
        if (!retainNativeSource)
        {
            _nativeTimingRestartUtc = null;
            _nativeRequestRange = null;
            _sourceCommand.Cancel();
            _sourceCommand.Dispose();
            _sourceCommand = new();
            if (_options.NativeSessionUri is not null && !keepCachedPictures)
                _cache.Clear();
        }
        _nativeEnd = false;
        _command.Cancel(); _command.Dispose(); _command = new();
        _epoch++; _generation = Guid.NewGuid();
        _cursor = _clockOrigin = utc; _direction = direction;
        if (!preserveNavigation)
        {
            _navigationAnchorUtc = null;
            _relativeCursor = null;
        }
        _relativeClockOrigin = _relativeCursor ?? 0;
        _initialRelativeExclusive = _initialRelativeTarget = null;
        _hasPresented = false;
        _clockStarted = Stopwatch.GetTimestamp();
        _firstFrame = true; _buffering = true;
        _stepBudget = 0;
        // `Stopwatch.Frequency / 12` ticks is about 83 ms of debounce before fetching.
        _notBeforeFetch = debounce ? Stopwatch.GetTimestamp() + Stopwatch.Frequency / 12 : 0;
        _prepared.Clear();
        _previewProgress.Clear();
        ClearReady(); _lastEmptyWindow = null;
        _waitingForSourceClock = false; _sourceClockWaitDeadline = 0;
        _sourceClockWaitTarget = null;
        _waitReasonCode = null;
        _presentationStage = "buffering";
        _chunkOffset = _chunkSelectionCount = 0;
        _lastFailureDiagnostics = null;
        _lastFetchedWindow = null; _endedNotified = false;
        _lastPresented = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Disposes every ready frame, because `_ready` owns them.
    /// </summary>
    private void ClearReady()
    { foreach (var frame in _ready) frame.Dispose(); _ready.Clear(); }

    /// <summary>
    /// Order matters. For the first frame with a wall clock, the wall time is translated into
    /// navigation time. While on the first frame, paused, or buffering outside sampled mode, the
    /// target stays at the cursor. Otherwise the wall clock is used if there is one, else the
    /// stopwatch clock. With origin 10:00:00, 2 s elapsed, rate 4 in reverse, the target is
    /// 09:59:52.
    /// </summary>
    private DateTimeOffset Target()
    {
        if (_firstFrame && _initialRelativeTarget is null &&
            _stepBudget == 0 && _options.WallClock?.Read() is { } initialWallClock)
            return UsesRelativeClock
                ? _cursor + (initialWallClock - ToCalendar(_cursor))
                : Clamp(initialWallClock);
        if (_firstFrame || _paused || (_buffering && !IsLegacySampled)) return _cursor;
        if (_options.WallClock?.Read() is { } wallClock)
            return UsesRelativeClock
                ? _cursor + (wallClock - ToCalendar(_cursor))
                : Clamp(wallClock);
        var monotonic = _clockOrigin + TimeSpan.FromSeconds(
            Stopwatch.GetElapsedTime(_clockStarted).TotalSeconds * _rate * _direction);
        // An anchored navigation time is left unclamped, because it need not fall inside the
        // calendar range.
        return UsesRelativeClock && _navigationAnchorUtc is not null
            ? monotonic : Clamp(monotonic);
    }

    /// <summary>
    /// Maps relative milliseconds to navigation time from the anchor. With the anchor at 10:00:00
    /// and 5000 ms, a value of 5040 gives 10:00:00.040. Overflow throws because of `checked`.
    /// </summary>
    private DateTimeOffset Navigation(long relative)
    {
        if (_navigationAnchorUtc is not { } anchor)
            throw new BufferedRecorderArchiveUnsupportedSourceTimingException(
                "missing_navigation_anchor");
        return anchor.AddTicks(
            checked((relative - _navigationAnchorRelative) *
                    TimeSpan.TicksPerMillisecond));
    }

    private DateTimeOffset FramePosition(DecodedVideoFrame frame) =>
        UsesRelativeClock
            ? frame.ArchiveNavigationUtc ?? throw
                new BufferedRecorderArchiveUnsupportedSourceTimingException(
                    "missing_navigation_timestamp")
            : frame.SourceUtc!.Value;

    private DateTimeOffset GopPosition(
        SelraRo.Contracts.RecorderArchiveGop gop,
        SelraRo.Contracts.RecorderArchiveVideoFrameMetadata frame) =>
        UsesRelativeClock && _navigationAnchorUtc is not null
            ? Navigation(BufferedRecorderArchiveWindowTiming
                .RelativeClockMilliseconds(gop, frame)!.Value)
            : BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, frame);

    /// <summary>
    /// Set once, from the first frame of the first GOP selected, and kept until a command that does
    /// not preserve navigation clears it.
    /// </summary>
    private void EnsureNavigationAnchor(
        SelraRo.Contracts.RecorderArchiveGop gop)
    {
        if (!UsesRelativeClock || _navigationAnchorUtc is not null) return;
        var first = gop.Metadata.Frames[0];
        _navigationAnchorUtc = BufferedRecorderArchiveWindowTiming
            .MapFrameUtc(gop, first);
        _navigationAnchorRelative = BufferedRecorderArchiveWindowTiming
            .RelativeClockMilliseconds(gop, first)!.Value;
    }

    /// <summary>
    /// Converts navigation time to calendar time through the nearest known label: the last painted
    /// pin plus the first and last frames of each ready GOP. The label whose reprojection lies
    /// closest to `navigation` supplies the offset. If label 12:00:05 reprojects to 10:00:03,
    /// navigation 10:00:04 maps to 12:00:06. Ties keep the first label found.
    /// </summary>
    private DateTimeOffset ToCalendar(DateTimeOffset navigation)
    {
        if (!UsesRelativeClock || _navigationAnchorUtc is null) return navigation;
        DateTimeOffset? nearestLabel = null, nearestNavigation = null;
        long distance = long.MaxValue;
        void Consider(DateTimeOffset label, long? relative)
        {
            if (relative is not { } value) return;
            var reprojection = Navigation(value);
            var measured = Math.Abs((reprojection - navigation).Ticks);
            if (measured >= distance) return;
            distance = measured;
            nearestLabel = label;
            nearestNavigation = reprojection;
        }
        if (_lastPresentedTimingPin is { } painted)
            Consider(painted.SourceUtc, painted.RelativeClockMilliseconds);
        foreach (var item in _cache.Items.Where(
            BufferedRecorderArchiveWindowTiming.IsReady))
            foreach (var frame in new[]
            {
                item.Metadata.Frames[0],
                item.Metadata.Frames[^1]
            })
                Consider(
                    BufferedRecorderArchiveWindowTiming.MapFrameUtc(item, frame),
                    BufferedRecorderArchiveWindowTiming
                        .RelativeClockMilliseconds(item, frame));
        return nearestLabel is { } initialMatch
            ? initialMatch.AddTicks((navigation - nearestNavigation!.Value).Ticks)
            : navigation;
    }

    /// <summary>
    /// Moves with the stopwatch only while playing and not buffering, or while sampled; otherwise
    /// it stays at the cursor. With origin 5000 ms, 1.5 s elapsed, rate 2 forward, the target is
    /// 8000 ms.
    /// </summary>
    private double? RelativeTarget() =>
        UsesRelativeClock && _relativeCursor is { } relativeCursor
            ? (!_firstFrame && !_paused && (!_buffering || IsLegacySampled)
                ? _relativeClockOrigin +
                    Stopwatch.GetElapsedTime(_clockStarted).TotalMilliseconds *
                    _rate * _direction
                : relativeCursor)
            : null;

    /// <summary>
    /// Identifies a GOP across cache snapshots by its start second, its first frame number and its
    /// payload length.
    /// </summary>
    private static string Key(SelraRo.Contracts.RecorderArchiveGop gop) =>
        $"{gop.Metadata.SourceStartUtcSecond.UtcTicks}:{gop.Metadata.Frames[0].FrameNumber}:{gop.Payload.Length}";

    /// <summary>
    /// Calendar-protocol playback at 8× or faster: the present loop shows the due frame closest to
    /// the target and drops the others.
    /// </summary>
    private bool IsLegacySampled => !UsesRelativeClock && _rate >= 8;
    /// <summary>
    /// Invokes the callback only when the code changes, with the code and a localized label.
    /// Unknown codes get the preparing-window label.
    /// </summary>
    private void SetState(string state) { if (_status == state) return; _status = state; _state(state, state switch
    { "sampled" => "Архив устройства · выборочная перемотка", "playing" => "Архив устройства · буферизированное воспроизведение", "paused" => "Архив устройства · пауза", "ended" => "Конец доступного архива", "waiting_source_clock" => "Ожидание следующего кадра по времени записи…", "waiting_wall_clock" => "Ожидание общего времени архива…", _ => "Подготовка окна архива…" }); }

    /// <summary>
    /// Starts the fetch, decode and present loops. The first loop to finish ends the run, and a
    /// fault is recorded unless the run was already cancelled. The other loops are then cancelled
    /// and awaited with their exceptions ignored. Buffers are released and the original failure is
    /// rethrown with its stack.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        lock (_gate) _running = true;
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        var tasks = new[] { FetchLoop(source.Token), DecodeLoop(source.Token), PresentLoop(source.Token) };
        Exception? failure = null;
        try { await (await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false); }
        catch (Exception failed)
        {
            if (!source.IsCancellationRequested) CaptureFailure(failed);
            failure = failed;
        }
        source.Cancel();
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        lock (_gate)
        {
            _running = false;
            ClearReady();
            _cache.Dispose(); _prepared.Clear(); _previewProgress.Clear();
            _sourceSeams.Clear();
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private async Task DecodeLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            PreviewProgress? progress = null;
            var selectionOffset = 0;
            SelraRo.Contracts.RecorderArchiveGop? selected;
            CancellationToken cancellation;
            long epoch;
            (DateTimeOffset Start, DateTimeOffset End)? preparedCoverage;
            (DateTimeOffset Before, DateTimeOffset After, DateTimeOffset Recording)? preparedGap;
            int? exactStepIndex;
            int requestWidth, requestHeight;
            int fps, direction;
            double rate;
            bool initialFrame;
            // Everything the decode needs is copied under the lock, so one pass works from
            // consistent values even if a command arrives during the decode.
            lock (_gate)
            {
                epoch = _epoch;
                cancellation = _command.Token;
                requestWidth = _width;
                requestHeight = _height;
                fps = _fps;
                rate = _rate;
                initialFrame = _firstFrame;
                direction = _direction;
                var current = Target();
                var items = _cache.Items.Where(BufferedRecorderArchiveWindowTiming.IsReady).ToArray();
                var retainedKeys = items.Select(Key).ToHashSet(StringComparer.Ordinal);
                // Forgets progress for GOPs the cache has evicted, so a re-fetched GOP is decoded
                // again.
                _prepared.RemoveWhere(key => !retainedKeys.Contains(key));
                foreach (var key in _previewProgress.Keys.Where(key =>
                    !retainedKeys.Contains(key)).ToArray())
                    _previewProgress.Remove(key);
                var coverage = ContiguousCoverage(items, _cursor);
                // On the first frame, candidates come from `IsInitialCandidate`. In sampled mode,
                // any GOP starting at or beyond the cursor qualifies. Otherwise a GOP must extend
                // past the cursor in play direction and either lie inside the contiguous coverage
                // around the cursor, follow an observed seam, or sit across a known recording gap.
                // This keeps decoding from jumping over unproven holes.
                var candidates = items.Where(gop => !_prepared.Contains(Key(gop)) && (_firstFrame
                    ? IsInitialCandidate(gop, current)
                    : IsLegacySampled
                        ? (_direction > 0
                            ? GopPosition(gop, gop.Metadata.Frames[0]) >= _cursor
                            : GopPosition(gop, gop.Metadata.Frames[0]) <= _cursor)
                        : (_direction > 0
                            ? SourceBounds(gop).End >= _cursor : SourceBounds(gop).Start <= _cursor) &&
                          (coverage is { } covered &&
                           SourceBounds(gop).Start >= covered.Start &&
                           SourceBounds(gop).End <= covered.End ||
                           IsObservedSourceSeam(gop) ||
                           IsKnownRecordingGap(_cursor, _direction > 0
                               ? GopPosition(gop, gop.Metadata.Frames[0])
                               : GopPosition(gop, gop.Metadata.Frames[^1])))));
                // For the first relative frame, pick the GOP nearest the target. In sampled mode,
                // pick the GOP whose first frame is closest to the target. Otherwise pick the
                // earliest GOP going forward or the latest going backward.
                selected = UsesRelativeClock && _firstFrame
                    ? candidates.OrderBy(gop => InitialCandidateDistance(gop, current)).FirstOrDefault()
                    : IsLegacySampled ? candidates.OrderBy(gop => Math.Abs((GopPosition(gop, gop.Metadata.Frames[0]) - current).Ticks)).FirstOrDefault()
                : _direction > 0 ? candidates.OrderBy(gop => SourceBounds(gop).Start).FirstOrDefault()
                : candidates.OrderByDescending(gop => SourceBounds(gop).End).FirstOrDefault();
                if (selected is not null) EnsureNavigationAnchor(selected);
                // Coverage and gap proof are stamped onto every frame of this GOP, so the present
                // loop can later tell whether a jump was proven.
                preparedCoverage = selected is null ? null : ContiguousCoverage(items,
                    GopPosition(selected, selected.Metadata.Frames[0]));
                preparedGap = selected is not null && !initialFrame
                    ? RecordingGapProof(selected) : null;
                // Back-pressure: nothing is decoded while presentation is disabled, past 60% of
                // the decoded budget (calendar mode or reverse), while paused with no step
                // pending, or with more than 4096 relative frames ready. With a 512 MiB limit, the
                // 60% cut-off is about 307 MiB.
                if (!_presentationEnabled || (!UsesRelativeClock || direction < 0) && _budget.Used > _budget.Limit * .6
                    || (_paused && !_firstFrame && _stepBudget == 0)
                    || (UsesRelativeClock && _ready.Count > 4096))
                    selected = null;
                var exact = initialFrame && selected is not null && _initialRelativeTarget is { } initialRelative
                    ? initialRelative : (long?)null;
                // For an exact step, the GOP was chosen because some frame carries the target
                // relative value, so `First` finds it.
                exactStepIndex = exact is null ? null : selected!.Metadata.Frames.Select((frame, index) => (frame, index))
                    .First(item => BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(selected, item.frame) == exact).index;
                if (selected is not null && UsesRelativeClock && exactStepIndex is null)
                {
                    // In reverse, decoding pauses once the ready count reaches the policy's low
                    // watermark.
                    if (direction < 0 && _ready.Count >=
                        _bufferPolicy.ReadyLowWatermark(_budget.Limit))
                    {
                        _decodeStage = "ready_backpressure";
                        selected = null;
                    }
                    else
                    {
                    var retentionKey = Key(selected);
                    // The thinned index list is computed once per GOP per command, and later
                    // passes continue from its `Offset`.
                    if (!_previewProgress.TryGetValue(retentionKey, out progress))
                        _previewProgress[retentionKey] = progress =
                            new(SelectPreviewFrameIndices(selected));
                    if (progress.Offset >= progress.Indices.Length)
                    { _prepared.Add(retentionKey); selected = null; }
                    else
                    {
                        selectionOffset = progress.Offset;
                        _chunkOffset = selectionOffset;
                        _chunkSelectionCount = progress.Indices.Length;
                    }
                    }
                }
            }
            // Nothing to decode, so poll again in 20 ms.
            if (selected is null) { await Task.Delay(20, token).ConfigureAwait(false); continue; }
            // Linked to the command token, so any command aborts the current decode.
            var decode = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            try
            {
                IReadOnlyList<DecodedVideoFrame>? frames = null;
                var chunkConsumed = 0;
                var decoderPermit = false;
                var decodeStarted = Stopwatch.GetTimestamp();
                try
                {
                    lock (_gate) _decodeStage = "slot_wait";
                    await DecodeSlots.WaitAsync(decode.Token).ConfigureAwait(false);
                    decoderPermit = true;
                    lock (_gate) { _decodeStage = "decode_chunk"; _decodeChunkPasses++; }
                    // Forward relative decoding hands each frame to this callback as it is
                    // produced. The callback throws cancellation if the command changed or
                    // presentation was disabled. It stamps timing, coverage and identity, inserts
                    // the frame in sorted order and advances the offset. Decode speed is measured
                    // only on the first frame of a pass.
                    if (progress is not null && direction > 0)
                    {
                        await Task.Run(() => BufferedRecorderArchiveGopDecoder.DecodeForward(
                            selected, _budget, progress.Indices, selectionOffset,
                            requestWidth, requestHeight, _options.MaximumPresentationWidth,
                            decode.Token, frame =>
                            {
                                lock (_gate)
                                {
                                    decode.Token.ThrowIfCancellationRequested();
                                    if (epoch != _epoch || !_presentationEnabled)
                                        throw new OperationCanceledException(decode.Token);
                                    frame.ArchiveNavigationUtc = Navigation(
                                        RequiredRelativeClock(frame));
                                    frame.BufferedArchiveSourceCoverage = preparedCoverage;
                                    frame.BufferedArchiveRecordingGap = preparedGap;
                                    frame.ArchiveIdentity = IdentifyFrame(
                                        selected, frame, _sourceEpoch);
                                    frame.SourceUtcUncertaintyRadiusMilliseconds = 1000;
                                    if (progress.Offset == selectionOffset)
                                        _bufferPolicy.ObserveDecode(
                                            Stopwatch.GetElapsedTime(
                                                decodeStarted).TotalSeconds,
                                            frame.BufferSize);
                                    _ready.Add(frame);
                                    _ready.Sort((a, b) => RequiredRelativeClock(a)
                                        .CompareTo(RequiredRelativeClock(b)));
                                    progress.Offset++;
                                    _chunkOffset = progress.Offset;
                                    if (progress.Offset == progress.Indices.Length)
                                        _prepared.Add(Key(selected));
                                }
                            }, _decoded, _preparedFrame), decode.Token).ConfigureAwait(false);
                        // Skips the batch path below. The `finally` blocks still release the slot
                        // and dispose the linked source.
                        continue;
                    }
                    if (progress is not null)
                    {
                        // Reverse relative decoding works in chunks. A chunk reports how many
                        // selected indices it consumed, and the offset advances by that count.
                        var chunk = await Task.Run(() =>
                        BufferedRecorderArchiveGopDecoder.DecodePreviewChunk(
                            selected, _budget, progress.Indices, selectionOffset,
                            requestWidth, requestHeight, _options.MaximumPresentationWidth,
                            decode.Token, _decoded, _preparedFrame), decode.Token).ConfigureAwait(false);
                        frames = chunk.Frames;
                        chunkConsumed = chunk.ConsumedSelectionCount;
                    }
                    else frames = await Task.Run(() => exactStepIndex is { } exactStep
                        ? BufferedRecorderArchiveGopDecoder.DecodeExactPreviewFrame(
                            selected, _budget, exactStep, requestWidth,
                            requestHeight, _options.MaximumPresentationWidth,
                            decode.Token, _decoded, _preparedFrame)
                        : BufferedRecorderArchiveGopDecoder.Decode(
                            selected, _budget, requestWidth, requestHeight, _options.MaximumPresentationWidth,
                            fps, initialFrame ? 1 : rate, decode.Token, _decoded, _preparedFrame), decode.Token).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // A stale or disabled result leaves `frames` set, so `finally` disposes
                        // it.
                        if (epoch != _epoch || !_presentationEnabled) continue;
                        if (frames.Count > 0)
                            _bufferPolicy.ObserveDecode(
                                Stopwatch.GetElapsedTime(decodeStarted).TotalSeconds,
                                frames.Max(frame => frame.BufferSize));
                        var key = Key(selected);
                        // Progress is recorded only if the GOP is still cached; its frames are
                        // queued either way.
                        if (_cache.Items.Any(item => Key(item) == key))
                        {
                            if (progress is not null)
                            {
                                // A chunk must consume between one index and all remaining
                                // indices. Any other count would leave `Offset` out of step with
                                // the selection.
                                if (chunkConsumed <= 0 ||
                                    chunkConsumed > progress.Indices.Length - selectionOffset)
                                    throw new InvalidDataException(
                                        "Recorder preview chunk did not consume its selected source prefix.");
                                progress.Offset = checked(selectionOffset + chunkConsumed);
                                _chunkOffset = progress.Offset;
                                if (progress.Offset == progress.Indices.Length)
                                    _prepared.Add(key);
                            }
                            else
                                _prepared.Add(key);
                        }
                        foreach (var frame in frames)
                        {
                            if (UsesRelativeClock)
                                frame.ArchiveNavigationUtc = Navigation(
                                    RequiredRelativeClock(frame));
                            frame.BufferedArchiveSourceCoverage = preparedCoverage;
                            frame.BufferedArchiveRecordingGap = preparedGap;
                            frame.ArchiveIdentity = IdentifyFrame(
                                selected, frame, _sourceEpoch);
                            frame.SourceUtcUncertaintyRadiusMilliseconds =
                                UsesRelativeClock ? 1000 : null;
                        }
                        _ready.AddRange(frames);
                        // `_ready` now owns the frames; clearing the local keeps `finally` from
                        // disposing them.
                        frames = null;
                        _ready.Sort((a, b) => UsesRelativeClock
                            ? RequiredRelativeClock(a).CompareTo(RequiredRelativeClock(b))
                            : Nullable.Compare(a.SourceUtc, b.SourceUtc));
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || cancellation.IsCancellationRequested) { }
                catch (Exception) when (token.IsCancellationRequested || cancellation.IsCancellationRequested) { }
                catch (BufferedRecorderArchiveBudgetUnavailableException)
                {
                    lock (_gate) _decodeStage = "budget_wait";
                    await Task.Delay(60, token).ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    CaptureFailure(failure);
                    throw;
                }
                finally
                {
                    if (frames is not null) foreach (var frame in frames) frame.Dispose();
                    if (decoderPermit) DecodeSlots.Release();
                    lock (_gate) if (_decodeStage != "budget_wait") _decodeStage = "idle";
                }
            }
            finally { decode.Dispose(); }
        }
    }

    /// <summary>
    /// Thins the GOP to at most one frame per `1000 × rate / fps` ms of relative clock. At rate 4
    /// and 25 fps that is 160 ms, so 40 ms frames keep every fourth one. Later GOPs keep only
    /// frames strictly beyond the cursor and the exclusion. The first GOP starts at the first frame
    /// at or beyond the cursor, or at the nearest frame within tolerance, then continues with
    /// thinned frames.
    /// </summary>
    private int[] SelectPreviewFrameIndices(SelraRo.Contracts.RecorderArchiveGop gop)
    {
        var sourceLimit = Math.Max(1, 1000.0 * _rate / Math.Max(1, _fps));
        var all = new List<int>();
        long? accepted = null;
        for (var index = 0; index < gop.Metadata.Frames.Count; index += 1)
        {
            var relativeClock =
                BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(
                    gop, gop.Metadata.Frames[index])!.Value;
            if (accepted is null || relativeClock - accepted.Value >= sourceLimit)
            {
                all.Add(index);
                accepted = relativeClock;
            }
        }
        IEnumerable<int> forwardOriented = _direction > 0 ? all : all.AsEnumerable().Reverse();
        bool Accepts(int index, bool inclusive)
        {
            var frame = gop.Metadata.Frames[index];
            var relative = BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(gop, frame)!.Value;
            // A frame on or behind the excluded relative value in play direction is rejected, even
            // if it is beyond the cursor.
            if (_initialRelativeExclusive is { } exclusiveRelative &&
                (_direction > 0 ? relative <= exclusiveRelative : relative >= exclusiveRelative)) return false;
            var position = GopPosition(gop, frame);
            return inclusive
                ? (_direction > 0 ? position >= _cursor : position <= _cursor)
                : (_direction > 0 ? position > _cursor : position < _cursor);
        }
        if (!_firstFrame)
            return forwardOriented.Where(index => Accepts(index, false)).ToArray();
        var checkpoints = Enumerable.Range(0, gop.Metadata.Frames.Count);
        if (_direction < 0) checkpoints = checkpoints.Reverse();
        var inclusiveCheckpoint = checkpoints.Where(index => Accepts(index, true))
            .Select(index => (int?)index).FirstOrDefault();
        if (inclusiveCheckpoint is null)
        {
            var nearest = checkpoints
                .OrderBy(index => (GopPosition(gop, gop.Metadata.Frames[index]) - _cursor).Duration()).First();
            if ((GopPosition(gop, gop.Metadata.Frames[nearest]) - _cursor).Duration() <= InitialFrameTolerance)
                inclusiveCheckpoint = nearest;
        }
        if (inclusiveCheckpoint is not { } first) return [];
        // The starting frame is always kept even if thinning dropped it, followed by the thinned
        // frames beyond it in play direction.
        return [first, .. forwardOriented.Where(index => _direction > 0 ? index > first : index < first)];
    }

    /// <summary>
    /// Polls every 5 ms under the lock. It drops frames already passed, chooses a candidate,
    /// decides whether the candidate is due and presents it. If it is not due, it waits on the wall
    /// clock, waits on the source clock or falls back to buffering. With nothing ready it decides
    /// whether playback has ended. Going too long without presenting throws `TimeoutException`.
    /// </summary>
    private async Task PresentLoop(CancellationToken token)
    {
        var elapsedSeconds = Stopwatch.StartNew(); var presentedThisSecond = 0;
        while (!token.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                var next = Target();
                var relativeNext = RelativeTarget();
                var wallNext = _options.WallClock?.Read();
                if (_presentationEnabled && (!_paused || _firstFrame || _stepBudget > 0))
                {
                // After the first frame, frames at or behind the cursor are discarded, as are
                // frames whose number is not newer than the painted one.
                foreach (var stale in _firstFrame ? Array.Empty<DecodedVideoFrame>() : _ready.Where(frame => (_direction > 0
                    ? FramePosition(frame) <= _cursor : FramePosition(frame) >= _cursor) ||
                        !IsNewSourceIdentity(frame)).ToArray())
                { _ready.Remove(stale); stale.Dispose(); }
                var first = _direction > 0 ? _ready.FirstOrDefault() : _ready.LastOrDefault();
                if (_firstFrame)
                {
                    // The first frame must match the exact step target or lie within tolerance of
                    // the cursor, and must respect the exclusion. A frame on the play side of the
                    // cursor is preferred, then the nearest overall.
                    var initialCandidates = _ready.Where(frame =>
                        (_initialRelativeTarget is { } exact
                            ? RequiredRelativeClock(frame) == exact
                            : (FramePosition(frame) - _cursor).Duration() <= InitialFrameTolerance) &&
                        (_initialRelativeExclusive is not { } exclusive || (_direction > 0
                            ? RequiredRelativeClock(frame) > exclusive
                            : RequiredRelativeClock(frame) < exclusive))).ToArray();
                    first = initialCandidates
                        .Where(frame => _direction > 0 ? FramePosition(frame) >= _cursor : FramePosition(frame) <= _cursor)
                        .OrderBy(frame => Math.Abs((FramePosition(frame) - _cursor).Ticks)).FirstOrDefault()
                        ?? initialCandidates.OrderBy(frame => Math.Abs((FramePosition(frame) - _cursor).Ticks)).FirstOrDefault();
                    // Against a shared wall clock, frames more than 0.5 s behind it are dropped
                    // and only a frame within 1 s of it may start. If none exists, `first` is null
                    // and the loop waits.
                    if (wallNext is { } initialWall &&
                        _initialRelativeTarget is null && _stepBudget == 0)
                    {
                        foreach (var stale in _ready.Where(frame =>
                            (initialWall - FrameCalendar(frame)).TotalSeconds *
                             _direction > .5).ToArray())
                        { _ready.Remove(stale); stale.Dispose(); }
                        first = _ready.Where(frame =>
                            Math.Abs((FrameCalendar(frame) -
                                      initialWall).TotalSeconds) <= 1)
                            .OrderBy(frame => Math.Abs((FrameCalendar(frame) -
                                                        initialWall).Ticks))
                            .FirstOrDefault();
                    }
                }
                // In native high-speed mode, the relative target can run ahead of the next ready
                // frame by more than rate × 100 ms, such as 1600 ms at 16×. The clock is then
                // re-anchored at the cursor, so playback continues from that frame instead of
                // judging the whole backlog late.
                if (wallNext is null && first is not null && !_firstFrame && _rate >= 8 &&
                    CanUseNativeSession && relativeNext is { } relativeNow &&
                    _relativeCursor is { } retainedRelativeCursor &&
                    (RequiredRelativeClock(first) - retainedRelativeCursor) * _direction > 0 &&
                    (relativeNow - RequiredRelativeClock(first)) * _direction > _rate * 100)
                {
                    _clockOrigin = _cursor;
                    _relativeClockOrigin = retainedRelativeCursor;
                    _clockStarted = Stopwatch.GetTimestamp();
                    next = _cursor;
                    relativeNext = retainedRelativeCursor;
                }
                // In sampled or wall-clock mode, only the due frame closest to the target is kept,
                // and every other due frame is disposed.
                if ((_rate >= 8 || wallNext is not null) && !_firstFrame && _stepBudget == 0)
                {
                    var dueFrames = _ready.Where(frame => IsDue(frame, next, relativeNext)).ToArray();
                    first = dueFrames.OrderBy(frame => wallNext is { } wall
                        ? Math.Abs((FrameCalendar(frame) - wall).TotalMilliseconds)
                        : relativeNext is { } relative
                            ? Math.Abs(RequiredRelativeClock(frame) - relative)
                            : Math.Abs((FramePosition(frame) - next).TotalMilliseconds))
                        .FirstOrDefault() ?? first;
                    foreach (var stale in dueFrames.Where(frame => !ReferenceEquals(frame, first)))
                    { _ready.Remove(stale); stale.Dispose(); }
                }
                if (first is not null)
                {
                    var requestedCalendar = FramePosition(first);
                    // A jump of more than 1 s counts as a recording boundary only when a gap is
                    // proven, either now or when the frame was decoded.
                    var boundarySignalled = !_firstFrame && !IsLegacySampled &&
                        Math.Abs((requestedCalendar - _cursor).TotalSeconds) > 1;
                    var recordingBoundary = boundarySignalled &&
                        (IsKnownRecordingGap(_cursor, requestedCalendar) ||
                         IsPreparedRecordingGap(first));
                    var coverage = first.BufferedArchiveSourceCoverage;
                    // A frame is trusted only if it falls in its own stamped coverage. On the
                    // relative clock it also needs the cursor in that coverage, a consecutive
                    // frame number, or an observed seam.
                    var known = coverage is not null &&
                        requestedCalendar >= coverage.Value.Start &&
                        requestedCalendar < coverage.Value.End &&
                        (!UsesRelativeClock ||
                         (_cursor >= coverage.Value.Start &&
                          _cursor < coverage.Value.End) ||
                         IsConsecutiveSourceIdentity(first) ||
                         IsObservedSourceSeam(first));
                    // Leaving buffering re-anchors the clock at the cursor, so the wait while
                    // buffering does not make the next frame look late.
                    if (!_firstFrame && !IsLegacySampled && _buffering &&
                        known && !recordingBoundary)
                    {
                        _clockOrigin = _cursor;
                        _relativeClockOrigin = _relativeCursor ?? 0;
                        _clockStarted = Stopwatch.GetTimestamp();
                        _buffering = false;
                        next = _cursor;
                        relativeNext =
                            _relativeCursor is { } recoveredRelativeCursor ?
                                recoveredRelativeCursor : null;
                    }
                    var due = _firstFrame || _stepBudget > 0 ||
                        recordingBoundary ||
                        ((IsLegacySampled || known) &&
                         IsDue(first, next, relativeNext));
                    var holdInitialWall = _firstFrame &&
                        wallNext is { } initialWallCheck &&
                        _options.IsKnownEmptyAt?.Invoke(initialWallCheck) == true;
                    // With a shared wall clock, a frame ahead of it is held back, as is a first
                    // frame whose wall time the recording reports as empty.
                    var clockExhausted = _stepBudget == 0 &&
                        (holdInitialWall ||
                         (wallNext is { } wallNow &&
                          !_firstFrame &&
                          !CalendarFrameDue(
                              FrameCalendar(first), wallNow, _direction)));
                    if (clockExhausted)
                        due = false;
                    if (due)
                    {
                        _ready.Remove(first);
                        var reanchor = _firstFrame ||
                            ((_buffering || recordingBoundary) && !IsLegacySampled);
                        _cursor = requestedCalendar;
                        _buffering = false;
                        _waitingForSourceClock = false;
                        _sourceClockWaitTarget = null;
                        _waitReasonCode = null;
                        _presentationStage = "present";
                        if (UsesRelativeClock)
                            _relativeCursor = RequiredRelativeClock(first);
                        // In sampled mode the cache is told the clock target rather than the
                        // painted position.
                        _cache.UpdateCursor(ToCalendar(IsLegacySampled ? next : _cursor));
                        if (reanchor)
                        {
                            _clockOrigin = requestedCalendar;
                            _relativeClockOrigin = _relativeCursor ?? 0;
                            _clockStarted = Stopwatch.GetTimestamp();
                        }
                        first.ArchiveGeneration = _generation;
                        // Signed offset from the initial cursor, measured along the initial
                        // direction: starting at 10:00:00 in reverse, a frame at 09:59:50 gives
                        // +10 s.
                        first.Position = TimeSpan.FromTicks(
                            (requestedCalendar - _options.InitialCursorUtc).Ticks *
                            (_options.InitialDirection < 0 ? -1 : 1));
                        var publishedEpoch = _epoch;
                        _lastPresentedTimingPin = first.BufferedArchiveTimingPin;
                        _hasPresented = true;
                        // The callback runs under the lock and may issue a command. If the epoch
                        // changed, that command has already reset state, so the bookkeeping below
                        // is skipped.
                        _frame(first);
                        presentedThisSecond++;
                        _lastPresented = Stopwatch.GetTimestamp();
                        if (publishedEpoch != _epoch) continue;
                        if (_stepBudget > 0) _stepBudget--;
                        _initialRelativeTarget = _initialRelativeExclusive = null;
                        if (_parkInitialFrame && _firstFrame)
                        {
                            _parkInitialFrame = false;
                            _paused = true;
                        }
                        // While paused with no steps left, `PauseCore` drops remaining ready
                        // frames and re-anchors the clock on the frame just shown.
                        if (_paused && _stepBudget == 0) PauseCore();
                        _firstFrame = false;
                        SetState(_paused ? "paused" : IsLegacySampled ? "sampled" : "playing");
                        // Reports presented frames per second of real time, about once a second.
                        if (elapsedSeconds.Elapsed.TotalSeconds >= 1)
                        {
                            _telemetry(new("RECORDER GOP", 0, presentedThisSecond / elapsedSeconds.Elapsed.TotalSeconds, first.Width, first.Height));
                            elapsedSeconds.Restart(); presentedThisSecond = 0;
                        }
                    }
                    else if (clockExhausted &&
                             (known || recordingBoundary || holdInitialWall))
                    {
                        _waitingForSourceClock = true;
                        // The deadline is reset only while the wall clock is fresh. Otherwise the
                        // previous deadline keeps counting.
                        if (_options.WallClock!.IsFresh)
                            _sourceClockWaitDeadline = Stopwatch.GetTimestamp() +
                                (long)((_options.FetchTimeout.TotalSeconds + 5) *
                                       Stopwatch.Frequency);
                        _buffering = false;
                        _presentationStage = "wait_wall_clock";
                        _waitReasonCode = recordingBoundary
                            ? "shared_recording_gap" : "shared_calendar";
                        SetState("waiting_wall_clock");
                    }
                    else if (CanWaitForSourceClock(
                        first, known, recordingBoundary, next, relativeNext))
                        BeginSourceClockWait(first, relativeNext!.Value);
                    else if ((IsLegacySampled || !known) &&
                             Stopwatch.GetElapsedTime(_lastPresented) >=
                                 TimeSpan.FromMilliseconds(750))
                    {
                        _waitingForSourceClock = false;
                        _sourceClockWaitTarget = null;
                        _presentationStage = "buffering";
                        _waitReasonCode = "unknown_coverage";
                        _buffering = true;
                        SetState("buffering");
                    }
                }
                else
                {
                    TryPlanWindowRecordingBoundary();
                    var paintedCalendar = !UsesRelativeClock
                        ? _cursor
                        : _lastPresentedTimingPin is { } windowEndpoint
                            ? windowEndpoint.SourceUtc
                            : ToCalendar(_cursor);
                    // Ends when the native source has ended, or when the painted calendar time is
                    // within 1 s of the range edge in play direction.
                    var drained = _nativeEnd || (_direction > 0
                        ? paintedCalendar >= _rangeEnd.AddSeconds(-1)
                        : paintedCalendar <= _rangeStart.AddSeconds(1));
                    // An undecoded ready GOP that still holds pictures beyond the painted one
                    // means the window is not drained.
                    if (UsesRelativeClock && _relativeCursor is { } relativeCursor &&
                        _lastPresentedTimingPin is { } windowPainted &&
                        _cache.Items.Any(gop => BufferedRecorderArchiveWindowTiming.IsReady(gop) &&
                            !_prepared.Contains(Key(gop)) &&
                            HasDirectionalPicture(
                                gop, relativeCursor, windowPainted.FrameNumber)))
                        drained = false;
                    if (!drained || _firstFrame || !WaitForNativeRecordingBoundary())
                    {
                        UpdateReadyEmptyWait();
                        if (drained && !_firstFrame)
                        {
                            // A planned restart or a limited native range continues with a new
                            // command. Otherwise playback pauses as ended and notifies only once.
                            if (TryContinueNativeRange()) continue;
                            _paused = true; _buffering = false;
                            SetState("ended");
                            if (!_endedNotified) { _endedNotified = true; _ended(); }
                            continue;
                        }
                    }
                    if (IsPresentationOverdue())
                        throw new TimeoutException(
                            "Recorder archive window did not produce a presentable frame within its bounded deadline.");
                }
                }
                // Checked on every pass while presentation is expected, including passes that just
                // presented.
                if (_presentationEnabled && (!_paused || _firstFrame || _stepBudget > 0) && IsPresentationOverdue())
                    throw new TimeoutException("Recorder archive did not present a frame within its bounded deadline.");
            }
            await Task.Delay(5, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps the playing state when a validated cached chunk is still waiting to be decoded.
    /// Otherwise marks buffering. The visible state changes only on the first frame or after 750 ms
    /// without a present.
    /// </summary>
    private void UpdateReadyEmptyWait()
    {
        _waitingForSourceClock = false;
        _sourceClockWaitTarget = null;
        if (CanPreserveCachedChunkPacing())
        {
            _presentationStage = "cached_chunk_wait";
            _waitReasonCode = "validated_cached_chunk";
        }
        else
        {
            _presentationStage = "buffering";
            _waitReasonCode = "ready_empty";
            _buffering = true;
        }
        if (_firstFrame || Stopwatch.GetElapsedTime(_lastPresented) >= TimeSpan.FromMilliseconds(750))
            SetState("buffering");
    }

    /// <summary>
    /// Runs only in windowed relative mode once everything has been shown. It looks for the next
    /// recording beyond the painted second that needs a timing reset and sits across a proven gap.
    /// If found, it records the restart time, marks the source ended and cancels decodes. The
    /// present loop then reaches `TryContinueNativeRange`, which restarts there.
    /// </summary>
    private bool TryPlanWindowRecordingBoundary()
    {
        if (CanUseNativeSession || !UsesRelativeClock || _firstFrame || _nativeEnd ||
            _ready.Count != 0 || _relativeCursor is not { } relative ||
            _lastPresentedTimingPin is not { } painted) return false;
        if (_cache.Items.Any(gop => BufferedRecorderArchiveWindowTiming.IsReady(gop) &&
            !_prepared.Contains(Key(gop)) &&
            HasDirectionalPicture(gop, relative, painted.FrameNumber)))
            return false;
        var next = _options.FindNearestRecord?.Invoke(
            painted.SourceUtc.AddSeconds(_direction), _direction);
        if (next is not { } recording ||
            (recording - painted.SourceUtc).Ticks * _direction <= 0 ||
            recording < _rangeStart || recording >= _rangeEnd ||
            !ShouldResetTiming(recording)) return false;
        // Translates the recording's calendar time into navigation time relative to the cursor
        // before testing the gap.
        var navigation = _cursor + (recording - ToCalendar(_cursor));
        if (!IsKnownRecordingGap(_cursor, navigation)) return false;
        _nativeTimingRestartUtc = recording;
        _nativeEnd = true;
        _command.Cancel();
        return true;
    }

    /// <summary>
    /// True only while playing steadily on the relative clock within 750 ms of the last present,
    /// with the cursor on the painted pin. An undecoded ready GOP inside the contiguous coverage
    /// must also still hold pictures beyond it.
    /// </summary>
    private bool CanPreserveCachedChunkPacing()
    {
        if (!UsesRelativeClock || _firstFrame || _paused || _buffering ||
            Stopwatch.GetElapsedTime(_lastPresented) >= TimeSpan.FromMilliseconds(750) ||
            _relativeCursor is not { } relative ||
            _lastPresentedTimingPin is not { } painted ||
            painted.RelativeClockMilliseconds != relative) return false;
        var items = _cache.Items.Where(BufferedRecorderArchiveWindowTiming.IsReady).ToArray();
        if (ContiguousCoverage(items, _cursor) is not { } connected) return false;
        return items.Any(gop => !_prepared.Contains(Key(gop)) &&
            SourceBounds(gop).Start >= connected.Start &&
            SourceBounds(gop).End <= connected.End &&
            HasDirectionalPicture(gop, relative, painted.FrameNumber));
    }

    /// <summary>
    /// Waits instead of buffering only for a trusted, newer frame that is not yet due. The jump
    /// must exceed 1 s, and its play time at the current rate must exceed 0.75 s: a 5 s jump at 4×
    /// is 1.25 s and waits.
    /// </summary>
    private bool CanWaitForSourceClock(
        DecodedVideoFrame next, bool trustedReady, bool provenGap,
        DateTimeOffset target, double? relativeTarget) =>
        UsesRelativeClock && !_firstFrame && !_paused && _stepBudget == 0 &&
        trustedReady && !provenGap && _lastPresentedTimingPin.HasValue &&
        relativeTarget.HasValue && !IsDue(next, target, relativeTarget) &&
        IsNewSourceIdentity(next) &&
        Math.Abs((FramePosition(next) - _cursor).TotalSeconds) > 1 &&
        Math.Abs((FramePosition(next) - _cursor).TotalSeconds) / _rate > .75;

    /// <summary>
    /// The deadline is the play time left to reach the frame plus the fetch timeout plus 5 s. An
    /// 8000 ms gap at 2× gives 4 s + timeout + 5 s. Waits over 600 s throw. The deadline is reset
    /// only when the awaited frame changes.
    /// </summary>
    private void BeginSourceClockWait(DecodedVideoFrame next, double relativeTarget)
    {
        var relative = RequiredRelativeClock(next);
        if (!_waitingForSourceClock || _sourceClockWaitTarget != relative)
        {
            var seconds = Math.Abs(relative - relativeTarget) / (1000 * _rate) +
                _options.FetchTimeout.TotalSeconds + 5;
            if (seconds > 600)
                throw new BufferedRecorderArchiveUnsupportedPresentationException(
                    "bounded_source_clock_wait");
            _sourceClockWaitDeadline = Stopwatch.GetTimestamp() +
                (long)Math.Ceiling(seconds * Stopwatch.Frequency);
            _sourceClockWaitTarget = relative;
        }
        _waitingForSourceClock = true;
        _buffering = false;
        _presentationStage = "wait_source_clock";
        _waitReasonCode = "validated_source_clock";
        SetState("waiting_source_clock");
    }

    private bool IsPresentationOverdue() =>
        _waitingForSourceClock
            ? Stopwatch.GetTimestamp() > _sourceClockWaitDeadline
            : Stopwatch.GetElapsedTime(_lastPresented) >
                _options.FetchTimeout + TimeSpan.FromSeconds(5);

    /// <summary>
    /// Frame numbers are subtracted unchecked in play direction, so a wrapped counter still gives a
    /// small positive distance. Only distances from 1 to 2^24 count as newer. A frame without a
    /// pin, or with nothing painted yet, always counts as newer.
    /// </summary>
    private bool IsNewSourceIdentity(DecodedVideoFrame frame)
    {
        if (_lastPresentedTimingPin is not { } painted ||
            frame.BufferedArchiveTimingPin is not { } picture) return true;
        var distance = _direction > 0
            ? unchecked(picture.FrameNumber - painted.FrameNumber)
            : unchecked(painted.FrameNumber - picture.FrameNumber);
        return distance > 0 && distance <= 16777216;
    }

    private bool IsConsecutiveSourceIdentity(DecodedVideoFrame frame) =>
        _lastPresentedTimingPin is { } painted &&
        frame.BufferedArchiveTimingPin is { } picture &&
        (_direction > 0
            ? painted.FrameNumber + 1 == picture.FrameNumber
            : picture.FrameNumber + 1 == painted.FrameNumber);

    /// <summary>
    /// True when the GOP's edge frame in play direction is newer than `frameNumber`, within the
    /// same 2^24 window, and also lies beyond `relative` on the relative clock.
    /// </summary>
    private bool HasDirectionalPicture(
        SelraRo.Contracts.RecorderArchiveGop gop, long relative, uint frameNumber)
    {
        var edge = _direction > 0 ? gop.Metadata.Frames[^1] : gop.Metadata.Frames[0];
        var edgeRelative = BufferedRecorderArchiveWindowTiming
            .RelativeClockMilliseconds(gop, edge)!.Value;
        var distance = _direction > 0
            ? unchecked(edge.FrameNumber - frameNumber)
            : unchecked(frameNumber - edge.FrameNumber);
        return distance > 0 && distance <= 16777216 &&
            (_direction > 0 ? edgeRelative > relative : edgeRelative < relative);
    }

    /// <summary>
    /// A shared wall clock takes priority. Otherwise calendar frames are compared by `SourceUtc`,
    /// and relative frames by relative clock against the relative target. Without a relative
    /// target, a relative frame is never due.
    /// </summary>
    private bool IsDue(
        DecodedVideoFrame frame, DateTimeOffset utcTarget, double? relativeTarget)
    {
        if (_options.WallClock?.Read() is { } wallClock)
            return CalendarFrameDue(FrameCalendar(frame), wallClock, _direction);
        if (!UsesRelativeClock)
            return _direction > 0
                ? frame.SourceUtc <= utcTarget
                : frame.SourceUtc >= utcTarget;
        var relative = RequiredRelativeClock(frame);
        return relativeTarget is { } target &&
            (_direction > 0 ? relative <= target : relative >= target);
    }

    /// <summary>
    /// Due once the picture is at or behind the cursor in play direction.
    /// </summary>
    private static bool CalendarFrameDue(
        DateTimeOffset picture, DateTimeOffset cursor, int direction) =>
        (picture - cursor).Ticks * direction <= 0;

    /// <summary>
    /// Only 404, 429 and 501 responses count.
    /// </summary>
    private static bool CanUseWindowAfterNativeRejection(HttpStatusCode status) =>
        status is HttpStatusCode.NotFound or
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.NotImplemented;

    /// <summary>
    /// First, a planned timing restart clears the cache and starts a fresh command at the restart
    /// time. Otherwise a limited native range continues 1 ms past the painted calendar time, unless
    /// that time already sits within 1 s of the range's starting edge. Either path drops the
    /// painted pin and resets timing after the drain.
    /// </summary>
    private bool TryContinueNativeRange()
    {
        if (_nativeEnd && !_firstFrame && _nativeTimingRestartUtc is { } calendarRestart)
        {
            _cache.Clear();
            NewCommand(Clamp(calendarRestart), _direction, false);
            _lastPresentedTimingPin = null;
            _resetTimingAfterDrain = true;
            return true;
        }
        if (!_nativeEnd || _firstFrame || _nativeRequestRange is not { Limited: true } range ||
            _lastPresentedTimingPin is not { } painted) return false;
        var calendar = painted.SourceUtc;
        if ((_direction > 0 && calendar <= range.Start.AddSeconds(1)) ||
            (_direction < 0 && calendar >= range.End.AddSeconds(-1))) return false;
        var next = Clamp(calendar.AddMilliseconds(_direction));
        NewCommand(next, _direction, false);
        _lastPresentedTimingPin = null;
        _resetTimingAfterDrain = true;
        return true;
    }

    /// <summary>
    /// The calendar jump between two frames, in play direction, must exceed a tolerance set by the
    /// reason code: 2 s for a calendar discontinuity, the reference distance for a too-distant
    /// reference. Any other code never restarts. The jump must also be a reported recording gap or
    /// boundary gap.
    /// </summary>
    private bool CanRestartAtRecordingClockBoundary(
        BufferedRecorderArchiveUnsupportedSourceTimingException error,
        SelraRo.Contracts.RecorderArchiveVideoFrameMetadata? previous,
        SelraRo.Contracts.RecorderArchiveVideoFrameMetadata next)
    {
        if (previous is null) return false;
        var previousSeconds = (next.SourceUtcSecond -
            previous.SourceUtcSecond).TotalSeconds * _direction;
        var tolerance = error.ReasonCode switch
        {
            "clock_calendar_discontinuity" => 2,
            "source_reference_too_distant" => BufferedRecorderArchiveWindowTiming
                .MaximumReferenceDistance.TotalSeconds,
            _ => double.PositiveInfinity
        };
        if (previousSeconds <= tolerance) return false;
        var from = _direction > 0 ? previous.SourceUtcSecond : next.SourceUtcSecond;
        var to = _direction > 0 ? next.SourceUtcSecond : previous.SourceUtcSecond;
        return _options.IsRecordingGap?.Invoke(from, to) == true ||
            _options.IsRecordingBoundaryGap?.Invoke(
                from, to, TimeSpan.FromSeconds(5)) == true;
    }

    /// <summary>
    /// Holds on the shared wall clock while a planned restart still lies ahead of it in play
    /// direction. Returns false when there is nothing to wait for.
    /// </summary>
    private bool WaitForNativeRecordingBoundary()
    {
        if (_nativeTimingRestartUtc is not { } timingBoundary ||
            _options.WallClock?.Read() is not { } wallClock ||
            (timingBoundary - wallClock).Ticks * _direction <= 0)
            return false;
        _waitingForSourceClock = true;
        _buffering = false;
        if (_options.WallClock.IsFresh)
            _sourceClockWaitDeadline = Stopwatch.GetTimestamp() +
                (long)((_options.FetchTimeout.TotalSeconds + 5) *
                    Stopwatch.Frequency);
        _presentationStage = "wait_wall_clock";
        _waitReasonCode = "shared_recording_gap";
        SetState("waiting_wall_clock");
        return true;
    }

    /// <summary>
    /// Relative GOPs span the navigation times of their first and last frames, with the end one
    /// tick exclusive. Calendar GOPs span whole seconds, with the end second included.
    /// </summary>
    private (DateTimeOffset Start, DateTimeOffset End) SourceBounds(
        SelraRo.Contracts.RecorderArchiveGop gop) =>
        BufferedRecorderArchiveWindowTiming.UsesRelativeTiming(
            BufferedRecorderArchiveWindowTiming.ProtocolVersion(gop))
            ? (GopPosition(gop, gop.Metadata.Frames[0]),
               GopPosition(gop, gop.Metadata.Frames[^1]).AddTicks(1))
            : (gop.Metadata.SourceStartUtcSecond,
               gop.Metadata.SourceEndUtcSecond.AddSeconds(1));

    private DateTimeOffset FrameCalendar(DecodedVideoFrame frame) =>
        frame.SourceUtc ?? ToCalendar(FramePosition(frame));

    private static long RequiredRelativeClock(DecodedVideoFrame frame) =>
        frame.BufferedArchiveRelativeClockMilliseconds ??
        throw new BufferedRecorderArchiveUnsupportedSourceTimingException(
            "missing_relative_presentation_clock");

    /// <summary>
    /// Cancels and releases buffers only. The token sources are disposed by
    /// `DisposeSourcesAfterRun`, and only once the run has stopped.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return; _disposed = true;
            _stop.Cancel(); _command.Cancel(); ClearReady(); _cache.Dispose(); _prepared.Clear();
            _previewProgress.Clear();
            _sourceSeams.Clear();
        }
    }

    public void DisposeSourcesAfterRun()
    {
        lock (_gate)
        {
            if (_running || Interlocked.Exchange(ref _sourcesDisposed, 1) != 0) return;
            _command.Dispose(); _sourceCommand.Dispose(); _stop.Dispose();
        }
    }

    /// <summary>
    /// Native sessions need protocol 2, both URIs, and no earlier rejection in the current
    /// direction.
    /// </summary>
    private bool CanUseNativeSession =>
        _options.ProtocolVersion == 2 && _options.NativeSessionUri is not null &&
        _options.NativeSessionControlUri is not null &&
        (_direction <= 0
            ? !_nativeReverseRejected
            : !_nativeForwardRejected);

    /// <summary>
    /// Rounds down to a native speed tier: 5.5 becomes 4 and 0.5 becomes 1.
    /// </summary>
    private static int NativeSpeed(double rate) => rate >= 32 ? 32 : rate >= 16 ? 16 :
        rate >= 8 ? 8 : rate >= 4 ? 4 : rate >= 2 ? 2 : 1;

    /// <summary>
    /// An exact target requires a frame carrying it. An exclusion requires some frame beyond it.
    /// Otherwise the GOP must contain the target, or one of its edges must lie within tolerance of
    /// the target. Calendar mode checks only the edge nearest in play direction.
    /// </summary>
    private bool IsInitialCandidate(SelraRo.Contracts.RecorderArchiveGop gop, DateTimeOffset target)
    {
        if (_initialRelativeTarget is { } exact)
            return gop.Metadata.Frames.Any(frame => BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(gop, frame) == exact);
        if (_initialRelativeExclusive is { } relative &&
            !gop.Metadata.Frames.Any(frame => _direction > 0
                ? BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(gop, frame) > relative
                : BufferedRecorderArchiveWindowTiming.RelativeClockMilliseconds(gop, frame) < relative))
            return false;
        var bounds = SourceBounds(gop);
        if (bounds.Start <= target && bounds.End > target) return true;
        if (UsesRelativeClock)
        {
            var start = GopPosition(gop, gop.Metadata.Frames[0]);
            var end = GopPosition(gop, gop.Metadata.Frames[^1]);
            return (start - target).Duration() <= InitialFrameTolerance ||
                (end - target).Duration() <= InitialFrameTolerance;
        }
        var nearest = _direction > 0 ? gop.Metadata.Frames[0] : gop.Metadata.Frames[^1];
        return (BufferedRecorderArchiveWindowTiming.MapFrameUtc(gop, nearest) - target).Duration() <= InitialFrameTolerance;
    }

    /// <summary>
    /// Zero when the target lies inside the GOP, otherwise the tick distance to its nearer bound.
    /// </summary>
    private long InitialCandidateDistance(SelraRo.Contracts.RecorderArchiveGop gop, DateTimeOffset target)
    {
        var bounds = SourceBounds(gop);
        return target < bounds.Start ? (bounds.Start - target).Ticks
            : target >= bounds.End ? (target - bounds.End).Ticks : 0;
    }

    private TimeSpan InitialFrameTolerance => UsesRelativeClock
        ? TimeSpan.FromMilliseconds(1500) : TimeSpan.FromSeconds(1);

    /// <summary>
    /// Walks GOPs by start time, merging those that overlap or touch the current run. On an
    /// anchored relative clock, a later GOP with the same protocol also merges when its first frame
    /// number follows the previous last, or a seam links them. Returns the run containing `cursor`,
    /// or null.
    /// </summary>
    private (DateTimeOffset Start, DateTimeOffset End)? ContiguousCoverage(
        IReadOnlyList<SelraRo.Contracts.RecorderArchiveGop> items, DateTimeOffset cursor)
    {
        DateTimeOffset? start = null, end = null;
        SelraRo.Contracts.RecorderArchiveGop? previous = null;
        foreach (var gop in items.OrderBy(gop => SourceBounds(gop).Start))
        {
            var bounds = SourceBounds(gop);
            var beginning = bounds.Start;
            var finish = bounds.End;
            if (start is null) { start = beginning; end = finish; previous = gop; continue; }
            var consecutive = previous is not null &&
                BufferedRecorderArchiveWindowTiming.UsesRelativeTiming(
                    BufferedRecorderArchiveWindowTiming.ProtocolVersion(previous)) &&
                BufferedRecorderArchiveWindowTiming.ProtocolVersion(previous) ==
                    BufferedRecorderArchiveWindowTiming.ProtocolVersion(gop) &&
                _navigationAnchorUtc is not null &&
                (previous.Metadata.Frames[^1].FrameNumber + 1 ==
                    gop.Metadata.Frames[0].FrameNumber ||
                 _sourceSeams.Contains(new BufferedRecorderArchiveSourceSeam(
                    BufferedRecorderArchiveSourceSeam.Endpoint.From(
                        previous.Metadata.Frames[^1]),
                    BufferedRecorderArchiveSourceSeam.Endpoint.From(
                        gop.Metadata.Frames[0])))) &&
                beginning > end;
            if (beginning <= end || consecutive)
            {
                if (finish > end) { end = finish; previous = gop; }
                continue;
            }
            if (cursor >= start && cursor < end) return (start.Value, end.Value);
            start = beginning; end = finish; previous = gop;
        }
        return start is not null && cursor >= start && cursor < end ? (start.Value, end.Value) : null;
    }

    /// <summary>
    /// Starts with the coverage around the cursor. It then extends across each gap that
    /// `IsKnownRecordingGap` proves, adding each further run's length to `seconds`.
    /// </summary>
    private (DateTimeOffset Start, DateTimeOffset End, double Seconds)? FetchCoverage(
        IReadOnlyList<SelraRo.Contracts.RecorderArchiveGop> items, DateTimeOffset cursor)
    {
        var first = ContiguousCoverage(items, cursor); if (first is null) return null;
        var (start, end) = first.Value;
        var seconds = Math.Max(0, (_direction > 0 ? end - cursor : cursor - start).TotalSeconds);
        foreach (var gop in _direction > 0
            ? items.OrderBy(g => SourceBounds(g).Start)
            : items.OrderByDescending(g => SourceBounds(g).End))
        {
            var gopBounds = SourceBounds(gop);
            var anchor = _direction > 0 ? end : start;
            var next = _direction > 0 ? gopBounds.Start : gopBounds.End;
            if (_direction > 0 ? next <= anchor : next >= anchor) continue;
            if (!IsKnownRecordingGap(anchor, next)) break;
            first = ContiguousCoverage(items, gopBounds.Start); if (first is null) break;
            var selected = first.Value;
            seconds += (selected.End - selected.Start).TotalSeconds;
            start = _direction > 0 ? start : selected.Start;
            end = _direction > 0 ? selected.End : end;
        }
        return (start, end, seconds);
    }

    /// <summary>
    /// Only for a first relative frame without exact steps. When the target's calendar time is
    /// known to be empty, the fetch moves forward to the next recording in range, if a gap is
    /// proven and no timing reset is needed.
    /// </summary>
    private DateTimeOffset InitialRecordingFetchAnchor(DateTimeOffset target)
    {
        if (!_firstFrame || !UsesRelativeClock || _initialRelativeTarget is not null ||
            _stepBudget > 0) return target;
        var calendar = ToCalendar(target);
        if (_options.IsKnownEmptyAt?.Invoke(calendar) != true) return target;
        var next = _options.FindNearestRecord?.Invoke(calendar, _direction);
        return next is { } exact && (exact - calendar).Ticks * _direction > 0 &&
            exact >= _rangeStart && exact < _rangeEnd && !ShouldResetTiming(exact) &&
            _options.IsRecordingGap?.Invoke(calendar, exact) == true
            ? target.AddTicks((exact - calendar).Ticks) : target;
    }

    /// <summary>
    /// Returns the navigation time of the next recording beyond `edge` across a proven gap, or
    /// null.
    /// </summary>
    private DateTimeOffset? NextFetchRecording(DateTimeOffset edge)
    {
        var calendar = ToCalendar(edge);
        return _options.FindNearestRecord?.Invoke(
                   calendar.AddSeconds(_direction), _direction) is { } next &&
               (_direction > 0 ? next > calendar : next < calendar) &&
               _options.IsRecordingGap?.Invoke(calendar, next) == true &&
               !ShouldResetTiming(next)
            ? edge.AddTicks((next - calendar).Ticks) : null;
    }

    private bool IsObservedSourceSeam(SelraRo.Contracts.RecorderArchiveGop gop) =>
        _lastPresentedTimingPin is { } painted && (_direction > 0
            ? _sourceSeams.Contains(new BufferedRecorderArchiveSourceSeam(
                BufferedRecorderArchiveSourceSeam.Endpoint.From(painted),
                BufferedRecorderArchiveSourceSeam.Endpoint.From(
                    gop.Metadata.Frames[0])))
            : _sourceSeams.Contains(new BufferedRecorderArchiveSourceSeam(
                BufferedRecorderArchiveSourceSeam.Endpoint.From(
                    gop.Metadata.Frames[^1]),
                BufferedRecorderArchiveSourceSeam.Endpoint.From(painted))));

    private bool IsObservedSourceSeam(DecodedVideoFrame frame) =>
        _lastPresentedTimingPin is { } painted &&
        frame.BufferedArchiveTimingPin is { } picture && (_direction > 0
            ? _sourceSeams.Contains(new BufferedRecorderArchiveSourceSeam(
                BufferedRecorderArchiveSourceSeam.Endpoint.From(painted),
                BufferedRecorderArchiveSourceSeam.Endpoint.From(picture)))
            : _sourceSeams.Contains(new BufferedRecorderArchiveSourceSeam(
                BufferedRecorderArchiveSourceSeam.Endpoint.From(picture),
                BufferedRecorderArchiveSourceSeam.Endpoint.From(painted))));

    /// <summary>
    /// Keeps only seams whose two endpoints are still present in a cached GOP edge, the painted pin
    /// or a ready frame.
    /// </summary>
    private void TrimSourceSeams()
    {
        var endpoints = _cache.Items.SelectMany(gop => new[]
            { gop.Metadata.Frames[0], gop.Metadata.Frames[^1] })
            .Select(BufferedRecorderArchiveSourceSeam.Endpoint.From)
            .ToHashSet();
        if (_lastPresentedTimingPin is { } painted)
            endpoints.Add(BufferedRecorderArchiveSourceSeam.Endpoint.From(painted));
        foreach (var frame in _ready)
            if (frame.BufferedArchiveTimingPin is { } pin)
                endpoints.Add(BufferedRecorderArchiveSourceSeam.Endpoint.From(pin));
        _sourceSeams.RemoveWhere(seam =>
            !endpoints.Contains(seam.Before) || !endpoints.Contains(seam.After));
    }

    /// <summary>
    /// First asks the option directly. Failing that, a gap from the cursor forward is proven only
    /// when a ready GOP holding the painted frame is exhausted in play direction. No other ready
    /// GOP may have frames between the two times. The boundary-gap option must then accept the
    /// span, with a tolerance of the GOP length plus 1 s, capped at 5 s.
    /// </summary>
    private bool IsKnownRecordingGap(DateTimeOffset from, DateTimeOffset to)
    {
        if (_options.IsRecordingGap?.Invoke(
            ToCalendar(from), ToCalendar(to)) == true) return true;
        if (from != _cursor || (to - from).Ticks * _direction <= 0 || _firstFrame ||
            _lastPresentedTimingPin is not { } painted ||
            _options.IsRecordingBoundaryGap is null) return false;
        var items = _cache.Items.Where(
            BufferedRecorderArchiveWindowTiming.IsReady).ToArray();
        var exhausted = items.FirstOrDefault(gop =>
            gop.Metadata.Frames.Any(frame =>
                frame.FrameNumber == painted.FrameNumber &&
                GopPosition(gop, frame) == from) &&
            (GopPosition(gop, _direction > 0
                ? gop.Metadata.Frames[^1]
                : gop.Metadata.Frames[0]) == from ||
             IsPreviewTailExhausted(gop, from)));
        if (exhausted is null || items.Any(gop => !ReferenceEquals(gop, exhausted) &&
            gop.Metadata.Frames.Any(frame =>
                (GopPosition(gop, frame) - from).Ticks * _direction > 0 &&
                (to - GopPosition(gop, frame)).Ticks * _direction > 0)))
            return false;
        if (_direction < 0)
        {
            var lowerBound = GopPosition(
                exhausted, exhausted.Metadata.Frames[0]);
            var upper = items.FirstOrDefault(gop => GopPosition(
                gop, gop.Metadata.Frames[^1]) == to);
            if (upper is null || to >= lowerBound) return false;
            var additionalLength = SourceBounds(upper).End -
                SourceBounds(upper).Start;
            return _options.IsRecordingBoundaryGap(
                ToCalendar(to), ToCalendar(lowerBound),
                TimeSpan.FromSeconds(Math.Min(
                    5, additionalLength.TotalSeconds + 1)));
        }
        var upperBound = GopPosition(
            exhausted, exhausted.Metadata.Frames[^1]);
        if (to <= upperBound) return false;
        var length = SourceBounds(exhausted).End -
            SourceBounds(exhausted).Start;
        var tolerance = TimeSpan.FromSeconds(Math.Min(
            5, length.TotalSeconds + 1));
        return _options.IsRecordingBoundaryGap(
            ToCalendar(upperBound), ToCalendar(to), tolerance);
    }

    /// <summary>
    /// A GOP is exhausted only when its preview selection is complete, every selected frame lies at
    /// or behind the painted time, and no ready frame inside the GOP lies beyond it.
    /// </summary>
    private bool IsPreviewTailExhausted(
        SelraRo.Contracts.RecorderArchiveGop gop, DateTimeOffset painted)
    {
        var key = Key(gop);
        return _prepared.Contains(key) &&
            _previewProgress.TryGetValue(key, out var progress) &&
            progress.Offset == progress.Indices.Length &&
            progress.Indices.All(index => (GopPosition(
                gop, gop.Metadata.Frames[index]) - painted).Ticks * _direction <= 0) &&
            !_ready.Any(frame => (FramePosition(frame) - painted).Ticks *
                _direction > 0 && FramePosition(frame) >= SourceBounds(gop).Start &&
                FramePosition(frame) <= SourceBounds(gop).End);
    }

    /// <summary>
    /// Proof records the cursor, the GOP's entry edge in play direction and its far edge.
    /// `IsPreparedRecordingGap` then accepts frames between the entry and far edges while the
    /// cursor is still before the entry.
    /// </summary>
    private (DateTimeOffset Before, DateTimeOffset After, DateTimeOffset Recording)?
        RecordingGapProof(SelraRo.Contracts.RecorderArchiveGop gop)
    {
        var after = _direction <= 0
            ? GopPosition(gop, gop.Metadata.Frames[^1])
            : GopPosition(gop, gop.Metadata.Frames[0]);
        var recording = _direction <= 0
            ? GopPosition(gop, gop.Metadata.Frames[0])
            : GopPosition(gop, gop.Metadata.Frames[^1]);
        return (_direction > 0 ? after > _cursor : after < _cursor) &&
            IsKnownRecordingGap(_cursor, after)
            ? (_cursor, after, recording) : null;
    }

    private bool IsPreparedRecordingGap(DecodedVideoFrame frame)
    {
        if (frame.BufferedArchiveRecordingGap is not { } gap) return false;
        var position = FramePosition(frame);
        return _direction <= 0
            ? _cursor <= gap.Before && _cursor > gap.After &&
                position <= gap.After && position >= gap.Recording
            : _cursor >= gap.Before && _cursor < gap.After &&
                position >= gap.After && position <= gap.Recording;
    }

    /// <summary>
    /// `Offset` counts decoded entries of `Indices` and is advanced by the decode loop under
    /// `_gate`.
    /// </summary>
    private sealed class PreviewProgress(int[] indices)
    {
        public int[] Indices { get; } = indices;
        public int Offset { get; set; }
    }
}
