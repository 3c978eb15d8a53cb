/*
 * Moves the shared archive cursor to recorded video and turns archive mode on or off for one cell
 * or for the whole wall. Opening a cell sets its source and copies the shared direction, speed and
 * view onto it. It then loads the segment index for the cursor's day and, if no archive cell has a
 * record at the cursor, jumps to the nearest record before rebuilding subscriptions. The gap seek
 * either pauses every archive cell at a boundary or moves the cursor, recentres the view and
 * invalidates only the cells whose server transport cannot cover the new position. Leaving archive
 * mode clears the cell and stops the shared runtime once no cell remains in archive mode.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{



    /// <summary>
    /// Returns true only when the cursor actually moved to a record. With preferPlaybackDirection
    /// it searches only ahead of or behind the cursor in the current direction and pauses at the
    /// boundary when nothing is found; without it, it takes the nearest position on either side.
    /// </summary>
    private async Task<bool> MoveArchiveCursorToNearestRecordV2Async(bool preferPlaybackDirection)
    {
        // Only one seek runs at a time: a concurrent call returns false at once, and the finally
        // block clears the flag again.
        if (Interlocked.CompareExchange(ref _archiveGapSeekActive, 1, 0) != 0) return false;
        try
        {
            var archiveCells = _viewModel.Cells.Where(x => x.IsArchiveMode && x.Camera != null).ToArray();
            // There is nothing to do when no camera cell is in archive mode or when one of them
            // already has a record at the cursor.
            if (archiveCells.Length == 0 || archiveCells.Any(x => x.HasRecordAt(_archiveCursorUtc))) return false;
            var day = GetArchiveDayBoundsV2(_archiveCursorUtc);
            await EnsureArchiveRangeForAllAsync(day.Start, day.End);
            // The check is repeated because the freshly loaded day index may show a record at the
            // cursor.
            if (archiveCells.Any(x => x.HasRecordAt(_archiveCursorUtc))) return false;

            var segments = archiveCells.SelectMany(x => x.ArchiveSegments).ToArray();
            DateTimeOffset? nearest = null;
            // Forward play takes the earliest segment start after the cursor, and reverse play
            // takes the latest playable tail of a segment ending at or before the cursor. A
            // direction of 0 finds nothing and falls through to the boundary pause.
            if (preferPlaybackDirection && _archiveDirection > 0)
                nearest = segments.Where(x => x.StartUtc > _archiveCursorUtc).Min(x => (DateTimeOffset?)x.StartUtc);
            else if (preferPlaybackDirection && _archiveDirection < 0)
                nearest = segments.Where(x => x.EndUtc <= _archiveCursorUtc)
                    .Max(x => (DateTimeOffset?)PlayableArchiveTailV2(x));
            // Without a preferred direction, the loaded segments are tried first.
            if (nearest == null && !preferPlaybackDirection && segments.Length > 0)
                nearest = NearestArchivePositionV2(segments, _archiveCursorUtc);
            // If the loaded segments give nothing, every cell is searched in parallel and the
            // result closest by absolute ticks wins. For example, candidates 3 minutes before and
            // 5 minutes after the cursor pick the earlier one.
            if (nearest == null && !preferPlaybackDirection)
                nearest = (await Task.WhenAll(archiveCells.Select(x => FindNearestRecordV2Async(x, _archiveCursorUtc, true))))
                    .Where(x => x != null)
                    .OrderBy(x => Math.Abs((x!.Value - _archiveCursorUtc).Ticks))
                    .FirstOrDefault();
            // Nothing lies in the play direction, so play stops at the terminal boundary. Each
            // cell freezes its ready frame, and the session version bump makes the rebuild below
            // replace its session.
            if (nearest == null && preferPlaybackDirection)
            {
                _archivePlaying = false;
                _archiveClockPrimed = false;
                foreach (var cell in archiveCells)
                {
                    if (cell.ArchiveFrameReady && cell.Frame is { } terminalFrame)
                        cell.Frame = SnapshotArchiveFrame(terminalFrame);
                    cell.ArchiveCursorUtc = _archiveCursorUtc;
                    cell.IsArchivePlaying = false;
                    cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                    cell.IsArchiveMediaLoading = false;
                    cell.ArchiveSessionVersion++;
                }
                await RebuildSubscriptionsAsync();
                ClientDiagnostics.Write("archive-playback-boundary", $"paused at terminal boundary direction={_archiveDirection} cursor={_archiveCursorUtc:O}");
                return false;
            }
            // No record exists on either side, so every cell is left waiting and paused, with no
            // version change and no rebuild.
            if (nearest == null && !preferPlaybackDirection)
            {
                _archivePlaying = false;
                _archiveClockPrimed = false;
                foreach (var cell in archiveCells)
                {
                    cell.ArchiveCursorUtc = _archiveCursorUtc;
                    cell.IsArchivePlaying = false;
                    cell.IsArchiveWaitingForRecord = true;
                    cell.IsArchiveMediaLoading = false;
                }
                return false;
            }

            // A nearest position equal to the cursor restarts nothing and counts as no move.
            if (nearest == null || nearest.Value == _archiveCursorUtc) return false;
            var position = nearest.Value;
            _archiveCursorUtc = position;
            _archiveClockPrimed = false;
            RestartArchiveClock();
            // A position outside the visible window recentres the window on it; a one-day view,
            // for example, starts twelve hours before the position. The index for the new
            // neighbourhood is then loaded.
            if (position < _archiveViewStartUtc ||
                position >= _archiveViewStartUtc + _archiveViewDuration)
            {
                _archiveViewStartUtc = position - TimeSpan.FromTicks(_archiveViewDuration.Ticks / 2);
                foreach (var cell in archiveCells) ApplySharedArchiveViewV2(cell);
                var neighborhood = GetArchiveNeighborRangeV2(_archiveViewStartUtc,
                    _archiveViewStartUtc + _archiveViewDuration);
                await EnsureArchiveRangeForAllAsync(neighborhood.Start, neighborhood.End);
            }

            var needsTransportChange = false;
            foreach (var cell in archiveCells)
            {
                cell.ArchiveCursorUtc = position;
                cell.IsArchivePlaying = _archivePlaying;
                cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(position);
                // A server session already streaming over this position in the same direction is
                // kept and only its decoder clocks are rebased. Every other cell is invalidated,
                // and one rebuild covers them all.
                if (CanReuseServerArchiveTransport(cell, position))
                {
                    if (_playbackSessions.TryGetValue(cell.Slot, out var reusableSlot))
                        foreach (var session in reusableSlot.AllSessions())
                            session.Decoder.RebasePlaybackClock();
                    continue;
                }
                cell.ArchiveFrameReady = false;
                cell.IsArchiveMediaLoading = true;
                cell.ArchiveSessionVersion++;
                needsTransportChange = true;
            }
            if (needsTransportChange) await RebuildSubscriptionsAsync();
            return true;
        }
        finally { Interlocked.Exchange(ref _archiveGapSeekActive, 0); }
    }

    /// <summary>
    /// True only while playing on a reusable server archive slot when a segment in the play
    /// direction starts or ends before the slot's far bound, ArchiveEndUtc, so the current stream
    /// can carry playback over the gap.
    /// </summary>
    private bool CanContinueServerArchiveAcrossGap(CameraCellViewModel cell, DateTimeOffset cursorUtc)
    {
        if (!_archivePlaying || !cell.IsServerArchiveMode ||
            !_playbackSessions.TryGetValue(cell.Slot, out var slot) || !slot.IsArchive)
            return false;
        if (!CanReuseServerArchiveTransport(cell, cursorUtc)) return false;
        return _archiveDirection < 0
            ? cell.ArchiveSegments.Any(x => x.EndUtc <= cursorUtc && x.EndUtc > slot.ArchiveEndUtc)
            : cell.ArchiveSegments.Any(x => x.StartUtc > cursorUtc && x.StartUtc < slot.ArchiveEndUtc);
    }

    /// <summary>
    /// Reuse needs a server archive cell with an archive slot in the same direction and a cursor
    /// inside the slot range. Forward the range is start inclusive and end exclusive; reverse runs
    /// down from ArchiveStartUtc, so a reverse slot from 10:00 to 09:00 accepts 10:00 but not
    /// 09:00.
    /// </summary>
    private bool CanReuseServerArchiveTransport(CameraCellViewModel cell, DateTimeOffset cursorUtc)
    {
        if (!cell.IsServerArchiveMode || !_playbackSessions.TryGetValue(cell.Slot, out var slot) ||
            !slot.IsArchive || slot.ArchiveDirection != _archiveDirection) return false;
        return _archiveDirection < 0
            ? cursorUtc <= slot.ArchiveStartUtc && cursorUtc > slot.ArchiveEndUtc
            : cursorUtc >= slot.ArchiveStartUtc && cursorUtc < slot.ArchiveEndUtc;
    }

    /// <summary>
    /// Segments are sorted by start, then by record type, and each one joins the last result when
    /// it has the same type and starts at most one second after that result's end. Same-type
    /// 10:00–10:05 and 10:05:01–10:10 merge into 10:00–10:10, while a segment of another type in
    /// between blocks the merge.
    /// </summary>
    private static IReadOnlyList<ArchiveSegmentDescriptor> MergeArchiveSegmentsV2(
        IEnumerable<ArchiveSegmentDescriptor> source)
    {
        var result = new List<ArchiveSegmentDescriptor>();
        foreach (var segment in source.OrderBy(x => x.StartUtc).ThenBy(x => x.RecordType))
        {
            if (result.Count > 0 &&
                result[^1].RecordType == segment.RecordType &&
                segment.StartUtc <= result[^1].EndUtc.AddSeconds(1))
            {
                var end = segment.EndUtc > result[^1].EndUtc ? segment.EndUtc : result[^1].EndUtc;
                result[^1] = result[^1] with { EndUtc = end };
            }
            else result.Add(segment);
        }
        return result;
    }

    /// <summary>
    /// The flag and the disabled button block re-entry during the transition, and the finally block
    /// recomputes the button from the cells even if the transition throws.
    /// </summary>
    private async void GlobalArchiveToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button || _globalArchiveTransition) return;
        _globalArchiveTransition = true;
        button.IsEnabled = false;
        try
        {
            if (button.IsChecked == true) await EnterArchiveModeV2Async();
            else await ExitGlobalArchiveModeV2Async();
        }
        finally
        {
            _globalArchiveTransition = false;
            UpdateGlobalArchiveToggleStateV2();
        }
    }

    private async Task ExitGlobalArchiveModeV2Async()
    {
        foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode).ToArray()) ClearArchiveModeV2(cell);
        StopArchiveRuntimeWhenIdleV2();
        await RebuildSubscriptionsAsync();
    }
    /// <summary>
    /// Runs only once no cell is in archive mode; it then stops shared play and cancels background
    /// index loads and any pending view load.
    /// </summary>
    private void StopArchiveRuntimeWhenIdleV2()
    {
        if (_viewModel.Cells.Any(x => x.IsArchiveMode)) return;
        _archivePlaying = false;
        _archiveClockPrimed = false;
        CancelArchiveBackgroundLoadsV2();
        _archiveViewLoadLifetime?.Cancel();
    }
    /// <summary>
    /// Only visible wall cells with a camera and an archive count. The toggle is checked when all
    /// of them are in archive mode, and disabled when there are none or a transition is running.
    /// </summary>
    private void UpdateGlobalArchiveToggleStateV2()
    {
        if (!IsInitialized || GlobalArchiveToggle == null) return;
        var cells = _viewModel.Cells.Where(x => x.IsVisibleInWall && x.Camera != null && x.HasArchive).ToArray();
        GlobalArchiveToggle.IsChecked = cells.Length > 0 && cells.All(x => x.IsArchiveMode);
        GlobalArchiveToggle.IsEnabled = !_globalArchiveTransition && cells.Length > 0;
    }
    /// <summary>
    /// The index state is only suspended here; SetArchiveSourceV2 resets it, and only when the
    /// source changes.
    /// </summary>
    private static void ClearArchiveModeV2(CameraCellViewModel cell) { cell.IsArchiveMode = false; cell.SuspendArchiveIndexState(); }

    /// <summary>
    /// A blank source means server archive. An unchanged source (compared without case) keeps the
    /// index, while a new one resets it and bumps the session version. The camera's source is
    /// remembered either way, using id 0 when the cell has no camera.
    /// </summary>
    private void SetArchiveSourceV2(CameraCellViewModel cell, string source)
    {
        source = string.IsNullOrWhiteSpace(source) ? "server_archive" : source;
        if (cell.ArchiveSourceKey.Equals(source, StringComparison.OrdinalIgnoreCase))
        {
            _monitorCoordinator.RememberArchiveSource(cell.Camera?.Id ?? 0, source);
            return;
        }
        cell.ResetArchiveIndexState();
        cell.ArchiveSourceKey = source;
        cell.ArchiveSessionVersion++;
        _monitorCoordinator.RememberArchiveSource(cell.Camera?.Id ?? 0, source);
    }

    /// <summary>
    /// Clicking the source that is already open leaves archive mode; any other click enters archive
    /// mode or switches the source. A "device" tag maps to the cell's device source key, and no tag
    /// maps to server archive.
    /// </summary>
    private async void ArchiveToggleV2_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera == null || !cell.HasArchive) return;
        var requestedSource = (sender as FrameworkElement)?.Tag as string;
        if (requestedSource?.Equals("device", StringComparison.OrdinalIgnoreCase) == true) requestedSource = cell.DeviceArchiveSourceKey;
        requestedSource = string.IsNullOrWhiteSpace(requestedSource) ? "server_archive" : requestedSource;
        if (cell.IsArchiveMode && cell.ArchiveSourceKey.Equals(requestedSource, StringComparison.OrdinalIgnoreCase))
        {
            await ExitArchiveV2Async(cell);
            return;
        }
        // start is true when the cell was already in archive mode and is only switching source;
        // such a cell drops its frame and rebuilds before loading.
        var start = cell.IsArchiveMode;
        var others = _viewModel.Cells.Where(x => x.IsArchiveMode && x != cell).ToArray();
        // The first archive cell opens a view of the device-local day holding the cursor. For
        // example, 22:30 UTC at +03:00 is 01:30 local, so the view starts at 21:00 UTC.
        var openingGlobalArchive = !start && others.Length == 0;
        if (cell == _ptz3dModeCell) DeactivatePtz3dMode();
        _viewModel.SelectedCell = cell;
        if (start) CancelArchiveBackgroundLoadsV2();
        SetArchiveSourceV2(cell, requestedSource);
        // The shared play state follows the other archive cells and is paused when there are none.
        if (!start) _archivePlaying = others.Any(x => x.IsArchivePlaying);
        cell.IsArchiveMode = true;
        cell.ArchiveDirection = _archiveDirection;
        cell.ArchiveSpeed = _archiveSpeed;
        cell.ArchiveSpeedIndex = _archiveSpeedIndex;
        if (openingGlobalArchive)
        {
            _archiveClockPrimed = false;
            var localDate = _archiveCursorUtc.ToOffset(DeviceUtcOffset);
            _archiveViewStartUtc = new DateTimeOffset(localDate.Date, DeviceUtcOffset).ToUniversalTime();
            _archiveViewDuration = TimeSpan.FromDays(1);
        }
        ApplySharedArchiveViewV2(cell);

        if (start)
        {
            cell.Frame = null;
            cell.IsPlaying = false;
            cell.IsArchiveWaitingForRecord = true;
            await RebuildSubscriptionsAsync();
        }

        var openedDay = GetArchiveDayBoundsV2(_archiveCursorUtc);
        await EnsureArchiveRangeV2Async(cell, openedDay.Start, openedDay.End);
        // If no archive cell has a record at the cursor after loading, play stops and the cursor
        // jumps to the nearest record on either side.
        if (!_viewModel.Cells.Where(x => x.IsArchiveMode).Any(x => x.HasRecordAt(_archiveCursorUtc)))
        {
            _archivePlaying = false;
            await MoveArchiveCursorToNearestRecordV2Async(false);
        }
        cell.ArchiveCursorUtc = _archiveCursorUtc;
        cell.IsArchivePlaying = _archivePlaying;
        cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
        cell.ArchiveFrameReady = false;
        cell.ArchiveSessionVersion++;
        await RebuildSubscriptionsAsync();
        RefreshOpenArchiveTailsV2Async();
        // The neighbouring-day index is loaded in the background after the rebuild.
        var neighbors = GetArchiveNeighborRangeV2(openedDay.Start, openedDay.End);
        _ = EnsureArchiveRangeForAllAsync(neighbors.Start, neighbors.End);
        UpdateGlobalArchiveToggleStateV2();
    }
}
