/*
 * Plays recorded footage in the window's camera cells and keeps each playback slot in line with
 * the recorder's file layout. CreateBufferedArchiveOptions builds per-slot decoder options whose
 * callbacks read slot.ArchiveCoverage at call time. PublishRecorderArchiveCoverage refreshes that
 * snapshot, and the decoder's day range, whenever a cell's segments or loaded ranges change. For
 * file-by-file slots, EnsureArchiveSegmentPrefetch opens the adjacent file shortly before the
 * current one ends. PromoteReadyArchivePrefetchesAtBoundary then swaps it in once the cursor
 * reaches the boundary and the new session has a frame. LoadMapCameraPreviewAsync pushes the
 * newest camera snapshot into the map WebView, and a newer request makes any older one stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// A device archive plays through the buffered recorder reader when the rollout or the
    /// operator's opt-in allows it, the server offers recorder GOP windows and the camera has not
    /// fallen back to the compatibility stream; the server archive always plays as a stream.
    /// </summary>
    private bool UseBufferedRecorderArchive(PlaybackSlot slot) =>
        !slot.Cell.IsServerArchiveMode && BufferedRecorderArchiveFailSafe.IsEnabled(
            RecorderArchiveRolloutPolicy.IsEnabled(_settings.BufferedRecorderArchiveOptIn,
                _settings.ForceLegacyRecorderArchive, _connection.LatestTopology?.ClusterId),
            _connection.RecorderArchiveGopVersion > 0,
            _legacyRecorderArchiveCameras.Contains(slot.CameraId));

    /// <summary>
    /// Protocol precedence is: cadence cameras always use 3, otherwise persistent playback forces
    /// 2, otherwise the value from SelectBufferedRecorderArchiveProtocol stands. The session
    /// callbacks are left null for cadence cameras, so the decoder falls back to the windowed GOP
    /// URI builder.
    /// </summary>
    private RecorderArchivePlaybackOptions CreateBufferedArchiveOptions(
        PlaybackSlot slot,
        DateTimeOffset cursorUtc,
        int direction)
    {
        // This copy is taken once at build time; the full-frame builder and its rejection callback
        // use it, while the other lambdas read slot.CameraId each time they run.
        int fullFrameCameraId = slot.CameraId;
        var (start, end) = BufferedArchiveBounds(slot.Cell, cursorUtc);
        // The snapshot is taken before the options exist so the gap and emptiness callbacks have
        // coverage from their very first call.
        slot.ArchiveCoverage = SnapshotRecorderArchiveCoverage(slot.Cell);
        int protocolVersion = SelectBufferedRecorderArchiveProtocol(
            _connection.RecorderArchiveGopVersion,
            _v2RecorderArchiveCameras.Contains(slot.CameraId));
        bool useCadence = _cadenceRecorderArchiveCameras.Contains(slot.CameraId);
        if (useCadence) protocolVersion = 3;
        else if (_connection.RecorderArchivePersistentPlayback) protocolVersion = 2;
        return new RecorderArchivePlaybackOptions(
            (windowStart, windowEnd, generation) => _connection.BuildArchiveGopUri(
                slot.CameraId,
                windowStart,
                windowEnd,
                generation,
                protocolVersion),
            start,
            end,
            cursorUtc,
            direction)
        {
            ProtocolVersion = protocolVersion,
            WallClock = _archiveWallClock,
            IsKnownEmptyAt = at =>
            {
                // A time counts as known-empty only when a loaded range covers it and no segment
                // does, using half-open intervals; with no coverage the answer is false, so
                // unknown never reads as empty.
                var coverage = slot.ArchiveCoverage;
                return coverage is not null
                    && coverage.KnownRanges.Any(range => at >= range.Start && at < range.End)
                    && !coverage.Segments.Any(segment => at >= segment.StartUtc && at < segment.EndUtc);
            },
            NativeSessionUri = !useCadence
                && _connection.RecorderArchivePersistentPlayback
                ? (windowStart, windowEnd, id, speed, travel) =>
                    _connection.BuildNativeArchiveSessionUri(
                        slot.CameraId,
                        windowStart,
                        windowEnd,
                        id,
                        speed,
                        travel)
                : null,
            FullFrameSessionUri = !useCadence
                && _connection.CanUseFullFrameArchiveSession(fullFrameCameraId)
                ? (windowStart, windowEnd, id, speed) =>
                    _connection.BuildFullFrameArchiveSessionUri(
                        fullFrameCameraId,
                        windowStart,
                        windowEnd,
                        id,
                        speed)
                : null,
            FullFrameSourceRejected = () =>
                _connection.RejectFullFrameArchiveSession(fullFrameCameraId),
            NativeSessionControlUri = !useCadence
                && _connection.RecorderArchivePersistentPlayback
                ? (id, sequence, speed, paused, close) =>
                    _connection.BuildNativeArchiveControlUri(
                        slot.CameraId,
                        id,
                        sequence,
                        speed,
                        paused,
                        close)
                : null,
            FetchNativeWindowUri = !useCadence
                && _connection.RecorderArchiveNativePlayback
                ? (windowStart, windowEnd, generation, rate) =>
                    _connection.BuildNativeArchiveGopUri(
                        slot.CameraId,
                        windowStart,
                        windowEnd,
                        generation,
                        protocolVersion,
                        rate)
                : null,
            CompressedBudgetBytes = (_connection.RecorderArchiveNativePlayback
                ? 48L
                : 24L) * 1024 * 1024,
            DecodedBudgetBytes = (_connection.RecorderArchivePersistentPlayback
                ? 64L
                : 48L) * 1024 * 1024,
            MaximumPresentationWidth = protocolVersion >= 2 ? 8192 : 1280,
            IsRecordingGap = (from, to) => IsKnownRecorderArchiveGap(
                slot.ArchiveCoverage,
                from,
                to),
            IsRecordingBoundaryGap = (from, to, tail) =>
                IsKnownRecorderArchiveBoundaryGap(
                    slot.ArchiveCoverage,
                    from,
                    to,
                    tail),
            FindNearestRecord = (at, travelDirection) =>
            {
                // Returns the time itself when a segment contains it. Going backward, it picks the
                // segment starting before it with the latest end and returns 1 ms before that
                // exclusive end. Going forward, it picks the earliest-starting segment ending
                // after it. It returns null when nothing qualifies.
                var list = slot.Cell.ArchiveSegments;
                if (list.Any(segment => at >= segment.StartUtc && at < segment.EndUtc)) return at;
                return travelDirection < 0
                    ? list.Where(segment => segment.StartUtc < at)
                        .OrderByDescending(segment => segment.EndUtc)
                        .Select(segment => (DateTimeOffset?)segment.EndUtc.AddMilliseconds(-1))
                        .FirstOrDefault()
                    : list.Where(segment => segment.EndUtc > at)
                        .OrderBy(segment => segment.StartUtc)
                        .Select(segment => (DateTimeOffset?)segment.StartUtc)
                        .FirstOrDefault();
            }
        };
    }

    /// <summary>
    /// The base GOP protocol of a camera: 2 for a camera known to serve version 2 when the server
    /// offers 2 or more, otherwise 1, which every recorder serves. Version 3 belongs to cadence
    /// cameras only and is chosen by the caller.
    /// </summary>
    private static int SelectBufferedRecorderArchiveProtocol(int serverVersion, bool v2Camera)
        => v2Camera && serverVersion >= 2 ? 2 : 1;

    /// <summary>
    /// The range is the device-local calendar day holding the cursor, widened to cover every known
    /// segment. For example, with a +03:00 device offset a cursor at 22:30 UTC falls on the next
    /// device day, so the range starts at 21:00 UTC. With no segments the range is exactly that one
    /// day.
    /// </summary>
    private static (DateTimeOffset Start, DateTimeOffset End) BufferedArchiveBounds(
        CameraCellViewModel cell,
        DateTimeOffset cursorUtc)
    {
        var deviceCursor = cursorUtc.ToOffset(DeviceUtcOffset);
        var dayDevice = new DateTimeOffset(deviceCursor.Date, DeviceUtcOffset);
        var start = dayDevice.ToUniversalTime();
        var segments = cell.ArchiveSegments;
        var min = segments.Count == 0
            ? start
            : segments.Min(segment => segment.StartUtc) < start
                ? segments.Min(segment => segment.StartUtc)
                : start;
        var max = segments.Count == 0
            ? start.AddDays(1)
            : segments.Max(segment => segment.EndUtc) > start.AddDays(1)
                ? segments.Max(segment => segment.EndUtc)
                : start.AddDays(1);
        return (min, max);
    }

    /// <summary>
    /// The range here comes from the shared _archiveCursorUtc, while PublishRecorderArchiveCoverage
    /// uses the cell's own cursor.
    /// </summary>
    private void UpdateBufferedArchiveRange(LibAvVideoDecoder decoder, CameraCellViewModel cell)
    {
        var (start, end) = BufferedArchiveBounds(cell, _archiveCursorUtc);
        decoder.UpdateArchiveRange(start, end);
        PublishRecorderArchiveCoverage(cell);
    }

    /// <summary>
    /// ToArray copies both collections, so later edits to the cell do not change a snapshot already
    /// held by decoder callbacks.
    /// </summary>
    private static RecorderArchiveCoverage SnapshotRecorderArchiveCoverage(
        CameraCellViewModel cell) => new(
            cell.ArchiveSegments.ToArray(),
            cell.LoadedArchiveRanges.ToArray());

    private void PublishRecorderArchiveCoverage(CameraCellViewModel cell)
    {
        var coverage = SnapshotRecorderArchiveCoverage(cell);
        var range = BufferedArchiveBounds(cell, cell.ArchiveCursorUtc);
        // Only slots bound to this exact cell instance with the same source key, ignoring case,
        // are touched, so a slot left over from another source keeps its old coverage.
        foreach (var slot in _playbackSessions.Values.Where(current =>
            ReferenceEquals(current.Cell, cell) &&
            current.ArchiveSourceKey.Equals(
                cell.ArchiveSourceKey,
                StringComparison.OrdinalIgnoreCase)))
        {
            if (IsCurrentPlaybackSlot(slot)
                && slot.Active?.Decoder.IsBufferedRecorderArchive == true)
            {
                // Do not retain a priming window published before the
                // selected wall date was resolved.
                slot.Active.Decoder.UpdateArchiveRange(range.Start, range.End);
            }
            // Every matching slot gets the new coverage, even if it is not current, so its gap
            // callbacks see fresh data if it becomes active.
            slot.ArchiveCoverage = coverage;
        }
    }

    /// <summary>
    /// The check ignores argument order and trims one second from each end so segments that merely
    /// touch the endpoints do not count. For example, 10:00:00 to 10:00:10 is checked as 10:00:01
    /// to 10:00:09. Spans of two seconds or less give low &gt;= high and return false.
    /// </summary>
    private static bool IsKnownRecorderArchiveGap(
        RecorderArchiveCoverage? coverage,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        var low = (from < to ? from : to).AddSeconds(1);
        var high = (from < to ? to : from).AddSeconds(-1);
        return coverage is not null
            && low < high
            && coverage.KnownRanges.Any(range => range.Start <= low && range.End >= high)
            && !coverage.Segments.Any(segment =>
                segment.StartUtc < high && segment.EndUtc > low);
    }

    /// <summary>
    /// Reports a jump across a file boundary. The start must be in the last tail seconds of a
    /// coalesced run, and the tail may be at most 5 s. The target must land after that run's end
    /// and at most one second into the next run. Example: a run ends 10:00:59.8 and the next starts
    /// 10:01:30; from 10:00:58 with a 2 s tail and to 10:01:30.5 gives true.
    /// </summary>
    private static bool IsKnownRecorderArchiveBoundaryGap(
        RecorderArchiveCoverage? coverage,
        DateTimeOffset from,
        DateTimeOffset to,
        TimeSpan tail)
    {
        if (coverage is null || to <= from || tail <= TimeSpan.Zero ||
            tail > TimeSpan.FromSeconds(5) ||
            !coverage.KnownRanges.Any(range => range.Start <= from && range.End >= to))
            return false;
        // Segments are sorted by start and merged when one starts at or before the running end, so
        // touching files form one run and only a real hole separates runs.
        var coalesced = new List<(DateTimeOffset Start, DateTimeOffset End)>();
        foreach (var segment in coverage.Segments.OrderBy(segment => segment.StartUtc))
        {
            // Files created as exact minute pairs are joined across the
            // ordinary minute boundary but never join through a missing file.
            if (coalesced.Count > 0 &&
                segment.StartUtc <= coalesced[^1].End)
                coalesced[^1] = (coalesced[^1].Start,
                    segment.EndUtc > coalesced[^1].End
                        ? segment.EndUtc : coalesced[^1].End);
            else
                coalesced.Add((segment.StartUtc, segment.EndUtc));
        }
        for (var index = 0; index + 1 < coalesced.Count; index++)
        {
            var current = coalesced[index];
            var next = coalesced[index + 1];
            if (from >= current.Start && from <= current.End
                && current.End - from <= tail
                && next.Start > current.End && to > current.End
                && to <= next.Start.AddSeconds(1)) return true;
        }
        return false;
    }

    /// <summary>
    /// Stops the requested cursor from getting more than one frame step ahead of the clock master's
    /// last presented frame. The step is max(0.15 s, speed / fps × 1.5): at 4× and 25 fps that is
    /// 0.24 s, while at 1× it is floored to 0.15 s. Without a master or a presented frame the
    /// request passes through.
    /// </summary>
    private DateTimeOffset ClampArchiveClockToDecodedMedia(
        DateTimeOffset requestedCursorUtc)
    {
        var master = ResolveArchiveClockMaster();
        if (master?.Active?.LastPresentedMediaPosition is not { } consumedMedia)
            return requestedCursorUtc;
        // Without a navigation timestamp the position is rebuilt as the slot start plus media
        // time, signed by direction.
        var consumedNavigation =
            master.Active.LastPresentedNavigationUtc
            ?? (master.ArchiveStartUtc + TimeSpan.FromTicks(
                consumedMedia.Ticks * master.ArchiveDirection));
        var frameRate = Math.Max(
            1,
            ResolvePresentationFramesPerSecond(master.Cell));
        var frameDuration = TimeSpan.FromSeconds(
            Math.Max(0.15, master.ArchiveSpeed / frameRate * 1.5));
        if (master.ArchiveDirection < 0)
            return requestedCursorUtc >= consumedNavigation - frameDuration
                ? requestedCursorUtc
                : consumedNavigation - frameDuration;
        return requestedCursorUtc <= consumedNavigation + frameDuration
            ? requestedCursorUtc
            : consumedNavigation + frameDuration;
    }

    /// <summary>
    /// Candidates are visible, file-by-file archive slots whose active session already shows a
    /// frame, with no prefetch or handover pending and no retry delay in force.
    /// </summary>
    private void EnsureArchiveSegmentPrefetch()
    {
        // The last frame remains visible while the next archive file opens
        // behind it.  It replaces buffering only after this no-frame item can
        // paint, keeping cut-to-cut handoff independent of the two-second
        // buffering threshold.
        var candidates = _playbackSessions.Values.Where(x =>
            x.IsArchive && x.Cell.IsVisibleInWall &&
            !x.Cell.IsServerArchiveMode && x.Active is not null &&
            !x.Active.Decoder.IsBufferedRecorderArchive &&
            x.Active.HasDecodedFrame && x.ArchivePrefetch is null &&
            x.ArchiveHandover is null &&
            x.NextArchivePrefetchAttemptUtc <= DateTimeOffset.UtcNow);
        foreach (var slot in candidates)
        {
            var cursor = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
            // The remaining span is measured toward ArchiveEndUtc, which lies before the cursor
            // when playing backward.
            var remaining = slot.ArchiveDirection >= 0
                ? slot.ArchiveEndUtc - cursor
                : cursor - slot.ArchiveEndUtc;
            // A slow cut must not begin an early handoff; keep waiting for
            // the nearer ten-second milestone.
            if (remaining <= TimeSpan.Zero ||
                remaining.TotalSeconds / Math.Max(
                    0.25, slot.ArchiveSpeed) > 10)
                continue;
            if (!TryResolveAdjacentArchiveRange(slot, out var startUtc,
                out var endUtc)) continue;
            // The prefetch is attached before the session is created; the candidate filter then
            // skips this slot on later passes.
            var prefetch = new ArchivePrefetch(startUtc, endUtc);
            slot.ArchivePrefetch = prefetch;
            try
            {
                prefetch.Session = CreateDecoderSession(
                    slot, StreamQuality.Sub, startUtc, endUtc,
                    true, null, null, true);
                ClientDiagnostics.Write("archive-segment-prefetch",
                    $"started camera={slot.CameraId} start={startUtc:O} end={endUtc:O} " +
                    $"speed={slot.ArchiveSpeed:0.##}");
            }
            catch (Exception exception)
            {
                // On failure the slot is freed and retried no sooner than two seconds later.
                slot.ArchivePrefetch = null;
                slot.NextArchivePrefetchAttemptUtc =
                    DateTimeOffset.UtcNow.AddSeconds(2);
                ClientDiagnostics.Write("archive-segment-prefetch",
                    exception.ToString());
            }
        }
    }

    private async Task LoadMapCameraPreviewAsync(int cameraId)
    {
        // cameraId is produced by the camera master list and the Leaflet
        // message contract; no path or URI is interpolated into HTML.
        _mapCameraPreviewLifetime?.Cancel();
        // The previous request is cancelled and disposed so only the newest click can reach the
        // map. The new source is linked to the window lifetime so closing the window cancels it.
        _mapCameraPreviewLifetime?.Dispose();
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token);
        _mapCameraPreviewLifetime = lifetime;
        try
        {
            var preview = await _connection.GetCameraPreviewAsync(
                cameraId, lifetime.Token);
            // The reference check drops a result whose request was replaced by a newer one while
            // awaiting, even if cancellation came too late.
            if (preview is null || lifetime.IsCancellationRequested ||
                !ReferenceEquals(lifetime, _mapCameraPreviewLifetime)
                || !_mapInitialized) return;
            var dataUri = "data:image/jpeg;base64," +
                Convert.ToBase64String(preview.Value.Jpeg);
            var caption = preview.Value.CapturedAtUtc
                .ToOffset(DeviceUtcOffset)
                .ToString("dd.MM.yyyy HH:mm:ss");
            // JSON serialization turns both strings into quoted, escaped JavaScript literals;
            // cameraId is an int and is written as a bare number.
            var dataUriLiteral = System.Text.Json.JsonSerializer.Serialize(
                dataUri, FlightProtocol.Json);
            var captionLiteral = System.Text.Json.JsonSerializer.Serialize(
                caption, FlightProtocol.Json);
            // The optional call skips silently when the page has not defined the preview function.
            await MapWebView.ExecuteScriptAsync(
                "window.flightMapCameraPreview?.(" +
                $"{cameraId}, {dataUriLiteral}, {captionLiteral});");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("map-preview",
                $"camera={cameraId}; error={exception.Message}");
        }
    }

    private void PromoteReadyArchivePrefetchesAtBoundary()
    {
        foreach (var slot in _playbackSessions.Values.Where(x =>
            x.IsArchive && x.Active is not null &&
            x.ArchivePrefetch?.Session?.HasDecodedFrame == true).ToArray())
        {
            // A read-ahead item is consumed only when its predecessor has
            // completed and only when its first paintable frame is available.
            // The cursor thereby remains monotonic even while WebView HTTP reads
            // for the next file are still in flight.
            var cursor = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
            // This is the same frame-step formula as ClampArchiveClockToDecodedMedia, so promotion
            // fires within one presented frame of the file's end.
            var frameDuration = TimeSpan.FromSeconds(Math.Max(0.15,
                slot.ArchiveSpeed /
                Math.Max(1, ResolvePresentationFramesPerSecond(slot.Cell)) *
                1.5));
            var boundaryReached = slot.ArchiveDirection >= 0
                ? cursor >= slot.ArchiveEndUtc - frameDuration
                : cursor <= slot.ArchiveEndUtc + frameDuration;
            if (boundaryReached)
                TryPromoteArchivePrefetch(slot, slot.Active!);
        }
    }

    /// <summary>
    /// Prefers the exact navigation time of the last presented frame. Otherwise it maps media time
    /// from the slot start along the direction and clamps it to the slot's span. Example: backward
    /// from 10:05 to 10:04 with 20 s of media gives 10:04:40.
    /// </summary>
    private static DateTimeOffset ResolveArchiveSlotCursor(
        PlaybackSlot slot, DateTimeOffset fallbackUtc)
    {
        if (slot.Active?.LastPresentedNavigationUtc is { } navigation)
            return navigation;
        if (slot.Active?.LastPresentedMediaPosition is not { } media)
            return fallbackUtc;
        var cursor = slot.ArchiveStartUtc + TimeSpan.FromTicks(
            media.Ticks * slot.ArchiveDirection);
        var low = slot.ArchiveStartUtc <= slot.ArchiveEndUtc
            ? slot.ArchiveStartUtc : slot.ArchiveEndUtc;
        var high = slot.ArchiveStartUtc >= slot.ArchiveEndUtc
            ? slot.ArchiveStartUtc : slot.ArchiveEndUtc;
        return cursor < low ? low : cursor > high ? high : cursor;
    }

    /// <summary>
    /// Going forward, the next file must end after the current end and start no earlier than one
    /// second before it; the earliest such file wins. Going backward, the result range starts at
    /// PlayableArchiveTailV2 of the predecessor and ends at its start, so it runs backward in time.
    /// </summary>
    private static bool TryResolveAdjacentArchiveRange(
        PlaybackSlot slot, out DateTimeOffset startUtc, out DateTimeOffset endUtc)
    {
        var tolerance = TimeSpan.FromSeconds(1);
        if (slot.ArchiveDirection >= 0)
        {
            var successor = slot.Cell.ArchiveSegments
                .Where(x => x.EndUtc > slot.ArchiveEndUtc &&
                    x.StartUtc >= slot.ArchiveEndUtc - tolerance)
                .OrderBy(x => x.StartUtc).FirstOrDefault();
            if (successor is not null)
            {
                startUtc = successor.StartUtc;
                endUtc = successor.EndUtc;
                return true;
            }
        }
        else
        {
            var predecessor = slot.Cell.ArchiveSegments
                .Where(x => x.StartUtc < slot.ArchiveEndUtc - tolerance &&
                    x.EndUtc <= slot.ArchiveEndUtc + tolerance)
                .OrderByDescending(x => x.EndUtc).FirstOrDefault();
            if (predecessor is not null)
            {
                startUtc = PlayableArchiveTailV2(predecessor);
                endUtc = predecessor.StartUtc;
                return true;
            }
        }
        startUtc = default;
        endUtc = default;
        return false;
    }

    /// <summary>
    /// Promotion is refused while the wall calendar is enabled and the next file starts beyond the
    /// wall cursor in the travel direction. For example, going forward with a start after
    /// ArchiveWallCalendar gives a positive product.
    /// </summary>
    private bool TryPromoteArchivePrefetch(
        PlaybackSlot slot, DecoderSession completedSession)
    {
        var prefetch = slot.ArchivePrefetch;
        if (prefetch?.Session is not { HasDecodedFrame: true } nextSession)
            return false;
        if (_archiveWallEnabled
            && (prefetch.StartUtc - ArchiveWallCalendar).Ticks *
                _archiveDirection > 0) return false;
        // The prefetch is cleared before the swap, so the promoted session can never be promoted a
        // second time.
        slot.ArchivePrefetch = null;
        slot.Active = nextSession; slot.ArchiveStartUtc = prefetch.StartUtc;
        slot.ArchiveEndUtc = prefetch.EndUtc;
        slot.Cell.ArchiveFrameReady = false;
        slot.Cell.IsArchiveMediaLoading = false;
        var clockMaster = ResolveArchiveClockMaster();
        // Only the clock master with the wall disabled re-seats the calendar. This restarts timing
        // at the adjacent file's start instead of carrying over time drifted from the previous
        // file.
        if (!_archiveWallEnabled && ReferenceEquals(clockMaster, slot))
        {
            // A starting segment continuously follows the wall clock; once it
            // has a frame, resume timing from the adjacent segment's start.
            SetArchiveCalendarCursor(prefetch.StartUtc);
            _archiveClockPrimed = false;
            RestartArchiveClock();
        }
        nextSession.Decoder.ReleasePrefetchedPlayback();
        // The completed session is disposed only after the new one is active, so the cell always
        // has a session holding a frame.
        DisposeDecoderSessionAsync(completedSession);
        ClientDiagnostics.Write("archive-segment-prefetch",
            $"promoted camera={slot.CameraId} start={prefetch.StartUtc:O} " +
            $"end={prefetch.EndUtc:O}");
        return true;
    }
}
