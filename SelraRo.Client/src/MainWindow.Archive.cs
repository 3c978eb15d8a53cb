/*
 * Loads recorded time ranges for every archive-mode cell, keeps the archive calendar in step with
 * them, and answers where playback should land. EnsureArchiveRangeForAllAsync lets only one
 * loading loop run at a time and keeps only the latest requested window.
 * EnsureArchiveRangeForCellsV2Async then sends one request per archive source. The calendar
 * handlers set the month from the archive cursor in the device offset, yield so the control can
 * build its days, load that month and repaint the markers. The search and boundary helpers work on
 * each cell's ArchiveSegments, treating gaps of up to one second as continuous recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async Task EnsureArchiveRangeForAllAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        // The window is stored before the guard, so a call made while a load is running replaces
        // the pending window instead of being lost; only the newest window is kept.
        _archivePendingLoadFromUtc = fromUtc;
        _archivePendingLoadToUtc = toUtc;

        // Swapping 0 to 1 claims the single loop; any other caller returns at once and leaves its
        // window for the running loop to pick up.
        if (Interlocked.CompareExchange(ref _archiveRangeLoadActive, 1, 0) != 0)
        {
            return;
        }

        // Linking to the window lifetime means that closing the window, or calling
        // CancelArchiveBackgroundLoadsV2 through _archiveRangeLoadLifetime, stops this loop.
        using var loadLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _archiveRangeLoadLifetime = loadLifetime;

            while (_archivePendingLoadFromUtc.HasValue && _archivePendingLoadToUtc.HasValue)
            {
                var pending = new
                {
                    From = _archivePendingLoadFromUtc.Value,
                    To = _archivePendingLoadToUtc.Value
                };
                // Clearing the pending window before the await lets a request that arrives during
                // the load show up on the next pass of the while loop.
                _archivePendingLoadFromUtc = null;
                _archivePendingLoadToUtc = null;

                await EnsureArchiveRangeForCellsV2Async(
                    _viewModel.Cells.Where(x => x.IsArchiveMode),
                    pending.From,
                    pending.To,
                    loadLifetime.Token);
            }
        }
        catch (OperationCanceledException) when (loadLifetime.IsCancellationRequested)
        {
            // Слот сменил архивную дату или закрывается; новый запрос возьмет `finally`.
        }
        finally
        {
            // The field is cleared only while it still holds this loop's source, so it never drops
            // a source it does not own.
            if (ReferenceEquals(_archiveRangeLoadLifetime, loadLifetime))
            {
                _archiveRangeLoadLifetime = null;
            }

            // The flag is released before the pending check, so a request that came in after
            // cancellation, or after the loop's last check, starts a fresh loop here unless the
            // window is closing.
            Interlocked.Exchange(ref _archiveRangeLoadActive, 0);
            if (!_lifetime.IsCancellationRequested &&
                _archivePendingLoadFromUtc.HasValue &&
                _archivePendingLoadToUtc.HasValue)
            {
                var from = _archivePendingLoadFromUtc.Value;
                var to = _archivePendingLoadToUtc.Value;
                _ = EnsureArchiveRangeForAllAsync(from, to);
            }
        }
    }

    private void CancelArchiveBackgroundLoadsV2()
    {
        // Clearing the pending window before cancelling keeps the finally block from restarting
        // the work that was just cancelled.
        _archivePendingLoadFromUtc = null;
        _archivePendingLoadToUtc = null;
        _archiveRangeLoadLifetime?.Cancel();
    }

    private async Task EnsureArchiveRangeForCellsV2Async(
        IEnumerable<CameraCellViewModel> source,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default)
    {
        // Расписание файлов не зависит от выбранного потока: совместимые
        // main/sub-слоты одного устройства не должны запрашивать archive_ranges дважды.
        await Task.WhenAll(source
            .Where(x => x.IsArchiveMode && x.Camera is not null)
            .Distinct()
            .ToArray()
            .GroupBy(cell =>
            {
                var camera = cell.Camera!;
                // The key is per camera for the server archive and per device otherwise. For
                // example, main and sub cells of device 7 both map to "device:7" and share one
                // request. A DeviceId of 0 falls back to the camera id so that such cameras are
                // not merged into one group.
                if (cell.ArchiveSourceKey.Equals("server_archive", StringComparison.OrdinalIgnoreCase))
                {
                    return $"server:{camera.Id}";
                }

                return camera.Descriptor.DeviceId == 0
                    ? $"device-camera:{camera.Id}"
                    : $"device:{camera.Descriptor.DeviceId}";
            })
            .Select(group => EnsureArchiveRangeForGroupV2Async(group, fromUtc, toUtc, cancellationToken)));
    }

    /// <summary>
    /// The cells of one group load one after another, so a recorder answers one index request at
    /// a time. A cell that shows the same camera and source as one loaded before it takes that
    /// cell's days and segments first, so EnsureArchiveRangeV2Async asks only for what is still
    /// missing.
    /// </summary>
    private async Task EnsureArchiveRangeForGroupV2Async(
        IGrouping<string, CameraCellViewModel> group,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken)
    {
        var loaded = new List<CameraCellViewModel>();
        foreach (var cell in group)
        {
            if (loaded.FirstOrDefault(other => other.Camera?.Id == cell.Camera?.Id &&
                other.ArchiveSourceKey.Equals(cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)) is { } twin)
            {
                cell.ArchiveSegments = MergeArchiveSegmentsV2(cell.ArchiveSegments.Concat(twin.ArchiveSegments));
                UpdateRecordedArchiveDaysV2(cell, twin.ArchiveSegments);
                cell.LoadedArchiveDays.UnionWith(twin.LoadedArchiveDays);
                foreach (var range in twin.LoadedArchiveRanges) AddLoadedArchiveRangeV2(cell.LoadedArchiveRanges, range.Start, range.End);
                foreach (var (day, through) in twin.ArchiveLoadedThroughUtc) cell.ArchiveLoadedThroughUtc[day] = through;
                PublishRecorderArchiveCoverage(cell);
                cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                cell.ArchiveCalendarRevision++;
            }
            await EnsureArchiveRangeV2Async(cell, fromUtc, toUtc, cancellationToken);
            loaded.Add(cell);
        }
    }

    private async void ArchiveCalendarV2_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ArchiveCalendarControl calendar)
        {
            return;
        }

        // The date comes from the device offset, not the offset of the local machine.
        var displayDate = _archiveCursorUtc.ToOffset(DeviceUtcOffset).Date;
        calendar.SetDisplayDate(displayDate, false);
        calendar.SetSelectedDate(displayDate);
        // Первый проход создает дочерние элементы календаря; второй проход раскрашивает новые даты.
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);
        RefreshArchiveCalendarMarkersV2(calendar);
        // The month's data is loaded between the two repaints, so the first repaint shows the days
        // already known and the second adds the loaded ones.
        await LoadArchiveCalendarMonthV2Async(calendar, calendar.DisplayDate);
        RefreshArchiveCalendarMarkersV2(calendar);
    }

    private void ArchiveCalendarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CameraCellViewModel { Camera: not null } cell } &&
            !cell.IsArchiveMode)
        {
            // Opening the calendar on a live cell switches it to archive mode with the source the
            // coordinator prefers for that camera.
            SetArchiveSourceV2(cell, _monitorCoordinator.PreferredArchiveSource(cell.Camera.Descriptor));
        }
    }

    private async void ArchiveCalendarV2_DisplayMonthChanged(
        object sender,
        ArchiveCalendarMonthChangedEventArgs e)
    {
        if (sender is not ArchiveCalendarControl calendar)
        {
            return;
        }

        // Yielding lets the calendar rebuild its day cells for the new month before they are
        // loaded and repainted.
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);
        await LoadArchiveCalendarMonthV2Async(calendar, e.DisplayDate);
        RefreshArchiveCalendarMarkersV2(calendar);
    }

    private static void RefreshArchiveCalendarMarkersV2(ArchiveCalendarControl calendar)
    {
        calendar.RefreshDays();
    }

    private static void UpdateRecordedArchiveDaysV2(
        CameraCellViewModel cell,
        IEnumerable<ArchiveSegmentDescriptor> segments)
    {
        foreach (var segment in segments)
        {
            // Конец интервала хранится полуоткрытым, поэтому момент ровно в полночь
            // не подсвечивает следующий день без архивных данных.
            var start = segment.StartUtc.ToOffset(DeviceUtcOffset).Date;
            // For example, a segment from 22:00 to 00:00 the next day ends at 23:59:59.9999999
            // after one tick is taken off, so only the first day is marked.
            var end = segment.EndUtc.AddTicks(-1).ToOffset(DeviceUtcOffset).Date;
            for (var day = start; day <= end; day = day.AddDays(1))
            {
                cell.ArchiveRecordedDays.Add(DateOnly.FromDateTime(day));
            }
        }
    }

    private async Task<DateTimeOffset?> FindNearestRecordV2Async(
        CameraCellViewModel cell,
        DateTimeOffset targetUtc,
        bool restrictToTargetDay = false)
    {
        var dayBounds = GetArchiveDayBoundsV2(targetUtc);
        // The target day is loaded before anything is searched, so its segments are present in
        // ArchiveSegments.
        await EnsureArchiveRangeV2Async(cell, dayBounds.Start, dayBounds.End);

        var targetDay = targetUtc.ToOffset(DeviceUtcOffset).Date;
        // A segment belongs to the day on which it starts, so one that crosses midnight counts
        // only for its first day.
        var sameDaySegments = cell.ArchiveSegments
            .Where(x => x.StartUtc.ToOffset(DeviceUtcOffset).Date == targetDay)
            .ToArray();
        if (sameDaySegments.Length > 0)
        {
            return NearestArchivePositionV2(sameDaySegments, targetUtc);
        }

        if (restrictToTargetDay)
        {
            return null;
        }

        // A distance of 0 is the target day, which was already checked. Ties go to the earlier
        // date, and at most four other days are loaded and tried, nearest first.
        var nearestDay = cell.ArchiveRecordedDays
            .Select(day => new { Day = day, Distance = Math.Abs(day.DayNumber - DateOnly.FromDateTime(targetDay).DayNumber) })
            .Where(x => x.Distance > 0)
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.Day)
            .Take(4)
            .ToArray();
        foreach (var candidateDay in nearestDay)
        {
            // Midnight of the candidate day in the device offset is converted to UTC so the day
            // bounds match the device's calendar day.
            var localDay = new DateTimeOffset(candidateDay.Day.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset);
            var bounds = GetArchiveDayBoundsV2(localDay.ToUniversalTime());
            await EnsureArchiveRangeV2Async(cell, bounds.Start, bounds.End);
            var segments = cell.ArchiveSegments
                .Where(x => DateOnly.FromDateTime(x.StartUtc.ToOffset(DeviceUtcOffset).Date) == candidateDay.Day)
                .ToArray();
            if (segments.Length > 0)
            {
                return NearestArchivePositionV2(segments, targetUtc);
            }
        }

        return null;
    }

    private static DateTimeOffset NearestArchivePositionV2(
        IEnumerable<ArchiveSegmentDescriptor> segments,
        DateTimeOffset targetUtc)
    {
        // A target inside a segment, with the start included and the end excluded, is played
        // exactly where it is.
        if (segments.FirstOrDefault(x => targetUtc >= x.StartUtc && targetUtc < x.EndUtc) is not null)
        {
            return targetUtc;
        }

        // Otherwise the closest start or end wins by absolute tick distance. Both callers pass
        // only non-empty arrays, so First has an item to return.
        var nearest = segments
            .SelectMany(segment => new[]
            {
                (Position: segment.StartUtc, Segment: segment, EndBoundary: false),
                (Position: segment.EndUtc, Segment: segment, EndBoundary: true)
            })
            .OrderBy(candidate => Math.Abs((candidate.Position - targetUtc).Ticks))
            .First();
        // An end edge is moved back to a playable tail so that playback does not start at the very
        // end of the recording.
        return nearest.EndBoundary
            ? PlayableArchiveTailV2(nearest.Segment)
            : nearest.Position;
    }

    private static DateTimeOffset PlayableArchiveTailV2(ArchiveSegmentDescriptor segment)
    {
        var duration = segment.EndUtc - segment.StartUtc;
        // A 3-second segment returns its start, while a 20-second segment returns its end minus 5
        // seconds.
        var tail = duration < TimeSpan.FromSeconds(5) ? duration : TimeSpan.FromSeconds(5);
        return segment.EndUtc - tail;
    }

    private static DateTimeOffset ResolveContinuousArchiveBoundaryV2(
        IEnumerable<ArchiveSegmentDescriptor> source,
        ArchiveSegmentDescriptor current,
        int direction)
    {
        var segments = source.OrderBy(x => x.StartUtc).ToArray();
        var gap = TimeSpan.FromSeconds(1);

        if (direction >= 0)
        {
            var end = current.EndUtc;
            // Going forward, the end keeps growing over sorted segments that start within one
            // second of it. For example, 10:00–10:05 followed by 10:05:00.5–10:10 and then 10:12
            // resolves to 10:10.
            foreach (var segment in segments.Where(x => x.StartUtc >= current.StartUtc))
            {
                if (segment.StartUtc > end + gap)
                {
                    break;
                }

                if (segment.EndUtc > end)
                {
                    end = segment.EndUtc;
                }
            }

            return end;
        }

        var start = current.StartUtc;
        // Going backward is the mirror case: the start moves earlier while the next earlier
        // segment ends within one second of it.
        foreach (var segment in segments.Where(x => x.StartUtc <= current.StartUtc).OrderByDescending(x => x.StartUtc))
        {
            if (segment.EndUtc < start - gap)
            {
                break;
            }

            if (segment.StartUtc < start)
            {
                start = segment.StartUtc;
            }
        }

        return start;
    }

    private static DateTimeOffset ResolveDeviceArchiveBoundaryV2(
        ArchiveSegmentDescriptor current,
        int direction) =>
        direction < 0 ? current.StartUtc : current.EndUtc;

    private static DateTimeOffset ResolvePrefetchedServerArchiveBoundaryV2(
        IEnumerable<ArchiveSegmentDescriptor> source,
        ArchiveSegmentDescriptor current,
        int direction)
    {
        var segments = source.OrderBy(x => x.StartUtc).ToArray();
        // This first finds the edge of the continuous run that holds the current segment; the step
        // then moves to the adjacent run.
        var currentBoundary = ResolveContinuousArchiveBoundaryV2(segments, current, direction);
        var tolerance = TimeSpan.FromSeconds(1);

        if (direction >= 0)
        {
            // The first segment that starts more than one second after the run's end opens the
            // next run, and that run's far end is returned. If there is none, the current edge is
            // kept.
            var next = segments.FirstOrDefault(x => x.StartUtc > currentBoundary + tolerance);
            return next is null
                ? currentBoundary
                : ResolveContinuousArchiveBoundaryV2(segments, next, direction);
        }

        // Going backward, the last segment that ends more than one second before the run's start
        // leads to the start of that earlier run.
        var previous = segments.LastOrDefault(x => x.EndUtc < currentBoundary - tolerance);
        return previous is null
            ? currentBoundary
            : ResolveContinuousArchiveBoundaryV2(segments, previous, direction);
    }
}
