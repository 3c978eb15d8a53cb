/*
 * Moves a multi-camera wall into recorded-footage playback and keeps a calendar's per-month
 * recording markers up to date. The two playback entry points follow the same order: mark cells as
 * archive mode, apply one shared view window, load the current day's ranges, place the shared
 * cursor on recorded footage, update each cell, rebuild subscriptions, and then load neighbouring
 * ranges without waiting. They share the window-level cursor, view window and play state across
 * cells. Version counters, read before each await and compared after it, drop results that a newer
 * day pick or workspace switch has replaced.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfMessageBox = System.Windows.MessageBox;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Microsoft.Win32;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Puts the picked cell into archive mode and moves the cursor shared by every archive-mode
    /// cell to the picked device-local day.
    /// </summary>
    private async void ArchiveCalendar_DaySelected(object? sender, ArchiveCalendarDaySelectedEventArgs e)
    {
        // Only cells that have a camera and an archive react; anything else leaves all state
        // untouched.
        if (sender is not ArchiveCalendarControl { DataContext: CameraCellViewModel cell } picker ||
            cell.Camera is null || !cell.HasArchive) return;
        var localDate = e.SelectedDate;
        if (ReferenceEquals(cell, _ptz3dModeCell))
        {
            DeactivatePtz3dMode();
        }
        _viewModel.SelectedCell = cell;
        cell.IsArchiveMode = true;
        // Local-day boundaries are fixed by device policy.  The picked
        // calendar day selects the camera's own archive date, and its
        // 08:00:00 wall time is the ordinary playback origin.  Never
        // derive either value from the viewer's PC timezone.
        var archiveDayStart = new DateTimeOffset(localDate.Date, DeviceUtcOffset).ToUniversalTime();
        // Example: with DeviceUtcOffset at +03:00, the picked day's 08:00 becomes 05:00 UTC, and
        // archiveDayStart becomes 21:00 UTC on the previous UTC date.
        var initialUtc = new DateTimeOffset(localDate.Date.AddHours(8), DeviceUtcOffset).ToUniversalTime();
        // The returned version is checked after each await, so a newer pick abandons this one
        // before it touches the cursor.
        var requestVersion = BeginArchiveCalendarRequest(initialUtc);
        _archiveViewStartUtc = archiveDayStart;
        _archiveViewDuration = TimeSpan.FromDays(1);
        // Every archive-mode cell takes the one-day window before any range is loaded, not only
        // the picked cell.
        foreach (var archiveCell in _viewModel.Cells.Where(x => x.IsArchiveMode)) ApplySharedArchiveViewV2(archiveCell);
        CancelArchiveBackgroundLoadsV2();
        var archiveDay = GetArchiveDayBoundsV2(initialUtc);
        // Only the picked cell's day is awaited here; the other cells get ranges from the
        // neighbour load at the end.
        await EnsureArchiveRangeV2Async(cell, archiveDay.Start, archiveDay.End);
        if (requestVersion != _archiveCalendarRequestVersion) return;
        // A picked date has no guaranteed record at exactly 08:00:00, so
        // locate the nearest record in both directions and start while paused.
        var resolved = await FindNearestRecordV2Async(cell, initialUtc, true);
        if (requestVersion != _archiveCalendarRequestVersion) return;
        // If no record is found in either direction, the cursor stays at the 08:00 origin.
        SetArchiveCalendarCursor(resolved ?? initialUtc);
        _archivePlaying = false;
        _archiveClockPrimed = false;
        RestartArchiveClock();
        foreach (var archiveCell in _viewModel.Cells.Where(x => x.IsArchiveMode))
        {
            archiveCell.ArchiveCursorUtc = _archiveCursorUtc;
            archiveCell.IsArchivePlaying = false;
            // A cell with no record at the shared cursor shows a waiting state instead of a frame.
            archiveCell.IsArchiveWaitingForRecord = !archiveCell.HasRecordAt(_archiveCursorUtc);
            archiveCell.ArchiveFrameReady = false;
            // Each cell gets a new session version because its cursor and play state have just
            // changed.
            archiveCell.ArchiveSessionVersion++;
            RecordArchiveCalendarRequest(archiveCell, _archiveCursorUtc);
        }
        // This control lives in a popup; close it once a day is picked.
        var popup = FindAncestor<Popup>(picker);
        if (popup is not null) popup.IsOpen = false;
        await RebuildSubscriptionsAsync(false);
        // Loading a new day only starts the relocated live/archive subscription.
        // Neighbour metadata has to be refreshed after that, otherwise the wall
        // can keep the old day's event band until an unrelated playback tick.
        var neighborRange = GetArchiveNeighborRangeV2(archiveDay.Start, archiveDay.End);
        // The task is discarded rather than awaited, so the day pick completes without waiting for
        // neighbour metadata.
        _ = EnsureArchiveRangeForAllAsync(neighborRange.Start, neighborRange.End);
    }

    /// <summary>
    /// Moves every visible cell that has an archive into archive playback after a workspace switch,
    /// keeping the shared cursor where footage exists.
    /// </summary>
    private async Task ReloadArchivesAfterOperatorSwitchAsync()
    {
        if (_operatorWorkspaceSwitching) return;
        // Snapshot compared after each await; if the workspace version changes meanwhile, this
        // reload stops.
        var sourceVersion = _operatorWorkspaceVersion;
        var archiveCells = _viewModel.Cells
            .Where(x => x.IsVisibleInWall && x.Camera is not null && x.HasArchive).ToArray();
        if (archiveCells.Length == 0) return;
        var archiveMode = _viewModel.Cells.Where(x => x.IsArchiveMode).ToArray();
        // When no cell was in archive mode yet, playback starts paused and the view snaps to the
        // cursor's device-local day. Example: cursor 22:30 UTC at +03:00 is 01:30 on the next
        // local day, so the view starts at 21:00 UTC on the cursor's own UTC date.
        if (archiveMode.Length == 0)
        {
            _archivePlaying = false;
            _archiveClockPrimed = false;
            var localDay = _archiveCursorUtc.ToOffset(DeviceUtcOffset);
            _archiveViewStartUtc = new DateTimeOffset(localDay.Date, DeviceUtcOffset).ToUniversalTime();
            _archiveViewDuration = TimeSpan.FromDays(1);
        }
        else
        {
            // Otherwise playback continues if any archive cell was playing.
            _archivePlaying = archiveMode.Any(x => x.IsArchivePlaying);
        }
        DeactivatePtz3dMode();
        foreach (var cell in archiveCells)
        {
            // Only cells entering archive mode get a preferred source; cells already in it keep
            // theirs.
            if (!cell.IsArchiveMode)
                SetArchiveSourceV2(cell, _monitorCoordinator.PreferredArchiveSource(cell.Camera!.Descriptor));
            cell.IsArchiveMode = true;
            // Direction and speed are copied from the window-level values, so every cell plays in
            // step.
            cell.ArchiveDirection = _archiveDirection;
            cell.ArchiveSpeed = _archiveSpeed;
            cell.ArchiveSpeedIndex = _archiveSpeedIndex;
            ApplySharedArchiveViewV2(cell);
        }
        // The first cell's resolved cursor decides which day is loaded for all cells.
        var request = ResolveArchiveCursorRequest(archiveCells[0], null);
        var archiveDayBounds = GetArchiveDayBoundsV2(request.CalendarUtc);
        await EnsureArchiveRangeForCellsV2Async(
            archiveCells,
            archiveDayBounds.Start,
            archiveDayBounds.End,
            default);
        if (sourceVersion != _operatorWorkspaceVersion) return;
        // One cell with a record at its own resolved cursor is enough to keep the cursor in place.
        bool cursorHasEvidence = archiveCells.Any(x =>
            x.HasRecordAt(ResolveArchiveCursorRequest(x, null).CalendarUtc));
        if (!cursorHasEvidence)
        {
            _archivePlaying = false;
            // Otherwise the cursor moves to the nearest record and playback is forced to paused.
            await MoveArchiveCursorToNearestRecordV2Async(false);
            if (sourceVersion != _operatorWorkspaceVersion) return;
        }
        foreach (var cell in archiveCells)
        {
            cell.ArchiveCursorUtc = _archiveCursorUtc;
            cell.IsArchivePlaying = _archivePlaying;
            cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(ResolveArchiveCursorRequest(cell, null).CalendarUtc);
            cell.ArchiveFrameReady = false;
            cell.ArchiveSessionVersion++;
        }
        await RebuildSubscriptionsAsync(false);
        RefreshOpenArchiveTailsV2Async();
        var neighborRange = GetArchiveNeighborRangeV2(archiveDayBounds.Start, archiveDayBounds.End);
        _ = EnsureArchiveRangeForAllAsync(neighborRange.Start, neighborRange.End);
    }

    /// <summary>
    /// Loads which days of the displayed month have recordings for the calendar's cell, and caches
    /// a month only once every day up to today is known.
    /// </summary>
    private async Task RefreshArchiveCalendarMonth(ArchiveCalendarControl calendar, DateTime displayDate)
    {
        if (calendar.DataContext is not CameraCellViewModel cell ||
            cell.Camera is null || !cell.HasArchive)
            return;
        var monthStart = new DateOnly(displayDate.Year, displayDate.Month, 1);
        // A cached month only redraws its markers, with no request.
        if (cell.LoadedArchiveMonths.Contains(monthStart))
        {
            RefreshArchiveCalendarMarkersV2(calendar);
            return;
        }
        // Cancels this cell's earlier month load, so only the newest call goes on to request data.
        cell.ArchiveCalendarLoadLifetime?.Cancel();
        // Linked to the window lifetime and capped at 20 seconds; disposed on return, which is why
        // finally clears the cell's reference only while it still points here.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lifetime.CancelAfter(TimeSpan.FromSeconds(20));
        cell.ArchiveCalendarLoadLifetime = lifetime;
        var acquired = false;
        try
        {
            // The gate runs one month load per cell at a time.
            await cell.ArchiveCalendarLoadGate.WaitAsync(lifetime.Token);
            acquired = true;
            // A newer call replaced the lifetime while this one waited, so this one yields.
            if (!ReferenceEquals(cell.ArchiveCalendarLoadLifetime, lifetime))
                return;
            var cameraId = cell.Camera.Id;
            var sourceKey = cell.ArchiveSourceKey;
            var days = Enumerable.Range(1, DateTime.DaysInMonth(displayDate.Year, displayDate.Month))
                .Select(day => new DateOnly(displayDate.Year, displayDate.Month, day))
                .ToArray();
            // Days after the device-local today are never requested; a month that lies wholly in
            // the future has no missing days and is cached at once.
            var loadableDays = days.Where(day =>
            {
                var localToday = DateOnly.FromDateTime(
                    DateTimeOffset.UtcNow.ToOffset(DeviceUtcOffset).Date);
                return day <= localToday;
            }).ToArray();
            var missing = loadableDays.Where(day => !cell.LoadedArchiveCalendarDays.Contains(day)).ToArray();
            if (missing.Length == 0)
            {
                cell.LoadedArchiveMonths.Add(monthStart);
                RefreshArchiveCalendarMarkersV2(calendar);
                return;
            }
            var min = missing.Min();
            var max = missing.Max();
            // One request spans the earliest to the latest missing day, including any
            // already-loaded days between them. Example at +03:00: missing days 3 and 10 give day
            // 2 21:00 UTC to day 10 21:00 UTC.
            var from = new DateTimeOffset(min.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            var toExclusive = new DateTimeOffset(max.AddDays(1).ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            cell.IsArchiveCalendarLoading = true;
            try
            {
                var response = await _connection.GetArchiveCalendarAsync(
                    cameraId, from, toExclusive, sourceKey, lifetime.Token);
                // Ignore only stale completions; other cameras may use the same key.
                if (cell.Camera?.Id != cameraId ||
                    !cell.ArchiveSourceKey.Equals(sourceKey, StringComparison.OrdinalIgnoreCase))
                    return;
                // Recorded days are only added, never removed, so markers from earlier loads stay.
                foreach (var day in response.RecordedDays) cell.ArchiveRecordedDays.Add(day);
                var currentLocalDay = DateOnly.FromDateTime(
                    DateTimeOffset.UtcNow.ToOffset(DeviceUtcOffset).Date);
                // Only days before the current local day have complete device feedback.
                foreach (var day in missing.Where(day => day < currentLocalDay))
                    cell.LoadedArchiveCalendarDays.Add(day);
                cell.ArchiveCalendarRevision++;
                RefreshArchiveCalendarMarkersV2(calendar);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Only this call's own cancellation (superseded, timed out or window closing)
                // lands here; finally still runs.
                return;
            }
            catch
            {
                // Keep existing markers when a refresh fails.
            }
            // The current day is never marked loaded, so the current month stays uncached and is
            // requested again each time it is shown.
            if (loadableDays.All(cell.LoadedArchiveCalendarDays.Contains))
                cell.LoadedArchiveMonths.Add(monthStart);
        }
        finally
        {
            // Only the call that still owns the lifetime clears the loading flag, so a newer load
            // keeps its spinner.
            if (ReferenceEquals(cell.ArchiveCalendarLoadLifetime, lifetime))
            {
                cell.ArchiveCalendarLoadLifetime = null;
                cell.IsArchiveCalendarLoading = false;
            }
            // Released only if acquired, because WaitAsync can throw on cancellation before it
            // takes the gate.
            if (acquired) cell.ArchiveCalendarLoadGate.Release();
        }
    }

}
