/*
 * Keeps archive-mode camera cells supplied with recorded segments, events and calendar markers,
 * working in the operator's local days defined by DeviceUtcOffset. Range loads go through
 * EnsureArchiveRangeForAllAsync, which coalesces requests into one pending window and hands it to
 * EnsureArchiveRangeForCellsV2Async. That method groups cells per camera or device, downloads
 * segments and alerts in parallel, and applies the merged results on the dispatcher.
 * RefreshOpenArchiveTailsV2Async separately re-polls the unfinished end of today for cells that
 * have already loaded today. Helpers split or widen windows into local-day ranges clipped at the
 * present moment, and FindNearestRecordV2Async uses them to seek the nearest playable position.
 */
using System.Windows;
using System.Windows.Threading;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Re-fetches the growing end of today's archive for each camera/source pair shown in archive
    /// mode, so an open timeline keeps up with live recording. Days other than today are never
    /// touched here.
    /// </summary>
    private async Task RefreshOpenArchiveTailsV2Async()
    {
        // Only one refresh runs at a time. The flag flips from 0 to 1 atomically, and a caller
        // that finds 1 returns at once instead of waiting. The finally block resets it.
        if (Interlocked.CompareExchange(ref _archiveTailRefreshActive, 1, 0) != 0) return;
        try
        {
            // One captured instant serves as the query end and as the new ArchiveLoadedThroughUtc
            // value, so the next pass continues from exactly where this one asked up to.
            var nowUtc = DateTimeOffset.UtcNow;
            // Архивный календарь и хронология работают в локальных сутках оператора.
            var today = DateOnly.FromDateTime(nowUtc.ToOffset(DeviceUtcOffset).Date);
            // UTC instant of local midnight. For example, at offset +03:00 it is 21:00 UTC of the
            // previous calendar day.
            var dayStartUtc = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            // Cells showing the same camera and source share one request. The tuple key compares
            // ArchiveSourceKey with default string equality, which is case-sensitive.
            var groups = _viewModel.Cells
                .Where(cell => cell is not null && cell.IsArchiveMode && cell.Camera is not null)
                .GroupBy(cell => (cell.Camera!.Id, cell.ArchiveSourceKey))
                .ToArray();
            foreach (var group in groups)
            {
                // The first cell stands for the whole group. Its loaded days and loaded-through
                // map decide whether, and from where, the group is refreshed.
                var first = group.First();
                // Обновляем только сегодняшние сутки. Прошлые загруженные дни не перезагружаются до пересоздания камер.
                if (!first.LoadedArchiveDays.Contains(today)) continue;
                // The query starts 15 seconds before the previous refresh point, overlapping it so
                // that a segment still growing then is fetched again. With no record for today it
                // looks back five minutes. Example: loaded through 12:00:00 gives a query from
                // 11:59:45.
                var fromUtc = first.ArchiveLoadedThroughUtc.TryGetValue(today, out var loadedThrough)
                    ? loadedThrough.AddSeconds(-15)
                    : nowUtc.AddMinutes(-5);
                // The query never reaches back before local midnight, keeping the refresh inside
                // today.
                if (fromUtc < dayStartUtc) fromUtc = dayStartUtc;
                // A window shorter than one second is skipped rather than requested.
                if (fromUtc >= nowUtc.AddSeconds(-1)) continue;
                ArchiveTimelineResponse timeline;
                try
                {
                    timeline = await _connection.GetArchiveTimelineAsync(
                        group.Key.Id,
                        fromUtc,
                        nowUtc,
                        group.Key.ArchiveSourceKey,
                        _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // Shutdown of the window ends the whole refresh, not just this group.
                    return;
                }
                catch
                {
                    // Any other failure skips only this group. The next pass retries it because
                    // ArchiveLoadedThroughUtc was not advanced.
                    continue;
                }
                ArchiveEventsResponse? archiveEvents = null;
                try
                {
                    archiveEvents = await _connection.GetArchiveEventsAsync(
                        group.Key.Id,
                        fromUtc,
                        nowUtc,
                        _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // Segment timeline is more critical than optional markers; load it even if a query fails.
                }
                // Cell state is checked again because the awaits above yield control, and
                // meanwhile a cell may have left archive mode or switched camera or source.
                foreach (var cell in group.Where(cell => cell is not null
                    && cell.IsArchiveMode
                    && cell.Camera is not null
                    && cell.Camera.Id == group.Key.Id
                    && cell.ArchiveSourceKey.Equals(group.Key.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)))
                {
                    // New tail segments are combined with the cell's existing ones through
                    // MergeArchiveSegmentsV2.
                    cell.ArchiveSegments = MergeArchiveSegmentsV2(cell.ArchiveSegments.Concat(timeline.Segments));
                    // Events are replaced only when the query returned at least one. A failed or
                    // empty events query leaves earlier markers as they were.
                    if (archiveEvents?.Events is { Count: > 0 } events)
                        cell.ArchiveEvents = MergeArchiveEventsV2(cell.ArchiveEvents.Concat(events));
                    UpdateRecordedArchiveDaysV2(cell, timeline.Segments);
                    // Written for every cell, but the next pass reads only the group's first cell.
                    cell.ArchiveLoadedThroughUtc[today] = nowUtc;
                    // Re-evaluated against the shared playback cursor, since the newly arrived
                    // segments may now cover it.
                    cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                    // Incremented once per cell after all of its archive collections have been
                    // replaced.
                    cell.ArchiveCalendarRevision++;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _archiveTailRefreshActive, 0);
        }
    }

    /// <summary>
    /// One local day of the archive with its UTC start and end. For today, the end is clipped to
    /// the present moment.
    /// </summary>
    private sealed record ArchiveDayRange(DateOnly Day, DateTimeOffset FromUtc, DateTimeOffset ToUtc);

    /// <summary>
    /// Splits a window into local days and orders them so the day holding the cursor is loaded
    /// first. If the cursor lies outside the window, the window's midpoint is used instead.
    /// Remaining days follow by growing distance, with the earlier day first at equal distance.
    /// </summary>
    private static IReadOnlyList<ArchiveDayRange> GetArchiveDayRangesV2(DateTimeOffset fromUtc, DateTimeOffset toUtc, DateTimeOffset cursorUtc)
    {
        // Архив видео не продолжается за настоящим моментом. Синхронизация сервера,
        // плейлист и фоновые запросы должны заканчиваться на текущем времени.
        var nowUtc = DateTimeOffset.UtcNow;
        fromUtc = fromUtc.ToUniversalTime();
        // The end is clipped to now, and the method returns an empty list if nothing of the window
        // lies in the past.
        toUtc = toUtc.ToUniversalTime() > nowUtc ? nowUtc : toUtc.ToUniversalTime();
        if (toUtc <= fromUtc) return [];

        var firstDay = DateOnly.FromDateTime(fromUtc.ToOffset(DeviceUtcOffset).Date);
        // One tick is subtracted so a window ending exactly at local midnight does not add the
        // following day.
        var lastDay = DateOnly.FromDateTime(toUtc.AddTicks(-1).ToOffset(DeviceUtcOffset).Date);
        // The cursor counts only if it lies within [fromUtc, toUtc).
        var priorityPositionUtc = cursorUtc >= fromUtc && cursorUtc < toUtc
            ? cursorUtc
            : fromUtc + TimeSpan.FromTicks((toUtc - fromUtc).Ticks / 2);
        var priorityDay = DateOnly.FromDateTime(priorityPositionUtc.ToOffset(DeviceUtcOffset).Date);
        var ranges = new List<ArchiveDayRange>();
        for (var day = firstDay; day <= lastDay; day = day.AddDays(1))
        {
            // Each range covers the whole local day, even when the requested window starts or ends
            // inside it.
            var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
            // Days beginning at or after now are skipped, and today's end is clipped to now, so no
            // range extends into the future.
            if (dayStart >= nowUtc) continue;
            var dayEnd = dayStart.AddDays(1);
            if (dayEnd > nowUtc) dayEnd = nowUtc;
            ranges.Add(new ArchiveDayRange(day, dayStart, dayEnd));
        }
        // Example: with priority day D and days D-1, D and D+1 in the window, the order is D, D-1,
        // D+1.
        return ranges
            .OrderBy(range => Math.Abs(range.Day.DayNumber - priorityDay.DayNumber))
            .ThenBy(range => range.Day > priorityDay)
            .ThenByDescending(range => range.Day)
            .ToArray();
    }

    /// <summary>
    /// Returns the local day containing the anchor as a UTC interval. The interval ends at now if
    /// that day is still in progress.
    /// </summary>
    private static (DateTimeOffset FromUtc, DateTimeOffset ToUtc) GetArchiveDayBoundsV2(DateTimeOffset anchorUtc)
    {
        var day = DateOnly.FromDateTime(anchorUtc.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        var fromUtc = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset).ToUniversalTime();
        var toUtc = fromUtc.AddDays(1);
        var nowUtc = DateTimeOffset.UtcNow;
        return (fromUtc, toUtc > nowUtc ? nowUtc : toUtc);
    }

    /// <summary>
    /// Widens a window by one whole local day on each side, from midnight of the day before the
    /// first day to the end of the day after the last day, clipped to now. Example: a window inside
    /// a single day D gives D-1 00:00 to D+2 00:00 local, three days in all.
    /// </summary>
    private static (DateTimeOffset FromUtc, DateTimeOffset ToUtc) GetArchiveNeighborRangeV2(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc)
    {
        var firstDay = DateOnly.FromDateTime(fromUtc.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        // An empty or inverted window is treated as the single instant fromUtc. Otherwise one tick
        // is removed so an end at midnight stays on the earlier day.
        var lastPosition = toUtc > fromUtc ? toUtc.AddTicks(-1) : fromUtc;
        var lastDay = DateOnly.FromDateTime(lastPosition.ToUniversalTime().ToOffset(DeviceUtcOffset).Date);
        var beforeDay = firstDay.AddDays(-1);
        var afterDay = lastDay.AddDays(1);
        var rangeFrom = new DateTimeOffset(beforeDay.ToDateTime(TimeOnly.MinValue), DeviceUtcOffset)
            .ToUniversalTime();
        var rangeTo = new DateTimeOffset(afterDay.AddDays(1).ToDateTime(TimeOnly.MinValue), DeviceUtcOffset)
            .ToUniversalTime();
        var nowUtc = DateTimeOffset.UtcNow;
        return (rangeFrom, rangeTo > nowUtc ? nowUtc : rangeTo);
    }

    /// <summary>
    /// Adds an interval to a list of loaded intervals and rewrites the list in place as sorted,
    /// non-overlapping intervals.
    /// </summary>
    private static void AddLoadedArchiveRangeV2(
        List<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)> ranges,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc)
    {
        var normalized = new List<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)>();
        foreach (var range in ranges.Append((FromUtc: fromUtc, ToUtc: toUtc)).OrderBy(x => x.FromUtc))
        {
            // Only a start strictly after the previous end opens a new interval, so touching
            // intervals are joined. Example: [1,3], [3,5] and [7,8] become [1,5] and [7,8].
            if (normalized.Count == 0 || range.FromUtc > normalized[^1].ToUtc)
            {
                normalized.Add(range);
                continue;
            }
            // An interval fully contained in the previous one leaves its end unchanged.
            if (range.ToUtc > normalized[^1].ToUtc)
                normalized[^1] = (normalized[^1].FromUtc, range.ToUtc);
        }
        ranges.Clear();
        ranges.AddRange(normalized);
    }

    /// <summary>
    /// Loads one window for every archive-mode cell. A call arriving while a load runs only
    /// overwrites the pending window, so the newest request wins and intermediate ones are dropped.
    /// </summary>
    private async Task EnsureArchiveRangeForAllAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        // The pending window is stored before the busy check, so a running loop or its finally
        // block picks it up.
        _archivePendingLoadFromUtc = fromUtc;
        _archivePendingLoadToUtc = toUtc;
        if (Interlocked.CompareExchange(ref _archiveRangeLoadActive, 1, 0) != 0) return;
        // The token source is linked to the window lifetime, so closing the window cancels it. It
        // is published in _archiveRangeLoadLifetime so CancelArchiveBackgroundLoadsV2 can cancel
        // just this load.
        using var loadLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _archiveRangeLoadLifetime = loadLifetime;
        try
        {
            // Loops until no newer window was queued during the previous pass. Clearing both
            // fields before awaiting is what lets a request arriving mid-load be detected.
            while (_archivePendingLoadFromUtc is { } pendingFrom && _archivePendingLoadToUtc is { } pendingTo)
            {
                _archivePendingLoadFromUtc = null;
                _archivePendingLoadToUtc = null;
                // Плейлист и хронология используют один общий запрос сегментов на камеру/источник.
                await EnsureArchiveRangeForCellsV2Async(
                    _viewModel.Cells.Where(x => x.IsArchiveMode),
                    pendingFrom,
                    pendingTo,
                    loadLifetime.Token);
            }
        }
        catch (OperationCanceledException) when (loadLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // The field is cleared only while it still refers to this load's source.
            if (ReferenceEquals(_archiveRangeLoadLifetime, loadLifetime))
                _archiveRangeLoadLifetime = null;
            // The flag is released before checking for a pending window, so the restarted call
            // below can acquire it. Cancellation by this load's token ends quietly, while other
            // exceptions propagate after this block.
            Interlocked.Exchange(ref _archiveRangeLoadActive, 0);
            // Последний выбранный период мог прийти во время предыдущего цикла.
            if (!_lifetime.IsCancellationRequested
                && _archivePendingLoadFromUtc is { } pendingFrom
                && _archivePendingLoadToUtc is { } pendingTo)
                _ = EnsureArchiveRangeForAllAsync(pendingFrom, pendingTo);
        }
    }

    /// <summary>
    /// Drops any queued window and cancels the running load. The load's finally block then finds
    /// nothing pending and does not restart.
    /// </summary>
    private void CancelArchiveBackgroundLoadsV2()
    {
        _archivePendingLoadFromUtc = null;
        _archivePendingLoadToUtc = null;
        _archiveRangeLoadLifetime?.Cancel();
    }

    /// <summary>
    /// Loads segments and alerts for a window into the given cells, running one parallel task per
    /// camera or device key, then applies the results on the UI dispatcher.
    /// </summary>
    private async Task EnsureArchiveRangeForCellsV2Async(
        IEnumerable<CameraCellViewModel> source,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default)
    {
        // Server-archive cells are keyed per camera and device-archive cells per device, so
        // cameras on one device share a single download.
        static string CacheKey(CameraCellViewModel cell)
        {
            var camera = cell.Camera!;
            if (cell.ArchiveSourceKey.Equals("server_archive", StringComparison.OrdinalIgnoreCase))
                return $"server:{camera.Id}";
            // DeviceId is optional for server-side cameras. Never group them by zero —
            // that incorrectly reused the first camera's timeline in a multi-camera layout.
            return camera.Descriptor.DeviceId == 0
                ? $"device-camera:{camera.Id}"
                : $"device:{camera.Descriptor.DeviceId}";
        }

        // Duplicate cells are dropped, and the selection is captured in an array before grouping.
        await Task.WhenAll(source
            .Where(x => x.IsArchiveMode && x.Camera is not null)
            .Distinct()
            .ToArray()
            .GroupBy(CacheKey)
            .Select(async group =>
            {
                // Segments are requested for the first cell's camera id, whatever other cameras
                // share the key.
                var camera = group.First().Camera!;
                await SetArchiveSourceStatusAsync(
                    group,
                    "Обновление расширенного DVR и сохраненных событий...",
                    AccentKind.Warning);
                var sourceLabels = group
                    .Select(ArchiveSourceDisplayName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The segment download starts without being awaited, so it runs alongside the
                // alert downloads.
                var daySegmentTask = EnsureArchiveRangeSegmentsAsync(
                    camera.Id,
                    fromUtc,
                    toUtc,
                    cancellationToken);
                // Alerts are fetched from ArchiveLoadBeforeDays earlier than the window start,
                // giving a longer event history than the segment window.
                var alertLookbackUtc = fromUtc.AddDays(-ArchiveLoadBeforeDays);
                // A label whose range is already cached for full days yields a null result. Every
                // other label starts a download, and that call receives only the camera and the
                // window.
                var alertsTasks = sourceLabels
                    .Select(source => HasCachedFullDayAlertRange(
                        camera.Id,
                        camera.Descriptor.TrassirServerId,
                        source,
                        alertLookbackUtc,
                        toUtc)
                        ? Task.FromResult<IReadOnlyList<AlertDescriptor>?>(null)
                        : DownloadArchiveEventsAsync(camera, alertLookbackUtc, toUtc, cancellationToken))
                    .ToArray();
                var alertResults = await Task.WhenAll(alertsTasks);
                IReadOnlyList<ArchiveSegmentDescriptor> daySegments = await daySegmentTask;
                // Null results from cached labels are dropped before flattening.
                var downloadedAlerts = alertResults
                    .Where(items => items is not null)
                    .SelectMany(items => items!)
                    .ToArray();
                var nowUtc = DateTimeOffset.UtcNow;
                // Stored alerts older than the retention start are pruned before the downloaded
                // ones are merged in.
                var retentionFromUtc = ArchiveRetentionFromUtc(nowUtc);
                _archiveAlertCameraId = camera.Id;
                // Сохраняем один канонический набор данных. Экспорт и UI могут запрашивать
                // разные окна, но не должны создавать параллельную историю событий.
                _archiveAlertEvents = MergeArchiveEventsV2(
                    _archiveAlertEvents
                        .Where(x => x.Timestamp.ToUniversalTime() >= retentionFromUtc)
                        .Concat(downloadedAlerts));
                // Alerts are read back from the shared store for just the requested window.
                var alertEvents = ArchiveEventsForRange(fromUtc, toUtc);
                // Signal events combine three inputs. They are session signals since fromUtc,
                // signals derived from the window's alerts, and the group's calendar alerts since
                // fromUtc. All are then filtered by the group's source labels.
                var signalEvents = MergeArchiveSignalEventsV2(
                    _archiveSessionSignalEvents.Where(x => x.Timestamp.ToUniversalTime() >= fromUtc))
                    .Concat(ArchiveSignalEventsFromV2(alertEvents))
                    .Concat(group.ToArray().SelectMany(cell => cell.ArchiveCalendarAlerts
                        .Where(x => x.Timestamp.ToUniversalTime() >= fromUtc)))
                    // Не сохраняем в таймлайне события, относящиеся только к другим источникам DiVision.
                    .Where(x => ArchiveSourceMatchesAnyV2(
                        x.EventLine, x.Presentation, sourceLabels, x.IsBodyCameraEvent))
                    .ToArray();
                // Each segment overlapping the window becomes a one-count alert at the segment
                // start. Its source label depends on the segment origin.
                var fileEvents = daySegments
                    // Интервальные маркеры .log сохраняются как отдельное событие в начале отрезка.
                    .Where(x => x.EndUtc > fromUtc && x.StartUtc < toUtc)
                    .Select(x => new ArchiveAlertDescriptor(
                        x.MarkedBy,
                        x.StartUtc.UtcDateTime,
                        1,
                        x.Kind.ToString(),
                        Source: x.Origin == ArchiveSegmentOrigin.DivisionOwn
                            ? "Файл DiVision"
                            : "Файл TRASSIR"))
                    .ToArray();
                // Общая кнопка «События» строится только по событиям, сохранённым сервером
                // в files/video/*.log. Известные события IVS-файлов отображаются отдельной кнопкой.
                var ivsEvents = daySegments
                    .Where(x => x.EndUtc > fromUtc
                        && x.StartUtc < toUtc
                        && string.Equals(
                            x.MarkedBy,
                            ArchiveEventClassifierV2.IvsFileSource,
                            StringComparison.OrdinalIgnoreCase))
                    .Select(x => new ArchiveAlertDescriptor(
                        x.MarkedBy,
                        x.StartUtc.UtcDateTime,
                        1,
                        x.Kind.ToString(),
                        Source: x.MarkedBy))
                    .ToArray();
                // All cell changes happen on the dispatcher thread, after every download for this
                // group has finished.
                await Dispatcher.InvokeAsync(() =>
                {
                    // Only cells showing the group's first camera are updated here.
                    foreach (var cell in group.Where(cell => cell.Camera?.Id == camera.Id))
                    {
                        // Сначала сегменты, затем объединение событий из смежных страниц.
                        cell.ArchiveSegments = ArchiveCalendarFilter.FilterWithinLimit(
                            cell.ArchiveSegments.Concat(daySegments));
                        UpdateRecordedArchiveDaysV2(cell, daySegments);
                        cell.ArchiveAlertEvents = MergeArchiveAlertsV2(
                            cell.ArchiveAlertEvents.Concat([.. alertEvents, .. fileEvents]));
                        var cellSignalEvents = MergeArchiveSignalEventsV2(
                            cell.ArchiveSignalEvents.Concat(signalEvents));
                        cell.ArchiveSignalEvents = cellSignalEvents;
                        cell.ArchiveCalendarAlerts = ArchiveCalendarFilter.AlertsWithinLimit(cell.ArchiveAlertEvents);
                        cell.ArchiveCalendarSignals = ArchiveCalendarFilter.FilterWithinLimit(cellSignalEvents);
                        cell.ArchiveIvsAlertEvents = MergeArchiveAlertsV2(
                            cell.ArchiveIvsAlertEvents.Concat(ivsEvents));
                    }
                    // Обновляем общий кэш source-aware сегментов, чтобы будущий плеер
                    // и календарь видели одну и ту же диагностику без повторного выбора дня.
                    var firstCell = group.First();
                    // The first cell also gets a MergeArchiveSegmentsV2 pass, its loaded range,
                    // recorded days, waiting flag and a revision bump.
                    firstCell.ArchiveSegments = MergeArchiveSegmentsV2(
                        firstCell.ArchiveSegments.Concat(daySegments));
                    SetLoadedArchiveRangeV2(firstCell, fromUtc, toUtc);
                    UpdateRecordedArchiveDaysV2(firstCell, daySegments);
                    // The waiting flag uses the cell's own timeline position rather than the
                    // shared cursor.
                    firstCell.IsArchiveWaitingForRecord = !firstCell.HasRecordAt(GetArchiveTimelinePosition(firstCell));
                    firstCell.ArchiveCalendarRevision++;
                    // Status refresh is started without waiting for it inside the dispatcher
                    // callback.
                    _ = RefreshArchiveSourceStatusAsync(group);
                    RefreshActiveArchiveAnalyticsV2();
                });
            }));
    }

    /// <summary>
    /// async void because it is an event handler. It shows the cursor's local date, yields at
    /// Loaded priority, draws markers from data already held, then loads the displayed month and
    /// redraws.
    /// </summary>
    private async void ArchiveCalendarV2_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ArchiveCalendarControl calendar) return;
        var displayDate = _archiveCursorUtc.ToOffset(DeviceUtcOffset).Date;
        calendar.SetDisplayDate(displayDate, false);
        calendar.SetSelectedDate(displayDate);
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        RefreshArchiveCalendarMarkersV2(calendar);
        await LoadArchiveCalendarMonthV2Async(calendar, calendar.DisplayDate);
        RefreshArchiveCalendarMarkersV2(calendar);
    }

    /// <summary>
    /// Opening the calendar on a live cell switches it to archive mode with the coordinator's
    /// preferred source. A cell already in archive mode keeps its source.
    /// </summary>
    private void ArchiveCalendarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null
            || cell.IsArchiveMode) return;
        SetArchiveSourceV2(cell, _monitorCoordinator.PreferredArchiveSource(cell.Camera.Descriptor));
    }

    /// <summary>
    /// After yielding at Loaded priority, it loads the newly displayed month and then redraws the
    /// day markers.
    /// </summary>
    private async void ArchiveCalendarV2_DisplayMonthChanged(object sender, ArchiveCalendarMonthChangedEventArgs e)
    {
        if (sender is not ArchiveCalendarControl calendar) return;
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        await LoadArchiveCalendarMonthV2Async(calendar, e.DisplayDate);
        RefreshArchiveCalendarMarkersV2(calendar);
    }

    private static void RefreshArchiveCalendarMarkersV2(ArchiveCalendarControl calendar)
    {
        calendar.RefreshDays();
    }

    /// <summary>
    /// Adds every local day a segment touches. One tick is taken from the end so a segment ending
    /// exactly at midnight does not mark the next day. Example: a segment from 23:50 to 00:10 local
    /// marks both days.
    /// </summary>
    private static void UpdateRecordedArchiveDaysV2(
        CameraCellViewModel cell,
        IEnumerable<ArchiveSegmentDescriptor> segments)
    {
        foreach (var segment in segments)
        {
            var first = segment.StartUtc.ToOffset(DeviceUtcOffset).Date;
            var lastPosition = segment.EndUtc.AddTicks(-1).ToOffset(DeviceUtcOffset);
            var last = lastPosition.Date;
            for (var day = first; day <= last; day = day.AddDays(1))
                cell.ArchiveRecordedDays.Add(DateOnly.FromDateTime(day));
        }
    }

    /// <summary>
    /// Finds a playable position near targetUtc, first on the target's own local day and then on up
    /// to four other recorded days nearest to it. Each day's segments are loaded before it is
    /// searched. Returns null when none has segments, or when restricted to the target day.
    /// </summary>
    private async Task<DateTimeOffset?> FindNearestRecordV2Async(
        CameraCellViewModel cell,
        DateTimeOffset targetUtc,
        bool restrictToTargetDay = false)
    {
        var dayBounds = GetArchiveDayBoundsV2(targetUtc);
        await EnsureArchiveRangeV2Async(
            cell,
            dayBounds.FromUtc,
            dayBounds.ToUtc);
        var targetDay = targetUtc.ToOffset(DeviceUtcOffset).Date;
        // Segments are matched by their start day, so one that began the previous evening and runs
        // past midnight is not counted for the target day.
        var sameDaySegments = cell.ArchiveSegments
            .Where(x => x.StartUtc.ToOffset(DeviceUtcOffset).Date == targetDay)
            .ToArray();
        if (sameDaySegments.Length > 0)
            return NearestArchivePositionV2(sameDaySegments, targetUtc);
        if (restrictToTargetDay)
            return null;
        // Candidates come only from days already known to hold recordings, and the target day
        // itself is excluded. Ties go to the earlier day. Example: target D with recorded D-2, D+1
        // and D+2 gives D+1, D-2, D+2.
        var nearestDays = cell.ArchiveRecordedDays
            .Select(day => new
            {
                Day = day,
                Distance = Math.Abs(day.DayNumber - DateOnly.FromDateTime(targetDay).DayNumber)
            })
            .Where(x => x.Distance > 0)
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.Day)
            .Take(4)
            .ToArray();
        // Candidates are loaded one at a time, and the first day with segments decides the result.
        foreach (var candidateDay in nearestDays)
        {
            var candidateStart = new DateTimeOffset(
                candidateDay.Day.ToDateTime(TimeOnly.MinValue),
                DeviceUtcOffset).ToUniversalTime();
            var candidateBounds = GetArchiveDayBoundsV2(candidateStart);
            await EnsureArchiveRangeV2Async(
                cell,
                candidateBounds.FromUtc,
                candidateBounds.ToUtc);
            var candidateSegments = cell.ArchiveSegments
                .Where(x => DateOnly.FromDateTime(x.StartUtc.ToOffset(DeviceUtcOffset).Date) == candidateDay.Day)
                .ToArray();
            if (candidateSegments.Length > 0)
                return NearestArchivePositionV2(candidateSegments, targetUtc);
        }
        return null;
    }

    /// <summary>
    /// Callers here pass only non-empty arrays; First would throw on an empty sequence.
    /// </summary>
    private static DateTimeOffset NearestArchivePositionV2(
        IEnumerable<ArchiveSegmentDescriptor> segments,
        DateTimeOffset targetUtc)
    {
        // A segment covering the target, with start inclusive and end exclusive, makes the target
        // itself the answer.
        if (segments.Any(x => targetUtc >= x.StartUtc && targetUtc < x.EndUtc))
            return targetUtc;
        // Otherwise the nearest start or end wins, and a tie goes to whichever appears first.
        // Example: segments 10:00–10:30 and 11:00–11:30 with target 10:40 pick the end 10:30,
        // which becomes 10:29:55.
        var nearestBoundary = segments
            .SelectMany(segment => new[]
            {
                (Time: segment.StartUtc, Segment: segment, IsEnd: false),
                (Time: segment.EndUtc, Segment: segment, IsEnd: true)
            })
            .OrderBy(candidate => Math.Abs((candidate.Time - targetUtc).Ticks))
            .First();
        return nearestBoundary.IsEnd
            ? PlayableArchiveTailV2(nearestBoundary.Segment)
            : nearestBoundary.Time;
    }

    /// <summary>
    /// Backs off five seconds from the segment end, or to the segment start if the segment is
    /// shorter, so a seek lands inside recorded video. Example: a 3-second segment returns its
    /// start.
    /// </summary>
    private static DateTimeOffset PlayableArchiveTailV2(ArchiveSegmentDescriptor segment)
    {
        var tailLength = segment.EndUtc - segment.StartUtc;
        var safetyMargin = tailLength < TimeSpan.FromSeconds(5)
            ? tailLength
            : TimeSpan.FromSeconds(5);
        return segment.EndUtc - safetyMargin;
    }
}
