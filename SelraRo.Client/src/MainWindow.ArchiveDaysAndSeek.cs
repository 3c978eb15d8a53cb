/*
 * Loads device-local days of recordings and events for camera tiles in archive mode, handles seek,
 * play/pause and close actions, and moves the shared archive cursor on each playback tick. A seek
 * first parks every archive tile at the target, then loads any missing day, then commits the
 * calendar cursor and rebuilds subscriptions. It stops early when a newer request version has
 * appeared. EnsureArchiveRangeV2Async loads one tile's days one at a time behind that tile's
 * ArchiveLoadGate and merges them into the tile's segments. RefreshOpenArchiveTailsV2Async extends
 * today's data for tiles that share a camera and source key. The static helpers split UTC ranges
 * into device-local days, which start at midnight in DeviceUtcOffset and are clamped so none ends
 * after the current time.
 */
using SelraRo.Client.ViewModels;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.Controls;
using SelraRo.Contracts;
using Microsoft.Win32;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;

namespace SelraRo.Client;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Replaces the tile's segments with one whole device-local day. For example, with
    /// DeviceUtcOffset +03:00 a cursor at 22:30 UTC is 01:30 device time on the next day, so the
    /// day starts at 21:00 UTC on the cursor's own UTC day.
    /// </summary>
    private async Task LoadArchiveDayAsync(CameraCellViewModel cell, DateTimeOffset cursorUtc)
    {
        if (cell.Camera is null) return;
        // Normalises whatever offset the caller passed before shifting to device time, so
        // local.Date is always the device calendar date.
        var local = cursorUtc.ToUniversalTime().ToOffset(DeviceUtcOffset);
        var dayStartUtc = new DateTimeOffset(local.Date, DeviceUtcOffset).ToUniversalTime();
        // The visible calendar day changed, so its internal project scale must reset too.
        // Stale scales from older dates can otherwise make a fresh empty day look "unloaded".
        cell.ArchiveDayStartUtc = dayStartUtc;
        cell.ArchiveViewStartUtc = dayStartUtc;
        cell.ArchiveViewDuration = TimeSpan.FromDays(1);
        // The generation returned here is handed back in the finally block, so success, failure
        // and cancellation all close the same load.
        var loadGeneration = cell.BeginArchiveLoad(dayStartUtc, dayStartUtc.AddDays(1));
        try
        {
            var timeline = await _connection.GetArchiveTimelineAsync(cell.Camera.Id, dayStartUtc,
                dayStartUtc.AddDays(1), cell.ArchiveSourceKey, _lifetime.Token);
            // The tile may have left archive mode or switched camera while the request was
            // awaited; a late response is then dropped, but the finally block still ends the load.
            if (!cell.IsArchiveMode || cell.Camera?.Id != timeline.CameraId) return;
            cell.ArchiveSegments = timeline.Segments;
            // For today the loaded range stops at the present moment rather than device midnight;
            // the tail refresh later extends it.
            AddLoadedArchiveRangeV2(cell.LoadedArchiveRanges, dayStartUtc, dayStartUtc.AddDays(1) < DateTimeOffset.UtcNow ? dayStartUtc.AddDays(1) : DateTimeOffset.UtcNow);
                PublishRecorderArchiveCoverage(cell);
            cell.StatusLabel = timeline.Segments.Count == 0
                ? "За выбранные сутки записей нет"
                : "Архив устройства";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any failure other than shutdown cancellation clears the segments, so the new day
            // never shows the previous day's recordings. A shutdown cancellation leaves the
            // segments and status untouched.
            cell.ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
            cell.StatusLabel = "Архив недоступен: " + ex.Message;
        }
        finally
        {
            cell.EndArchiveLoad(loadGeneration);
        }
    }

    /// <summary>
    /// Each click takes a request version. If a newer click starts while this one awaits a day
    /// load, this handler returns without moving the cursor or rebuilding subscriptions.
    /// </summary>
    private async void ArchiveTimeline_SeekRequested(object? sender, ArchiveSeekEventArgs e)
    {
        var requestedCalendarUtc = e.CursorUtc;
        var requestVersion = BeginArchiveCalendarRequest(requestedCalendarUtc);
        // The clock is restarted and the generation bumped before any await, so playback ticks
        // stop extrapolating from the old position at once.
        RestartArchiveClock();
        _archiveGeneration++;
        // Snapshotted with ToArray because the awaits below can run while Cells changes.
        var archiveCells = _viewModel.Cells
            .Where(x => x.IsArchiveMode)
            .ToArray();
        foreach (var cell in archiveCells)
        {
            // All tiles are parked synchronously at the target, with their frame flag cleared and
            // session version bumped, before any slow day load begins.
            cell.ArchiveCursorUtc = requestedCalendarUtc;
            cell.ArchiveFrameReady = false;
            cell.ArchiveSessionVersion++;
            // The seek target is the current stable point. Do not reject it as
            // stale merely because the decoder has moved on while loading.
            RecordArchiveCalendarRequest(cell, requestedCalendarUtc);
        }

        foreach (var cell in archiveCells)
        {
            var targetDay = requestedCalendarUtc.ToOffset(DeviceUtcOffset).Date;
            if (cell.ArchiveDayStartUtc.ToOffset(DeviceUtcOffset).Date != targetDay)
            {
                // Only tiles whose loaded day differs from the target's device-local date are
                // reloaded; the rest keep their data.
                await LoadArchiveDayAsync(cell, requestedCalendarUtc);
            }
            // Checked after every tile, so a superseded click abandons the remaining tiles as
            // well.
            if (requestVersion != _archiveCalendarRequestVersion)
            {
                return;
            }
        }

        // The latest requested click becomes the final calendar cursor. Without
        // this, a slow preceding request can leave the UI cursor on an older
        // time while the recording frame has moved forward.
        SetArchiveCalendarCursor(requestedCalendarUtc);
        await RebuildSubscriptionsAsync(false);
    }

    /// <summary>
    /// Archive mode is cleared and the segments emptied before the rebuild, so the subscription
    /// rebuild sees this tile as live.
    /// </summary>
    private async Task ExitArchiveAsync(CameraCellViewModel cell)
    {
        cell.IsArchiveMode = false;
        cell.ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
        cell.StatusLabel = "Возврат к живому видео…";
        StopArchiveRuntimeWhenIdleV2();
        await RebuildSubscriptionsAsync(false);
    }


    private void UpdateArchiveCursorFromClockV2()
    {
        // Nothing moves while playback is paused; seeks set the cursor directly instead.
        if (!_archivePlaying) return;
        UpdateArchiveCursorForPlaybackTickV2(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Checked in order: workspace switching, wall mode, a missing master clock while the selected
    /// tile still owns its request, a pending seek on the master, and buffered decoder playback.
    /// Only when none applies is the synthetic clock used.
    /// </summary>
    private void UpdateArchiveCursorForPlaybackTickV2(DateTimeOffset nowUtc)
    {
        if (_operatorWorkspaceSwitching) return;
        if (_archiveWallEnabled)
        {
            TickArchiveWall(nowUtc);
            return;
        }
        var master = ResolveArchiveClockMaster();
        // A master-clock handoff deliberately clears ArchiveCursorUtc so every
        // visible tile can park at that one point.  Only bridge the empty cursor
        // when the selected tile still owns its archive request (for example the
        // one-frame delay after opening the first tile from live view).
        if (master is null && _viewModel.SelectedCell is { IsArchiveMode: true, Camera: not null } selected &&
            _viewModel.Cells.Contains(selected))
        {
            return;
        }
        // A seek still in flight on the master tile keeps its target; advancing the clock now
        // would override the click.
        if (master is not null && HasPendingArchiveCalendarRequest(master.Cell))
        {
            return;
        }
        // The decoded recorder frame owns this direction. Synthetic playback
        // time is kept outside the clock to avoid forward progress during reverse.
        if (master is { Active.Decoder.IsBufferedRecorderArchive: true })
        {
            if (master.Active.LastPresentedNavigationUtc is { } navigationUtc)
            {
                // The cursor follows the last frame the decoder actually presented, not elapsed
                // wall time.
                SetArchiveNavigationCursor(navigationUtc, master.Active.Decoder);
            }
            return;
        }

        // Example: base 10:00:00, 4 s elapsed, speed 2, direction -1 gives 10:00:00 − 8 s =
        // 09:59:52, which is then clamped to the decoded media.
        var elapsedTicks = (nowUtc - _archiveClockStartedUtc).Ticks;
        var next = _archiveClockBaseUtc + TimeSpan.FromTicks((long)(elapsedTicks * _archiveSpeed * _archiveDirection));
        SetArchiveCalendarCursor(ClampArchiveClockToDecodedMedia(next));
    }

    /// <summary>
    /// True only if the slot's session belongs to this exact tile object, is an archive session,
    /// and has a buffered recorder decoder. A slot reused by another tile does not count.
    /// </summary>
    private bool HasBufferedArchivePlayerV2(CameraCellViewModel cell)
    {
        return _playbackSessions.TryGetValue(cell.Slot, out var slot) &&
            ReferenceEquals(slot.Cell, cell) && slot.IsArchive &&
            slot.Active?.Decoder.IsBufferedRecorderArchive == true;
    }

    /// <summary>
    /// Returns true only when the tile's waiting state flipped and its session version was bumped.
    /// Every other path returns false, even when the cursor was updated from the player.
    /// </summary>
    private bool ReconcileArchiveClockCellV2(CameraCellViewModel cell)
    {
        if (cell.ArchivePlaybackFailed)
        {
            // A failed source/decoder needs its tile to be rebuilt. Any
            // generic cursor/wall reconciliation while it is in that state
            // would keep retrying the same broken archive forever.
            return false;
        }
        if (_archiveWallEnabled || !cell.IsVisibleInWall)
        {
            // Wall tiles have no per-cell clock. Never leave an old per-cell
            // cursor or old DateTimeOffset.MinValue waiting state active while
            // returning to the shared wall timeline.
            return ReconcileArchiveWallCell(cell);
        }
        if (HasBufferedArchivePlayerV2(cell))
        {
            // Buffered recorder playback owns the tile. The player's current
            // output time is the only safe direction-of-motion for this tile.
            // Without this, the generic one-second seek clock keeps moving in the
            // calendar direction while BackwardPlayback moves in the opposite
            // direction, causing the tile to jump backwards once per second.
            var player = _playbackSessions[cell.Slot];
            // The player's time is copied only when no seek is pending, so a fresh click is not
            // overwritten by a frame from before the seek.
            if (!HasPendingArchiveCalendarRequest(cell) && IsCurrentPlaybackSlot(player) && player.Active?.LastPresentedNavigationUtc is { } usableUtc)
            {
                cell.ArchiveCursorUtc = usableUtc;
            }
            return false;
        }
        // The shared cursor is copied first so ResolveArchiveCursorRequest starts from the current
        // global position.
        cell.ArchiveCursorUtc = _archiveCursorUtc;
        // A squandered archived window is not an empty recorder day. Do not let
        // the one-second clock present the generic record-waiting placeholder
        // while smooth recovery is already building the preceding chunk.
        var request = ResolveArchiveCursorRequest(cell);
        var calendarUtc = request.CalendarUtc;
        // The tile waits only if there is no recording at the requested time and the server cannot
        // carry playback across the gap.
        var waiting = !cell.HasRecordAt(calendarUtc) &&
            !CanContinueServerArchiveAcrossGap(cell, calendarUtc);
        // Never clear this here merely because "waiting=false". That is also
        // the reset used by a manual seek and by refreshing a loaded day, so
        // automatically dismissing a real gap placeholder would create the old
        // black period and then present the pre-gap image again.
        if (cell.IsArchiveWaitingForRecord == waiting)
        {
            return false;
        }
        cell.IsArchiveWaitingForRecord = waiting;
        if (!waiting)
        {
            // When a recording becomes available, the frame flag is cleared so the tile waits for
            // a fresh frame instead of keeping the placeholder image.
            cell.ArchiveFrameReady = false;
        }
        // Both transitions bump the session version so consumers rebuild the tile for its new
        // state.
        cell.ArchiveSessionVersion++;
        return true;
    }

    private void ApplySharedArchiveViewV2(CameraCellViewModel cell)
    {
        // Copies the window-wide zoom range onto the tile so all tiles show the same timeline
        // span.
        cell.ArchiveViewStartUtc = _archiveViewStartUtc;
        cell.ArchiveViewDuration = _archiveViewDuration;
    }

    /// <summary>
    /// Loads every device-local day in the range that is not yet loaded and merges it into the
    /// tile's segments. Example: a request for 10:00–14:00 at 12:00 is cut to 10:00–12:00; a
    /// request starting at 12:30 returns at once.
    /// </summary>
    private async Task EnsureArchiveRangeV2Async(CameraCellViewModel cell, DateTimeOffset fromUtc,
        DateTimeOffset toUtc, CancellationToken cancellationToken = default)
    {
        if (cell.Camera is null || !cell.IsArchiveMode) return;
        fromUtc = fromUtc.ToUniversalTime();
        toUtc = toUtc.ToUniversalTime();
        if (toUtc <= fromUtc) return;
        var now = DateTimeOffset.UtcNow;
        if (fromUtc >= now) return;
        if (toUtc > now) toUtc = now;
        if (toUtc <= fromUtc) return;
        // Shutdown, the caller's token, or the tile's own archive-load token each cancel the whole
        // operation.
        using var operationLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token, cancellationToken, cell.ArchiveLoadCancellationToken);
        var operationToken = operationLifetime.Token;
        try
        {
            // The gate serialises loads per tile. A second overlapping call waits here, then skips
            // any day the first call added to LoadedArchiveDays.
            await cell.ArchiveLoadGate.WaitAsync(operationToken);
        }
        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
        {
            // Returning before the try block matters: the gate was never acquired, so it must not
            // be released.
            return;
        }
        try
        {
            var camera = cell.Camera;
            // Re-checked after waiting for the gate, because the tile may have changed camera or
            // left archive mode meanwhile.
            if (camera is null || !cell.IsArchiveMode) return;
            var cameraId = camera.Id;
            var archiveSource = cell.ArchiveSourceKey;
            // Days come back ordered by closeness to the current cursor, so the day being watched
            // is fetched first.
            var dayRanges = GetArchiveDayRangesV2(fromUtc, toUtc, _archiveCursorUtc);
            foreach (var dayRange in dayRanges)
            {
                // Events are queued for every day, including days already loaded;
                // QueueArchiveEventsLoadV2 skips duplicates itself.
                QueueArchiveEventsLoadV2(cell, cameraId, dayRange);
                if (cell.LoadedArchiveDays.Contains(dayRange.Day)) continue;
                var loadGeneration = cell.BeginArchiveLoad(dayRange.StartUtc, dayRange.EndUtc);
                try
                {
                    ArchiveTimelineResponse? timeline = null;
                    Exception? loadError = null;
                    // The Dahua consolidation integration reports successful
                    // manual FindFile indexing faster than the older native
                    // paths. Keep its bounded request below the client's
                    // 30-second control timeout so the service can retry the
                    // next document or caller without a hung tile.
                    var useConsolidatedDeviceIndex =
                        string.Equals(archiveSource, "dahua_device", StringComparison.OrdinalIgnoreCase);
                    // One attempt of 12 s for this source key; otherwise two attempts of 15 s with
                    // a 350 ms pause, about 30.35 s in the worst case.
                    var maximumAttempts = useConsolidatedDeviceIndex ? 1 : 2;
                    var attemptTimeout = useConsolidatedDeviceIndex
                        // Calendar opening prefers the same bounded manual
                        // locator used by the first playback possibility point.
                        // The exhaustive consolidation index can keep polling
                        // for tens of seconds and looked like a stuck tile.
                        ? TimeSpan.FromSeconds(12)
                        : TimeSpan.FromSeconds(15);
                    for (var attempt = 1; attempt <= maximumAttempts && timeline is null; attempt++)
                    {
                        // A per-attempt source with CancelAfter lets the timeout cancel only this
                        // attempt, while cancelling the operation still cancels it too.
                        using var attemptLifetime = CancellationTokenSource.CreateLinkedTokenSource(operationToken);
                        attemptLifetime.CancelAfter(attemptTimeout);
                        try
                        {
                            timeline = await _connection.GetArchiveTimelineAsync(
                                cameraId, dayRange.StartUtc, dayRange.EndUtc, archiveSource, attemptLifetime.Token);
                        }
                        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
                        {
                            // A cancelled operation returns, and the outer finally releases the
                            // gate. A timeout of only this attempt becomes a TimeoutException
                            // below and the loop continues.
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            loadError = new TimeoutException($"Индекс архива не получен за {attemptTimeout.TotalSeconds:0} секунд.");
                        }
                        catch (Exception ex)
                        {
                            loadError = ex;
                        }
                        // A short recorder timeout is often a failed socket or a
                        // one-off device hiccup rather than a day without records.
                        // Retry once below the user's visible opening delay; a
                        // genuinely empty day still ends with an empty path.
                        if (timeline is null && attempt < maximumAttempts)
                        {
                            // If this pause is cancelled, its exception reaches the catch after
                            // the day's try block, which returns.
                            await Task.Delay(TimeSpan.FromMilliseconds(350), operationToken);
                        }
                    }
                    // All attempts failed, so the day is not added to LoadedArchiveDays and a
                    // later call will fetch it again. The remaining days are still processed.
                    if (timeline is null)
                    {
                        cell.StatusLabel = "Архив отвечает медленно · повторите открытие";
                        cell.IsArchiveMediaLoading = false;
                        cell.IsArchiveWaitingForRecord = true;
                        if (loadError is not null)
                        {
                            ClientDiagnostics.Write("archive-timeline-load",
                                $"camera={cameraId} source={archiveSource} day={dayRange.Day}: {loadError}");
                        }
                        continue;
                    }
                    // A response for a camera or source key the tile no longer shows is discarded
                    // without marking the day as loaded.
                    if (!cell.IsArchiveMode || cell.Camera?.Id != cameraId ||
                        !cell.ArchiveSourceKey.Equals(archiveSource, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Merged with the existing segments, unlike LoadArchiveDayAsync, which
                    // replaces them.
                    cell.ArchiveSegments = MergeArchiveSegmentsV2(cell.ArchiveSegments.Concat(timeline.Segments));
                    // Track which days genuinely have recorder data, by the same
                    // camera-local date the calendar uses and by its span. Padded
                    // neighbour days hold none of their own footage, so hiding
                    // their slider is what makes playback halt flush at the end
                    // of the recorded day instead of running into the padding.
                    UpdateRecordedArchiveDaysV2(cell, timeline.Segments);
                    cell.LoadedArchiveDays.Add(dayRange.Day);
                    var loadedThrough = dayRange.EndUtc < DateTimeOffset.UtcNow ? dayRange.EndUtc : DateTimeOffset.UtcNow;
                    // The loaded-through point only moves forward; the tail refresh starts from
                    // it.
                    if (!cell.ArchiveLoadedThroughUtc.TryGetValue(dayRange.Day, out var previousLoaded) || loadedThrough > previousLoaded)
                    {
                        cell.ArchiveLoadedThroughUtc[dayRange.Day] = loadedThrough;
                    }
                    AddLoadedArchiveRangeV2(cell.LoadedArchiveRanges, dayRange.StartUtc, dayRange.EndUtc);
                PublishRecorderArchiveCoverage(cell);
                    // A live index request can finish with day=[] while the
                    // active decoder is still on PendingSource.  Re-evaluate the
                    // already-complete response immediately; otherwise the tile
                    // can remain latched in a false no-record state forever.
                    cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                    // The revision bump tells calendar consumers that the segment set changed.
                    cell.ArchiveCalendarRevision++;
                    // Replacing one long local response with day and lookahead
                    // ranges must release that response before the next query.
                    timeline = null;
                    loadError = null;
                }
                catch (OperationCanceledException) when (operationToken.IsCancellationRequested) { return; }
                catch { }
                finally
                {
                    cell.EndArchiveLoad(loadGeneration);
                }
                // Yielding at background priority between days lets the UI render each merged day
                // before the next request.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
        finally
        {
            // Runs only after WaitAsync succeeded, so each acquired gate is released exactly once.
            cell.ArchiveLoadGate.Release();
        }
    }

    private void QueueArchiveEventsLoadV2(CameraCellViewModel cell, int cameraId, ArchiveDayRange dayRange)
    {
        // Skips a day already loaded or already loading; the set's Add also reserves the day, so
        // concurrent callers start only one load.
        if (cell.LoadedArchiveEventDays.Contains(dayRange.Day) ||
            !cell.LoadingArchiveEventDays.Add(dayRange.Day))
        {
            return;
        }
        // Started without awaiting so event loading never holds up the timeline load or the gate.
        _ = LoadArchiveEventsV2Async(cell, cameraId, dayRange);
    }

    /// <summary>
    /// Loads one device-local day of events for a tile and merges them into its events. The day
    /// reserved in LoadingArchiveEventDays is released whatever happens, and only an answer that
    /// still fits the tile marks the day loaded, so a failed day is asked for again later.
    /// </summary>
    private async Task LoadArchiveEventsV2Async(CameraCellViewModel cell, int cameraId, ArchiveDayRange dayRange)
    {
        try
        {
            var response = await _connection.GetArchiveEventsAsync(cameraId, dayRange.StartUtc, dayRange.EndUtc, _lifetime.Token);
            if (!cell.IsArchiveMode || cell.Camera?.Id != cameraId) return;
            if (response?.Events is { Count: > 0 } events)
                cell.ArchiveEvents = MergeArchiveEventsV2(cell.ArchiveEvents.Concat(events));
            cell.LoadedArchiveEventDays.Add(dayRange.Day);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("archive-events-load", $"camera={cameraId} day={dayRange.Day}: {ex.Message}");
        }
        finally
        {
            cell.LoadingArchiveEventDays.Remove(dayRange.Day);
        }
    }

    /// <summary>
    /// Keeps one event per (DoorId, Id, TimestampUtc) key, the first one seen, then sorts by time
    /// and then by DoorId.
    /// </summary>
    private static IReadOnlyList<ArchiveEventDescriptor> MergeArchiveEventsV2(
        IEnumerable<ArchiveEventDescriptor> source)
        => source.GroupBy(event_ => (event_.DoorId, event_.Id, event_.TimestampUtc))
            .Select(group => group.First())
            .OrderBy(event_ => event_.TimestampUtc).ThenBy(event_ => event_.DoorId)
            .ToArray();

    private async Task RefreshOpenArchiveTailsV2Async()
    {
        // A refresh that is already running makes this call return at once; the finally block
        // always clears the flag.
        if (Interlocked.CompareExchange(ref _archiveTailRefreshActive, 1, 0) != 0) return;
        try
        {
            var nowUtc = DateTimeOffset.UtcNow;
            // Today is the device-local calendar date, so the tail follows the calendar shown to
            // the operator.
            var today = DateOnly.FromDateTime(nowUtc.ToOffset(DeviceUtcOffset).Date);
            var dayStartUtc = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            // Grouped by camera and source key so one request serves every tile showing the same
            // feed.
            var groups = _viewModel.Cells
                .Where(cell => cell is { IsArchiveMode: true, Camera: not null })
                .GroupBy(cell => (cell.Camera!.Id, cell.ArchiveSourceKey))
                .ToArray();
            foreach (var group in groups)
            {
                var cell = group.First();
                // Only tails that the first tile of the group has already loaded for today are
                // extended.
                if (!cell.LoadedArchiveDays.Contains(today)) continue;
                // Re-reads 15 s before the last loaded point to pick up segments still being
                // written; without such a point the last 5 minutes are taken.
                var fromUtc = cell.ArchiveLoadedThroughUtc.TryGetValue(today, out var loadedThrough)
                    ? loadedThrough.AddSeconds(-15)
                    : nowUtc.AddMinutes(-5);
                if (fromUtc < dayStartUtc) fromUtc = dayStartUtc;
                // Skips windows under one second, which can happen just after device midnight once
                // the start is clamped to the start of the day.
                if (fromUtc >= nowUtc.AddSeconds(-1)) continue;
                ArchiveTimelineResponse timeline;
                try
                {
                    timeline = await _connection.GetArchiveTimelineAsync(
                        group.Key.Id, fromUtc, nowUtc, group.Key.ArchiveSourceKey, _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                catch { continue; }
                ArchiveEventsResponse? archiveEvents = null;
                try
                {
                    archiveEvents = await _connection.GetArchiveEventsAsync(
                        group.Key.Id, fromUtc, nowUtc, _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                catch { }
                // Filtered again because tiles may have left archive mode or switched camera
                // during the awaits.
                foreach (var target in group.Where(cell => cell is { IsArchiveMode: true, Camera: not null } &&
                    cell.Camera!.Id == group.Key.Id &&
                    cell.ArchiveSourceKey.Equals(group.Key.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)))
                {
                    target.ArchiveSegments = MergeArchiveSegmentsV2(target.ArchiveSegments.Concat(timeline.Segments));
                    if (archiveEvents?.Events is { Count: > 0 } events)
                        target.ArchiveEvents = MergeArchiveEventsV2(target.ArchiveEvents.Concat(events));
                    UpdateRecordedArchiveDaysV2(target, timeline.Segments);
                    // Set to now directly, so the next refresh starts 15 s before this moment.
                    target.ArchiveLoadedThroughUtc[today] = nowUtc;
                PublishRecorderArchiveCoverage(target);
                    target.IsArchiveWaitingForRecord = !target.HasRecordAt(_archiveCursorUtc);
                    target.ArchiveCalendarRevision++;
                }
                archiveEvents = null;
            }
        }
        finally
        {
            Interlocked.Exchange(ref _archiveTailRefreshActive, 0);
        }
    }

    /// <summary>
    /// Splits the range into device-local days and sorts them by distance from a focus day, with
    /// earlier days first on a tie. With focus D and days D−2 to D+1 the order is D, D−1, D+1, D−2.
    /// </summary>
    private static IReadOnlyList<ArchiveDayRange> GetArchiveDayRangesV2(DateTimeOffset fromUtc,
        DateTimeOffset toUtc, DateTimeOffset cursorUtc)
    {
        var nowUtc = DateTimeOffset.UtcNow;
        fromUtc = fromUtc.ToUniversalTime();
        // Archive media cannot exist in the future.  Keeping the range open at
        // a fixed future date made an empty "today" chunk unload itself forever
        // while the ordering below preferentially queried tomorrow and beyond.
        toUtc = toUtc.ToUniversalTime() > nowUtc ? nowUtc : toUtc.ToUniversalTime();
        if (toUtc <= fromUtc) return Array.Empty<ArchiveDayRange>();
        var firstDay = DateOnly.FromDateTime(fromUtc.ToOffset(DeviceUtcOffset).Date);
        // One tick is subtracted so an end that falls exactly at device midnight does not add the
        // following day.
        var lastDay = DateOnly.FromDateTime(toUtc.AddTicks(-1).ToOffset(DeviceUtcOffset).Date);
        // The focus is the cursor when it lies inside the range, otherwise the range's midpoint.
        var focusUtc = cursorUtc >= fromUtc && cursorUtc < toUtc ? cursorUtc :
            fromUtc + TimeSpan.FromTicks((toUtc - fromUtc).Ticks / 2);
        var priorityDay = DateOnly.FromDateTime(focusUtc.ToOffset(DeviceUtcOffset).Date);
        var ranges = new List<ArchiveDayRange>();
        for (var day = firstDay; day <= lastDay; day = day.AddDays(1))
        {
            var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            // Days starting after now are skipped, and today's range ends at now.
            if (start >= nowUtc) continue;
            var end = start.AddDays(1);
            if (end > nowUtc) end = nowUtc;
            ranges.Add(new ArchiveDayRange(day, start, end));
        }
        return ranges
            .OrderBy(range => Math.Abs(range.Day.DayNumber - priorityDay.DayNumber))
            .ThenBy(range => range.Day > priorityDay ? 1 : 0)
            .ThenByDescending(range => range.Day)
            .ToArray();
    }

    /// <summary>
    /// Gives the device-local day containing the anchor, with its end clamped to now.
    /// </summary>
    private static (DateTimeOffset Start, DateTimeOffset End) GetArchiveDayBoundsV2(DateTimeOffset anchorUtc)
    {
        var day = DateOnly.FromDateTime(anchorUtc.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
        var end = start.AddDays(1);
        var now = DateTimeOffset.UtcNow;
        return (start, end > now ? now : end);
    }

    /// <summary>
    /// Widens the span by one whole device-local day on each side. Example: a range inside day D
    /// gives device midnight of D−1 up to device midnight of D+2, clamped to now.
    /// </summary>
    private static (DateTimeOffset Start, DateTimeOffset End) GetArchiveNeighborRangeV2(
        DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        var firstDay = DateOnly.FromDateTime(fromUtc.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        // An empty or inverted range falls back to fromUtc, so lastDay is never before firstDay.
        var lastAnchor = toUtc > fromUtc ? toUtc.AddTicks(-1) : fromUtc;
        var lastDay = DateOnly.FromDateTime(lastAnchor.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        var previous = firstDay.AddDays(-1);
        var next = lastDay.AddDays(1);
        var start = new DateTimeOffset(previous.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
        var end = new DateTimeOffset(next.AddDays(1).ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
        var now = DateTimeOffset.UtcNow;
        return (start, end > now ? now : end);
    }

    /// <summary>
    /// Sorts and merges the ranges in place. Overlapping or touching ranges join: [10:00,12:00) and
    /// [12:00,14:00) become [10:00,14:00), while [10:00,12:00) and [13:00,14:00) stay separate.
    /// </summary>
    private static void AddLoadedArchiveRangeV2(List<(DateTimeOffset Start, DateTimeOffset End)> ranges,
        DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        var merged = new List<(DateTimeOffset Start, DateTimeOffset End)>();
        foreach (var range in ranges.Append((Start: fromUtc, End: toUtc)).OrderBy(x => x.Start))
        {
            if (merged.Count == 0 || range.Start > merged[^1].End)
                merged.Add(range);
            else if (range.End > merged[^1].End)
                merged[^1] = (merged[^1].Start, range.End);
        }
        ranges.Clear();
        ranges.AddRange(merged);
    }

}
