/*
 * Switches the wall's archive-capable tiles into archive mode on one shared cursor, and fills a
 * tile's archive calendar one month at a time. EnterArchiveModeV2Async copies the shared
 * direction, speed and view into each tile and loads the cursor's day of recordings. If no tile
 * has a recording at the cursor, it moves the cursor to the nearest record, then gives every tile
 * that cursor and a new session version before resubscribing. LoadArchiveCalendarMonthV2Async
 * keeps one live request per tile: a newer call cancels the older one, and a per-tile gate runs
 * them one at a time. Loaded days and months are cached on the tile so later visits skip the
 * server.
 */
using Vortice.Mathematics;
using VorticeDirectX = Vortice.Direct3D11;
using VorticeDxgi = Vortice.DXGI;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async Task EnterArchiveModeV2Async()
    {
        SelraRo.Client.Models.CameraCellViewModel[] archiveCapableCells = _viewModel.Cells
            .Where(x => x.IsVisibleInWall && x.Camera != null && x.HasArchive)
            .ToArray();
        if (archiveCapableCells.Length == 0) return;

        SelraRo.Client.Models.CameraCellViewModel[] archiveCells = _viewModel.Cells.Where(x => x.IsArchiveMode)
            .ToArray();
        // With no tile yet in archive mode, playback is reset and the view is framed on the
        // device-local day holding the cursor. Otherwise the running state is kept, and playback
        // counts as running if any archive tile plays.
        if (archiveCells.Length == 0)
        {
            _archivePlaying = false;
            _archiveClockPrimed = false;
            var deviceCursor = _archiveCursorUtc.ToOffset(DeviceUtcOffset);
            // A cursor of 02:30 UTC with a +03:00 device offset is 05:30 local, so the view starts
            // at local midnight, which is 21:00 UTC the day before.
            _archiveViewStartUtc = new DateTimeOffset(deviceCursor.Date, DeviceUtcOffset).ToUniversalTime();
            _archiveViewDuration = TimeSpan.FromDays(1);
        }
        else
        {
            _archivePlaying = archiveCells.Any(x => x.IsArchivePlaying);
        }

        DeactivatePtz3dMode();
        foreach (SelraRo.Client.Models.CameraCellViewModel camera in archiveCapableCells)
        {
            // Only tiles entering archive now get the preferred source; tiles already in archive
            // keep their earlier source.
            if (!camera.IsArchiveMode)
            {
                SetArchiveSourceV2(camera, _monitorCoordinator.PreferredArchiveSource(camera.Camera!.Descriptor));
            }
            camera.IsArchiveMode = true;
            camera.ArchiveDirection = _archiveDirection;
            camera.ArchiveSpeed = _archiveSpeed;
            camera.ArchiveSpeedIndex = _archiveSpeedIndex;
            ApplySharedArchiveViewV2(camera);
        }

        (DateTimeOffset Start, DateTimeOffset End) range = GetArchiveDayBoundsV2(_archiveCursorUtc);
        await EnsureArchiveRangeForCellsV2Async(archiveCapableCells, range.Start, range.End, default);
        // Playback stops and the cursor moves here, before the loop below copies the cursor into
        // each tile.
        if (!archiveCapableCells.Any(x => x.HasRecordAt(_archiveCursorUtc)))
        {
            _archivePlaying = false;
            await MoveArchiveCursorToNearestRecordV2Async(false);
        }

        foreach (SelraRo.Client.Models.CameraCellViewModel camera in archiveCapableCells)
        {
            camera.ArchiveCursorUtc = _archiveCursorUtc;
            camera.IsArchivePlaying = _archivePlaying;
            camera.IsArchiveWaitingForRecord = !camera.HasRecordAt(_archiveCursorUtc);
            camera.ArchiveFrameReady = false;
            // Bumping the session version makes work begun for the old cursor, such as a pending
            // frame step, treat this tile as changed and discard its result.
            camera.ArchiveSessionVersion++;
        }

        await RebuildSubscriptionsAsync();
        RefreshOpenArchiveTailsV2Async();
        (DateTimeOffset Start, DateTimeOffset End) neighbors = GetArchiveNeighborRangeV2(range.Start, range.End);
        EnsureArchiveRangeForAllAsync(neighbors.Start, neighbors.End);
    }

    public async System.Threading.Tasks.Task LoadArchiveCalendarMonthV2Async(SelraRo.Client.Controls.ArchiveCalendarControl calendar, DateTime displayDate)
    {
        var cell = calendar.DataContext as SelraRo.Client.Models.CameraCellViewModel;
        if (cell is null || cell.Camera is null || !cell.HasArchive)
        {
            return;
        }

        DateOnly monthStart = new DateOnly(displayDate.Year, displayDate.Month, 1);
        if (cell.LoadedArchiveMonths.Contains(monthStart))
        {
            RefreshArchiveCalendarMarkersV2(calendar);
            return;
        }

        // Cancelling the previous lifetime lets the newest month request win. Once this call
        // enters the gate, the reference check ends it early if a newer call has replaced it.
        cell.ArchiveCalendarLoadLifetime?.Cancel();
        var requestLifetime = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        requestLifetime.CancelAfter(System.TimeSpan.FromSeconds(20.0));
        cell.ArchiveCalendarLoadLifetime = requestLifetime;
        bool gateEntered = false;
        try
        {
            await cell.ArchiveCalendarLoadGate.WaitAsync(requestLifetime.Token);
            gateEntered = true;
            if (!ReferenceEquals(cell.ArchiveCalendarLoadLifetime, requestLifetime))
            {
                return;
            }

            var monthRequestCameraId = cell.Camera!.Id;
            var monthRequestSourceKey = cell.ArchiveSourceKey;
            var monthDays = (from day in Enumerable.Range(1, System.DateTime.DaysInMonth(displayDate.Year, displayDate.Month))
                select new DateOnly(displayDate.Year, displayDate.Month, day)).ToArray();
            DateOnly[] pastDays = (from day in monthDays
                where day <= DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(DeviceUtcOffset).Date)
                select day).ToArray();
            DateOnly[] missingDays = pastDays.Where(day => !cell.LoadedArchiveCalendarDays.Contains(day)).ToArray();
            if (missingDays.Length == 0)
            {
                cell.LoadedArchiveMonths.Add(monthStart);
                RefreshArchiveCalendarMarkersV2(calendar);
                return;
            }

            // One request spans from the first to the last missing day. With days 3 and 7 missing,
            // days 3 to 7 are fetched, including any already loaded in between.
            DateOnly firstDay = missingDays.Min();
            DateOnly lastDay = missingDays.Max();
            var dateStart = new DateTimeOffset(firstDay.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            var dateEnd = new DateTimeOffset(lastDay.AddDays(1).ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            cell.IsArchiveCalendarLoading = true;
            try
            {
                var archiveCalendar = await _connection.GetArchiveCalendarAsync(monthRequestCameraId, dateStart, dateEnd, monthRequestSourceKey, requestLifetime.Token);
                // The answer is dropped if the tile changed camera or source while the request was
                // running.
                if (cell.Camera?.Id != monthRequestCameraId || !cell.ArchiveSourceKey.Equals(monthRequestSourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                foreach (var recordedDay in archiveCalendar.RecordedDays)
                {
                    cell.ArchiveRecordedDays.Add(recordedDay);
                }

                DateOnly currentLocalDay = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(DeviceUtcOffset).Date);
                // Today stays unmarked because recordings may still be added, so it is requested
                // again on a later visit.
                foreach (DateOnly day in missingDays.Where(day => day != currentLocalDay))
                {
                    cell.LoadedArchiveCalendarDays.Add(day);
                }

                cell.ArchiveCalendarRevision++;
                RefreshArchiveCalendarMarkersV2(calendar);
            }
            catch (System.OperationCanceledException) when (requestLifetime.IsCancellationRequested)
            {
                return;
            }
            catch
            {
            }

            // Other failures are swallowed and leave the days unmarked for a retry. A month
            // containing today never passes this check, because today is never marked as loaded.
            if (pastDays.All(cell.LoadedArchiveCalendarDays.Contains))
            {
                cell.LoadedArchiveMonths.Add(monthStart);
            }
        }
        finally
        {
            // Only the call that still owns the lifetime clears it and the loading flag, so a
            // newer request's state is left alone.
            if (ReferenceEquals(cell.ArchiveCalendarLoadLifetime, requestLifetime))
            {
                cell.ArchiveCalendarLoadLifetime = null;
                cell.IsArchiveCalendarLoading = false;
            }
            // The gate is released only if it was entered, since a cancelled wait never took it.
            if (gateEntered)
            {
                cell.ArchiveCalendarLoadGate.Release();
            }

            requestLifetime.Dispose();
        }
    }
}
