/*
 * The fetch side of the buffered recorder-archive player. With a native session (protocol 2 and
 * both session URIs, not rejected in this direction) one long HTTP stream per source command
 * delivers GOPs over the planned day range, a full-frame session when the server offers one going
 * forward; speed changes that keep the source go to the session's control URI, and the session is
 * closed there when it ends. Otherwise windows of recorded GOPs are fetched ahead of the cursor
 * until the reserve the buffer policy asks for is covered. Each response is given source timing
 * against the cached pins (or, on the relative clock, the provenance of the current timing lineage
 * when the cache holds none) and then cached; a timing break at a proven recording boundary ends the source so the
 * present loop restarts timing there. Native rejections fall back to windows, a window request the
 * server does not know marks the server unsupported, and transport failures and fetch timeouts are
 * retried.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

internal sealed partial class BufferedRecorderArchivePlayer
{
    private sealed record FetchRequest(
        Uri Uri, bool Session, bool FullFrame, Guid SessionId, int Speed, CancellationToken Cancellation);

    private async Task FetchLoop(CancellationToken token)
    {
        var failures = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            FetchRequest? request;
            lock (_gate) request = PlanFetch();
            if (request is null) { await Task.Delay(40, token).ConfigureAwait(false); continue; }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, request.Cancellation);
            try
            {
                await FetchSlots.WaitAsync(linked.Token).ConfigureAwait(false);
                try { await FetchAsync(request, linked.Token).ConfigureAwait(false); }
                finally { FetchSlots.Release(); }
                failures = 0;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && request.Cancellation.IsCancellationRequested) { }
            catch (HttpRequestException rejected) when (request.Session && rejected.StatusCode is { } status && CanUseWindowAfterNativeRejection(status))
            {
                // A refused full-frame session is retried as a plain native session, a refused
                // native session as windows in this direction.
                lock (_gate)
                {
                    if (request.FullFrame) _fullFrameSourceRejected = true;
                    else if (_direction < 0) _nativeReverseRejected = true;
                    else _nativeForwardRejected = true;
                    _nativeRequestRange = null;
                    _cache.PreserveUnconsumed(CanUseNativeSession);
                }
                if (request.FullFrame) _options.FullFrameSourceRejected?.Invoke();
            }
            catch (Exception error) when (!token.IsCancellationRequested && BufferedRecorderArchiveFailSafe.IsTransientFetchFailure(error))
            {
                bool presented;
                lock (_gate)
                {
                    presented = _hasPresented;
                    _fetchStage = "retry_wait";
                    // A broken session is planned again from the cursor.
                    if (request.Session && !request.Cancellation.IsCancellationRequested) _nativeRequestRange = null;
                }
                // Before anything was shown, repeated transport failures end the run, so the
                // view can fall back to compatible playback.
                failures++;
                if (!presented && failures >= 3) throw new BufferedRecorderArchiveTransportException(error);
                await Task.Delay(Math.Min(2000, 250 << Math.Min(failures - 1, 3)), token).ConfigureAwait(false);
            }
            finally
            {
                lock (_gate) { _activeFetches--; if (_fetchStage != "retry_wait") _fetchStage = "idle"; }
            }
        }
    }

    /// <summary>
    /// Caller holds `_gate`. Returns null while fetching must wait: debounce, hidden view, an
    /// ended or running native source, a reserve already covered, a known-empty span not yet due
    /// for another try, or the same window asked for less than 2 s ago.
    /// </summary>
    private FetchRequest? PlanFetch()
    {
        if (_disposed || !_presentationEnabled || _nativeEnd || Stopwatch.GetTimestamp() < _notBeforeFetch) return null;
        if (_resetTimingAfterDrain)
        {
            // Fresh timing: pictures of the old lineage may no longer be captured or stepped.
            _timingProvenance = null;
            _sourceEpoch = Guid.NewGuid();
            _resetTimingAfterDrain = false;
        }
        if (CanUseNativeSession)
        {
            if (_nativeRequestRange is not null) return null;
            var range = NativeArchiveSessionRange.Plan(_rangeStart, _rangeEnd, ToCalendar(_cursor), _direction, DateTimeOffset.UtcNow);
            if (range.End <= range.Start) return null;
            _nativeRequestRange = range;
            var id = Guid.NewGuid();
            var speed = NativeSpeed(_rate);
            var fullFrame = _direction > 0 && !_fullFrameSourceRejected && _options.FullFrameSessionUri is not null;
            _nativeSourceHasFullFrames = fullFrame;
            _activeFetches++;
            _fetchStage = "session";
            return new(fullFrame
                    ? _options.FullFrameSessionUri!(range.Start, range.End, id, speed)
                    : _options.NativeSessionUri!(range.Start, range.End, id, speed, _direction),
                true, fullFrame, id, speed, _sourceCommand.Token);
        }
        var items = _cache.Items.Where(BufferedRecorderArchiveWindowTiming.IsReady).ToArray();
        var coverage = FetchCoverage(items, _cursor);
        if (coverage is { } covered && covered.Seconds >= _bufferPolicy.ReserveSourceSeconds(_rate, _cache.Limit)) return null;
        var edge = coverage is { } known ? (_direction > 0 ? known.End : known.Start) : InitialRecordingFetchAnchor(_cursor);
        var calendar = ToCalendar(edge);
        if (_lastEmptyWindow is { } empty && calendar >= empty.Start && calendar <= empty.End)
        {
            // Past an empty window only a proven gap leads on; without one the same span is asked
            // again once the pause after the empty answer is over.
            if (NextFetchRecording(edge) is { } next) calendar = ToCalendar(next);
            else if (DateTimeOffset.UtcNow < _emptyUntil) return null;
        }
        var length = TimeSpan.FromSeconds(_bufferPolicy.WindowSourceSeconds(_rate, _cache.Limit));
        var start = _direction > 0 ? calendar : calendar - length;
        var end = _direction > 0 ? calendar + length : calendar;
        if (start < _rangeStart) start = _rangeStart;
        if (end > _rangeEnd) end = _rangeEnd;
        if (end <= start) return null;
        if (_lastFetchedWindow == (start, end) && Stopwatch.GetElapsedTime(_lastFetchedAt) < TimeSpan.FromSeconds(2)) return null;
        _lastFetchedWindow = (start, end);
        _lastFetchedAt = Stopwatch.GetTimestamp();
        _activeFetches++;
        _fetchStage = "window";
        return new(_options.FetchNativeWindowUri?.Invoke(start, end, _generation, _rate) ?? _options.FetchWindowUri(start, end, _generation),
            false, false, Guid.Empty, NativeSpeed(_rate), _command.Token);
    }

    private async Task FetchAsync(FetchRequest request, CancellationToken token)
    {
        // The fetch timeout bounds the wait for the answer and for each next GOP.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_options.FetchTimeout);
        var started = Stopwatch.GetTimestamp();
        var sequence = 0L;
        var speed = request.Speed;
        try
        {
            using var response = await Http.GetAsync(request.Uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            if (!request.Session && response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
                throw new BufferedRecorderArchiveUnsupportedException();
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            var version = _options.ProtocolVersion;
            await (request.Session ? RecorderArchiveSessionProtocol.ReadHeaderAsync(stream, deadline.Token)
                : version == 3 ? RecorderArchiveGopProtocolV3.ReadHeaderAsync(stream, deadline.Token)
                : version == 2 ? RecorderArchiveGopProtocolV2.ReadHeaderAsync(stream, deadline.Token)
                : RecorderArchiveGopProtocol.ReadHeaderAsync(stream, deadline.Token)).ConfigureAwait(false);
            var window = new List<RecorderArchiveGop>();
            long bytes = 0;
            while (true)
            {
                RecorderArchiveGop? gop;
                try
                {
                    gop = await (request.Session ? RecorderArchiveSessionProtocol.ReadGopAsync(stream, deadline.Token)
                        : version == 3 ? RecorderArchiveGopProtocolV3.ReadGopAsync(stream, deadline.Token)
                        : version == 2 ? RecorderArchiveGopProtocolV2.ReadGopAsync(stream, deadline.Token)
                        : RecorderArchiveGopProtocol.ReadGopAsync(stream, deadline.Token)).ConfigureAwait(false);
                }
                catch (RecorderArchiveUnsupportedTimingException unsupported) when (request.Session && unsupported.ReasonCode == RecorderArchiveSessionProtocol.UnsupportedClockReason)
                {
                    // The recorder cannot give a native clock: this direction goes to windows.
                    lock (_gate)
                    {
                        if (_direction < 0) _nativeReverseRejected = true; else _nativeForwardRejected = true;
                        _nativeRequestRange = null;
                        _cache.PreserveUnconsumed(CanUseNativeSession);
                    }
                    return;
                }
                catch (RecorderArchiveUnsupportedTimingException unsupported)
                {
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("v2_" + unsupported.ReasonCode, unsupported);
                }
                if (gop is null) break;
                deadline.CancelAfter(_options.FetchTimeout);
                bytes += gop.Payload.Length;
                foreach (var frame in gop.Metadata.Frames)
                    _packet(new VideoPacketTiming(Stopwatch.GetTimestamp(), frame.Length, null, null, frame.IsKeyFrame));
                if (!request.Session) { window.Add(gop); continue; }
                int wanted;
                lock (_gate) wanted = NativeSpeed(_rate);
                if (wanted != speed && _options.NativeSessionControlUri is { } control)
                {
                    speed = wanted;
                    _ = SendControlAsync(control(request.SessionId, ++sequence, speed, false, false));
                }
                if (!await CacheAsync([gop], token).ConfigureAwait(false)) return;
                deadline.CancelAfter(_options.FetchTimeout);
            }
            lock (_gate)
            {
                _bufferPolicy.ObserveFetch(Stopwatch.GetElapsedTime(started).TotalSeconds, bytes,
                    window.Count == 0 ? 0 : (window.Max(g => g.Metadata.SourceEndUtcSecond) - window.Min(g => g.Metadata.SourceStartUtcSecond)).TotalSeconds + 1);
                if (request.Session && !request.Cancellation.IsCancellationRequested) _nativeEnd = true;
                if (!request.Session && window.Count == 0 && _lastFetchedWindow is { } asked)
                {
                    _lastEmptyWindow = asked;
                    _emptyUntil = DateTimeOffset.UtcNow.AddSeconds(2);
                }
            }
            if (window.Count > 0) await CacheAsync(window, token).ConfigureAwait(false);
        }
        finally
        {
            if (request.Session && _options.NativeSessionControlUri is { } control)
                _ = SendControlAsync(control(request.SessionId, ++sequence, speed, false, true));
        }
    }

    /// <summary>
    /// Gives the GOPs their source timing and caches them. A native session waits while the cache
    /// keeps unplayed GOPs and has no room. Returns false once timing broke at a proven recording
    /// boundary: the source is then ended and the present loop restarts timing there.
    /// </summary>
    private async Task<bool> CacheAsync(IReadOnlyList<RecorderArchiveGop> gops, CancellationToken token)
    {
        try
        {
            var builder = new BufferedRecorderArchiveWindowTiming.Builder(_options.ProtocolVersion);
            foreach (var gop in gops) builder.Add(gop);
            IReadOnlyList<BufferedRecorderArchiveWindowTiming.Pin> pins;
            BufferedRecorderArchiveWindowTiming.Interval? provenance;
            lock (_gate)
            {
                pins = _cache.TimingPins;
                // Only the relative clock is carried over an emptied cache; a calendar response
                // finds its own phase.
                provenance = pins.Count == 0 && UsesRelativeClock ? _timingProvenance : null;
            }
            var timing = provenance is { } lineage
                ? builder.CompleteDisjoint(pins, lineage, gops)
                : builder.Complete(pins);
            foreach (var gop in gops) timing.Attach(gop);
            var reference = timing.Reference;
            lock (_gate)
                _timingProvenance = new BufferedRecorderArchiveWindowTiming.Interval(reference.FrameNumber, reference.Clock16,
                    reference.CalendarSecond, reference.SourceUtc, reference.SourceUtc.AddTicks(1))
                {
                    RelativeClockMilliseconds = reference.RelativeClockMilliseconds,
                    PresentationFramesPerSecond = reference.PresentationFramesPerSecond
                };
        }
        catch (BufferedRecorderArchiveUnsupportedSourceTimingException broken)
        {
            lock (_gate)
            {
                var first = gops[0].Metadata.Frames[_direction > 0 ? 0 : ^1];
                var previous = _cache.Items.Where(BufferedRecorderArchiveWindowTiming.IsReady)
                    .Select(gop => gop.Metadata.Frames[_direction > 0 ? ^1 : 0])
                    .Where(frame => (first.SourceUtcSecond - frame.SourceUtcSecond).Ticks * _direction >= 0)
                    .OrderBy(frame => Math.Abs((first.SourceUtcSecond - frame.SourceUtcSecond).Ticks))
                    .FirstOrDefault();
                if (!CanRestartAtRecordingClockBoundary(broken, previous, first)) throw;
                _nativeTimingRestartUtc = first.SourceUtcSecond;
                _nativeEnd = true;
                return false;
            }
        }
        foreach (var gop in gops)
        {
            while (true)
            {
                bool stored, preserving;
                lock (_gate)
                {
                    stored = _cache.Add(gop, ToCalendar(_cursor));
                    preserving = CanUseNativeSession;
                    _fetchStage = stored || !preserving ? "fetch" : "cache_full";
                }
                if (stored || !preserving) break;
                await Task.Delay(50, token).ConfigureAwait(false);
            }
        }
        return true;
    }

    private static async Task SendControlAsync(Uri uri)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await Http.PostAsync(uri, null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) { ClientDiagnostics.Write("archive-native-control", exception.GetType().Name); }
    }

    /// <summary>
    /// A command may keep the native source only when a native session plays the same way over a
    /// planned range that holds the target, and the cached GOPs already cover it.
    /// </summary>
    private bool CanRetainNativeSource(DateTimeOffset navigation, int direction)
    {
        if (!CanUseNativeSession || (direction < 0 ? -1 : 1) != _direction || _nativeRequestRange is not { } range) return false;
        var calendar = ToCalendar(navigation);
        return calendar >= range.Start && calendar < range.End &&
            ContiguousCoverage(_cache.Items.Where(BufferedRecorderArchiveWindowTiming.IsReady).ToArray(), navigation) is not null;
    }
}
