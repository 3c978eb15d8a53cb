/*
 * Handles picking a day in a camera cell's archive calendar. It switches the cell into archive
 * mode and sets a shared one-day view, in the device's time zone, for every archive-mode cell. It
 * loads that day's records and moves the shared cursor to the record nearest 08:00 local time. It
 * then resets playback state on all archive cells, closes the calendar popup and rebuilds
 * subscriptions. Finally it starts loading the neighboring range in the background.
 */
using System;
using System.Linq;
using System.Windows.Controls.Primitives;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Ignores events whose sender is not a calendar, and cells that have no camera or no archive.
    /// </summary>
    private async void ArchiveCalendar_DaySelected(object? sender, ArchiveCalendarDaySelectedEventArgs e)
    {
        if (sender is not ArchiveCalendarControl calendar ||
            calendar.DataContext is not CameraCellViewModel cell ||
            cell.Camera == null ||
            !cell.HasArchive)
            return;

        var selectedDate = e.SelectedDate;
        // Leaves 3D PTZ mode before the cell is switched to archive playback.
        if (ReferenceEquals(cell, _ptz3dModeCell))
            DeactivatePtz3dMode();

        _viewModel.SelectedCell = cell;
        cell.IsArchiveMode = true;
        // Day start and focus use the device's offset, then convert to UTC. Example: with an
        // offset of +03:00, the day starts at 21:00 UTC on the previous day and the 08:00 focus is
        // 05:00 UTC.
        var dayStartUtc = new DateTimeOffset(selectedDate.Date, DeviceUtcOffset).ToUniversalTime();
        var focusUtc = new DateTimeOffset(selectedDate.Date.AddHours(8), DeviceUtcOffset).ToUniversalTime();
        _archiveViewStartUtc = dayStartUtc;
        _archiveViewDuration = TimeSpan.FromDays(1);
        foreach (var archiveCell in _viewModel.Cells.Where(x => x.IsArchiveMode))
            ApplySharedArchiveViewV2(archiveCell);

        // Cancels pending background loads so they do not compete with loading the selected day.
        CancelArchiveBackgroundLoadsV2();
        var (fromUtc, toUtc) = GetArchiveDayBoundsV2(focusUtc);
        await EnsureArchiveRangeV2Async(cell, fromUtc, toUtc, default);

        var nearest = await FindNearestRecordV2Async(cell, focusUtc, true);
        // If no record is found, the cursor keeps its previous value.
        if (nearest.HasValue)
            _archiveCursorUtc = nearest.Value;

        _archivePlaying = false;
        _archiveClockPrimed = false;
        RestartArchiveClock();
        foreach (var archiveCell in _viewModel.Cells.Where(x => x.IsArchiveMode))
        {
            archiveCell.ArchiveCursorUtc = _archiveCursorUtc;
            archiveCell.IsArchivePlaying = false;
            // A cell with no record at the cursor is flagged as waiting instead of showing a
            // frame.
            archiveCell.IsArchiveWaitingForRecord = !archiveCell.HasRecordAt(_archiveCursorUtc);
            archiveCell.ArchiveFrameReady = false;
            archiveCell.ArchiveSessionVersion++;
        }

        var popup = FindAncestor<Popup>(calendar);
        if (popup != null)
            popup.IsOpen = false;

        await RebuildSubscriptionsAsync();
        var (neighborFromUtc, neighborToUtc) = GetArchiveNeighborRangeV2(fromUtc, toUtc);
        // The task is discarded, so the handler returns without waiting for the neighbor loads.
        _ = EnsureArchiveRangeForAllAsync(neighborFromUtc, neighborToUtc);
    }
}
