/*
 * Handles the archive and camera-tree side of the main window: export entry points, clearing
 * cells, walking the camera tree for single and multi selection, searching WPF element trees, and
 * moving one shared archive cursor. The cursor lives in _archiveCursorUtc and advances from a base
 * time and a wall-clock start that RestartArchiveClock stores. The seek and play/pause handlers
 * copy the cursor to every archive-mode cell and then call RebuildSubscriptionsAsync. Timeline
 * data is fetched for one device-local day by LoadArchiveDayAsync, or range by range by
 * EnsureArchiveRangeV2Async. The range loader queues each cell's loads behind that cell's
 * ArchiveLoadGate and retries slow requests.
 */
using System.Security.Cryptography;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;

namespace SelraRo.Client;

public partial class MainWindow : System.Windows.Window
{
    private void ArchiveExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Export opens only if the latest configuration has at least one camera that may export. A
        // null configuration compares as not true, so nothing happens.
        if (_connection.LatestConfiguration?.Cameras.Any(camera => camera.CanExportArchive) == true)
            _monitorCoordinator.OpenArchiveExport();
    }

    private void ExportArchiveCell_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;
        // The cell comes from the menu item's CommandParameter. Failing that, it comes from the
        // DataContext of the element the owning context menu was opened on.
        var cell = menuItem.CommandParameter as CameraCellViewModel
            ?? ((ItemsControl.ItemsControlFromItemContainer(menuItem) as ContextMenu)?.PlacementTarget as FrameworkElement)?.DataContext as CameraCellViewModel;
        // Nothing is exported for a cell without export availability or without a camera
        // descriptor.
        if (cell is null || !cell.IsArchiveExportAvailable || cell.Camera?.Descriptor is not { } descriptor)
            return;
        _viewModel.SelectedCell = cell;
        // ToArray hands the export dialog its own array of loaded ranges, so later loads into the
        // cell's collection do not change it.
        _monitorCoordinator.OpenArchiveExport(descriptor, cell.ArchiveCursorUtc, cell.ArchiveSourceKey, cell.ArchiveSegments, cell.LoadedArchiveRanges.ToArray());
    }

    /// <summary>
    /// Clears the cells the same way as ClearRemoteViewAsync, but keeps the active workstation view
    /// and favourite and does not persist the workspace.
    /// </summary>
    private async void ClearAllCells_Click(object sender, RoutedEventArgs e)
    {
        DeactivatePtz3dMode();
        foreach (var cell in _viewModel.Cells)
            ClearCellState(cell);
        _viewModel.SelectedCell = _viewModel.Cells.FirstOrDefault();
        _viewModel.RefreshLayoutMembership();
        _viewModel.RefreshActiveStreams();
        _viewModel.FooterStatus = "Все ячейки очищены";
        await RebuildSubscriptionsAsync();
    }

    /// <summary>
    /// Drops archive mode, every archive cache, the camera and the frame. Playback slots are not
    /// touched here. The callers follow with RebuildSubscriptionsAsync, which skips camera-less
    /// cells, so their old slots are left obsolete and disposed.
    /// </summary>
    private static void ClearCellState(CameraCellViewModel cell)
    {
        cell.IsArchiveMode = false;
        cell.ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
        cell.LoadedArchiveDays.Clear();
        cell.ArchiveLoadedThroughUtc.Clear();
        cell.LoadedArchiveRanges.Clear();
        cell.EmptyArchiveRangeRetries.Clear();
        cell.Camera = null;
        cell.Frame = null;
        cell.IsPlaying = false;
        cell.IsQualityTransitioning = false;
        cell.TelemetryLabel = string.Empty;
        cell.StatusLabel = "Выберите камеру";
    }

    /// <summary>
    /// Pre-order: a node's own camera is yielded before any camera of its children.
    /// </summary>
    private static IEnumerable<CameraItemViewModel> EnumerateTreeCameras(CameraTreeNodeViewModel node)
    {
        if (node.Camera is not null)
            yield return node.Camera;
        foreach (var child in node.Children)
            foreach (var camera in EnumerateTreeCameras(child))
                yield return camera;
    }

    /// <summary>
    /// Walks the whole tree in pre-order and keeps nodes whose camera id is in the multi-selection.
    /// DistinctBy keeps the first node per camera id, so a camera listed under two groups is
    /// returned once.
    /// </summary>
    private IEnumerable<CameraItemViewModel> EnumerateSelectedTreeCameras() =>
        EnumerateTreeNodes(_viewModel.CameraTree)
            .Where(node => node.Camera is not null && _treeMultiSelectionIds.Contains(node.Camera.Id))
            .Select(node => node.Camera!)
            .DistinctBy(camera => camera.Id);

    private static IEnumerable<CameraTreeNodeViewModel> EnumerateTreeNodes(IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var nested in EnumerateTreeNodes(node.Children))
                yield return nested;
        }
    }

    /// <summary>
    /// The selection set is replaced as a whole, and then every node's flag is rewritten from it.
    /// </summary>
    private void SetTreeMultiSelection(IEnumerable<int> cameraIds)
    {
        _treeMultiSelectionIds.Clear();
        foreach (var cameraId in cameraIds)
            _treeMultiSelectionIds.Add(cameraId);
        ApplyTreeMultiSelection();
    }

    private void ApplyTreeMultiSelection()
    {
        // Every node is rewritten, so a node without a camera always ends up not multi-selected.
        foreach (var node in EnumerateTreeNodes(_viewModel.CameraTree))
            node.IsMultiSelected = node.Camera is not null && _treeMultiSelectionIds.Contains(node.Camera.Id);
    }

    /// <summary>
    /// Counts the visible cells rather than rows times columns. The floor of 1 means a wall with no
    /// visible cell still reports a capacity of 1.
    /// </summary>
    private int CurrentLayoutCapacity =>
        Math.Max(1, _viewModel.Cells.Count(cell => cell.IsVisibleInWall));

    /// <summary>
    /// Walks upward through mixed trees. Content elements use their logical or templated parent, 2D
    /// and 3D visuals their visual parent, and anything else its logical parent. The source itself
    /// is returned if it is already a T, and null comes back once a root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T typed)
                return typed;

            source = source switch
            {
                FrameworkContentElement content => content.Parent ?? content.TemplatedParent,
                ContentElement content => ContentOperations.GetParent(content),
                Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(source),
                _ => LogicalTreeHelper.GetParent(source)
            };
        }

        return null;
    }

    /// <summary>
    /// Depth-first by child index, so a child's whole subtree is searched before its next sibling
    /// and the first match in that order wins. Names are compared exactly and case-sensitively.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject source, string name) where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(source);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(source, i);
            if (child is T typed && typed.Name == name)
                return typed;

            if (FindDescendant<T>(child, name) is { } match)
                return match;
        }

        return null;
    }

    /// <summary>
    /// The same traversal without a name check. The source itself is never tested, only its
    /// descendants.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject source) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(source);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(source, i);
            if (child is T typed)
                return typed;
            if (FindVisualDescendant<T>(child) is { } nested)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// While a configuration is being applied, an existing multi-selection is kept. Otherwise the
    /// multi-selection becomes just this camera, or empty for null. The previous node is deselected
    /// before the lookup by its "camera:{id}" key, so a camera missing from the tree leaves nothing
    /// selected.
    /// </summary>
    private void SelectTreeCamera(CameraItemViewModel? camera, bool reveal)
    {
        if (!_isApplyingConfiguration || _treeMultiSelectionIds.Count == 0)
            SetTreeMultiSelection(camera is null ? Array.Empty<int>() : [camera.Id]);
        if (_selectedTreeNode is not null)
            _selectedTreeNode.IsSelected = false;

        var node = camera is null ? null : FindTreeNode(_viewModel.CameraTree, $"camera:{camera.Id}");
        _selectedTreeNode = node;
        if (node is null)
            return;
        node.IsSelected = true;
        if (!reveal)
            return;

        // Ancestors are expanded so the tree can generate containers down to the node.
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            parent.IsExpanded = true;

        // Scrolling waits until Loaded priority so that the expanded ancestors have produced their
        // containers before BringTreeNodeIntoView searches them.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => BringTreeNodeIntoView(node));
    }

    private void BringTreeNodeIntoView(CameraTreeNodeViewModel node)
    {
        // The stack yields the path root first, so containers are resolved from the top level
        // down.
        var path = new Stack<CameraTreeNodeViewModel>();
        for (var current = node; current is not null; current = current.Parent)
            path.Push(current);

        ItemsControl owner = CameraTree;
        TreeViewItem? item = null;
        while (path.Count > 0)
        {
            // UpdateLayout makes a just-expanded parent generate its item containers. If any level
            // still has no container, the method gives up without selecting anything.
            owner.UpdateLayout();
            item = owner.ItemContainerGenerator.ContainerFromItem(path.Pop()) as TreeViewItem;
            if (item is null)
                return;
            // Only the intermediate levels are expanded. The target node keeps its own expansion
            // state.
            if (path.Count > 0)
                item.IsExpanded = true;
            owner = item;
        }

        if (item is null)
            return;
        item.IsSelected = true;
        item.BringIntoView();
    }

    private void RestoreTreeScrollOffset(double offset)
    {
        // Deferred to Loaded priority so the ScrollViewer exists and its ScrollableHeight reflects
        // the rebuilt tree. The offset is capped, so restoring 500 into a tree that can scroll 300
        // lands at 300.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (FindVisualDescendant<ScrollViewer>(CameraTree) is { } scrollViewer)
                scrollViewer.ScrollToVerticalOffset(Math.Min(offset, scrollViewer.ScrollableHeight));
        });
    }

    private static CameraTreeNodeViewModel? FindTreeNode(IEnumerable<CameraTreeNodeViewModel> nodes, string stableKey)
    {
        // A blank key finds nothing. Keys match case-insensitively in pre-order, so the first node
        // in tree order wins.
        if (string.IsNullOrWhiteSpace(stableKey))
            return null;
        foreach (var node in nodes)
        {
            if (node.StableKey.Equals(stableKey, StringComparison.OrdinalIgnoreCase))
                return node;
            if (FindTreeNode(node.Children, stableKey) is { } nested)
                return nested;
        }

        return null;
    }

    private void RestartArchiveClock()
    {
        // The stored base and wall-clock start let other methods extrapolate the cursor as base
        // plus elapsed time times speed times direction.
        _archiveClockBaseUtc = _archiveCursorUtc;
        _archiveClockStartedUtc = DateTimeOffset.UtcNow;
    }

    private void ApplyArchiveMediaPosition(PlaybackSlot slot, TimeSpan position)
    {
        // Positions from a slot that has since been replaced in _playbackSessions, or that is not
        // the archive clock master, are ignored, so only one decoder drives the shared cursor.
        if (!_playbackSessions.TryGetValue(slot.Slot, out var current) || !ReferenceEquals(current, slot))
            return;
        if (!ReferenceEquals(ResolveArchiveClockMaster(), slot))
            return;
        // The position is an offset from the slot's start in its playback direction. With a start
        // of 10:00:00, a position of 30 s and a direction of -1, the cursor becomes 09:59:30.
        _archiveCursorUtc = slot.ArchiveStartUtc + TimeSpan.FromTicks(position.Ticks * slot.ArchiveDirection);
        // First decoded frame after seek or resume initializes the clock.
        // Do not let socket/demux restart extrapolation move the cursor ahead of pixels.
        if (_archivePlaying)
        {
            _archiveClockPrimed = true;
            RestartArchiveClock();
        }
        // All archive cells share the one cursor, so each of them is moved to it.
        foreach (var item in _viewModel.Cells.Where(x => x.IsArchiveMode))
            item.ArchiveCursorUtc = _archiveCursorUtc;
    }

    private async void ArchiveToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The event is marked handled first. Cells without a camera or without archive are
        // ignored, and a cell already in archive mode goes back to live instead.
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell }
            || cell.Camera is null
            || !cell.HasArchive)
            return;

        if (cell.IsArchiveMode)
        {
            await ExitArchiveAsync(cell);
            return;
        }

        // 3D PTZ mode is left before archive mode starts on that cell.
        if (ReferenceEquals(cell, _ptz3dModeCell))
            DeactivatePtz3dMode();
        _viewModel.SelectedCell = cell;
        // The cell takes the window-wide direction, speed, speed index, playing flag and cursor,
        // so all archive cells run in step. The day timeline is loaded before the rebuild so that
        // the new slot can find a segment at the cursor.
        SetArchiveSourceV2(cell, _monitorCoordinator.PreferredArchiveSource(cell.Camera.Descriptor));
        cell.IsArchiveMode = true;
        cell.ArchiveDirection = _archiveDirection;
        cell.ArchiveSpeed = _archiveSpeed;
        cell.ArchiveSpeedIndex = _archiveSpeedIndex;
        cell.IsArchivePlaying = _archivePlaying;
        cell.ArchiveCursorUtc = _archiveCursorUtc;
        cell.StatusLabel = "Загрузка шкалы архива…";
        await LoadArchiveDayAsync(cell, _archiveCursorUtc);
        await RebuildSubscriptionsAsync();
    }

    private async Task LoadArchiveDayAsync(CameraCellViewModel cell, DateTimeOffset cursorUtc)
    {
        if (cell.Camera is null)
            return;
        // The day is found in device-local time. With a +03:00 offset, 22:30 UTC is 01:30 local on
        // the next day, so that local day starts at 21:00 UTC on the same UTC date.
        var local = cursorUtc.ToUniversalTime().ToOffset(DeviceUtcOffset);
        var startUtc = new DateTimeOffset(local.Date, DeviceUtcOffset).ToUniversalTime();
        cell.ArchiveDayStartUtc = startUtc;
        cell.ArchiveViewStartUtc = startUtc;
        cell.ArchiveViewDuration = TimeSpan.FromDays(1);
        // The generation from BeginArchiveLoad goes back to EndArchiveLoad in finally, on every
        // path, including failures.
        var loadGeneration = cell.BeginArchiveLoad(startUtc, startUtc.AddDays(1));
        try
        {
            var timeline = await _connection.GetArchiveTimelineAsync(
                cell.Camera.Id,
                startUtc,
                startUtc.AddDays(1),
                cell.ArchiveSourceKey,
                _lifetime!.Token);
            // The result is dropped if the cell left archive mode or changed camera while the
            // request was running.
            if (!cell.IsArchiveMode || cell.Camera?.Id != timeline.CameraId)
                return;
            cell.ArchiveSegments = timeline.Segments;
            cell.StatusLabel = timeline.Segments.Count == 0
                ? "За выбранные сутки записей нет"
                : "Архив устройства";
        }
        catch (OperationCanceledException) when (_lifetime!.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than shutdown cancellation empties the segments and shows the
            // error message on the cell. Cancellation caused by the window's lifetime is swallowed
            // without touching the cell.
            cell.ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
            cell.StatusLabel = "Архив недоступен: " + exception.Message;
        }
        finally
        {
            cell.EndArchiveLoad(loadGeneration);
        }
    }

    private async void ArchiveTimeline_SeekRequested(object sender, ArchiveSeekEventArgs e)
    {
        // A seek moves the shared cursor, restarts the clock from it and bumps _archiveGeneration.
        // Cells whose loaded day differs from the target's device-local day load the new day one
        // after another, and then a single rebuild follows.
        _archiveCursorUtc = e.CursorUtc;
        RestartArchiveClock();
        _archiveGeneration++;
        foreach (var item in _viewModel.Cells.Where(x => x.IsArchiveMode))
        {
            item.ArchiveCursorUtc = _archiveCursorUtc;
            var newDay = _archiveCursorUtc.ToOffset(DeviceUtcOffset).Date;
            if (item.ArchiveDayStartUtc.ToOffset(DeviceUtcOffset).Date != newDay)
                await LoadArchiveDayAsync(item, _archiveCursorUtc);
        }
        await RebuildSubscriptionsAsync();
    }

    private async void ArchivePlayPause_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // On pause, the cursor is frozen at the clock's extrapolated value, clamped to decoded
        // media. On resume, the clock restarts from that stored cursor, so the paused time is not
        // counted.
        if (_archivePlaying)
            _archiveCursorUtc = ClampArchiveClockToDecodedMedia(_archiveClockBaseUtc + TimeSpan.FromTicks(
                (long)((DateTimeOffset.UtcNow - _archiveClockStartedUtc).Ticks * _archiveSpeed * _archiveDirection)));
        _archivePlaying = !_archivePlaying;
        if (_archivePlaying)
            RestartArchiveClock();
        _archiveGeneration++;
        foreach (var item in _viewModel.Cells.Where(x => x.IsArchiveMode))
        {
            item.ArchiveCursorUtc = _archiveCursorUtc;
            item.IsArchivePlaying = _archivePlaying;
        }
        await RebuildSubscriptionsAsync();
    }

    private async void ArchiveClose_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: CameraCellViewModel cell })
            await ExitArchiveAsync(cell);
    }

    private async Task ExitArchiveAsync(CameraCellViewModel cell)
    {
        // Only the segments are cleared. The loaded-day caches stay on the cell, and
        // StopArchiveRuntimeWhenIdleV2 runs before the rebuild.
        cell.IsArchiveMode = false;
        cell.ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
        cell.StatusLabel = "Возврат к живому видео…";
        StopArchiveRuntimeWhenIdleV2();
        await RebuildSubscriptionsAsync();
    }

    private void UpdateArchiveCursorFromClockV2()
    {
        // Nothing changes while paused. For example, a base of 12:00:00, 10 s elapsed, speed 2 and
        // direction 1 give 12:00:20 before clamping to decoded media.
        if (!_archivePlaying)
            return;
        var elapsed = DateTimeOffset.UtcNow - _archiveClockStartedUtc;
        var cursor = _archiveClockBaseUtc + TimeSpan.FromTicks(
            (long)(elapsed.Ticks * _archiveSpeed * _archiveDirection));
        _archiveCursorUtc = ClampArchiveClockToDecodedMedia(cursor);
    }

    private void ApplySharedArchiveViewV2(CameraCellViewModel cell)
    {
        cell.ArchiveViewStartUtc = _archiveViewStartUtc;
        cell.ArchiveViewDuration = _archiveViewDuration;
    }

    private async Task EnsureArchiveRangeV2Async(
        CameraCellViewModel cell,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default)
    {
        if (cell.Camera is null || !cell.IsArchiveMode)
            return;

        fromUtc = fromUtc.ToUniversalTime();
        toUtc = toUtc.ToUniversalTime();
        // Both bounds are converted to UTC first, and an empty or inverted window returns at once.
        if (toUtc <= fromUtc)
            return;

        // The future belongs to the live timeline; clamp the request window to now.
        var archiveCeiling = DateTimeOffset.UtcNow;
        // For example, at 12:00 a window from 11:00 to 13:00 becomes 11:00–12:00, and a window
        // starting at or after now loads nothing.
        if (fromUtc >= archiveCeiling)
            return;
        if (toUtc > archiveCeiling)
            toUtc = archiveCeiling;
        if (toUtc <= fromUtc)
            return;

        // The linked token cancels on window shutdown, on the caller's token or on the cell's own
        // archive-load token. The same token guards the wait on the cell's ArchiveLoadGate.
        using var operationLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime!.Token,
            cancellationToken,
            cell.ArchiveLoadCancellationToken);
        var operationToken = operationLifetime.Token;
        try
        {
            await cell.ArchiveLoadGate.WaitAsync(operationToken);
        }
        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Camera and mode are checked again after the wait, because either may have changed
            // while the call was queued.
            if (cell.Camera is not { } camera || !cell.IsArchiveMode)
                return;
            var cameraId = camera.Id;
            var archiveSource = cell.ArchiveSourceKey;

            var ranges = GetArchiveDayRangesV2(fromUtc, toUtc, _archiveCursorUtc);
            foreach (var dayRange in ranges)
            {
                // Calendar stamps are different from historical VideoTimeSearch
                // payloads, so fetch them independently from segment completeness.
                QueueArchiveEventsLoadV2(cell, cameraId, dayRange);
                // Events are queued even for days whose segments are already loaded. Segments are
                // fetched only for days not yet in LoadedArchiveDays.
                if (cell.LoadedArchiveDays.Contains(dayRange.Day))
                    continue;
                var loadGeneration = cell.BeginArchiveLoad(dayRange.StartUtc, dayRange.EndUtc);
                try
                {
                    SelraRo.Contracts.ArchiveTimelineResponse? timeline = null;
                    Exception? loadError = null;
                    // The device source gets one attempt with a 12 s timeout. Other sources get
                    // two attempts of 15 s each, with a 350 ms pause between them.
                    var forceDeviceProbe = archiveSource.Equals("dahua_device", StringComparison.OrdinalIgnoreCase);
                    var maximumAttempts = forceDeviceProbe ? 1 : 2;
                    var attemptTimeout = forceDeviceProbe ? TimeSpan.FromSeconds(12) : TimeSpan.FromSeconds(15);
                    for (var attempt = 1; attempt <= maximumAttempts && timeline is null; attempt++)
                    {
                        using var attemptLifetime = CancellationTokenSource.CreateLinkedTokenSource(operationToken);
                        attemptLifetime.CancelAfter(attemptTimeout);
                        try
                        {
                            timeline = await _connection.GetArchiveTimelineAsync(
                                cameraId,
                                dayRange.StartUtc,
                                dayRange.EndUtc,
                                archiveSource,
                                attemptLifetime.Token);
                        }
                        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
                        {
                            // Cancelling the whole operation ends the method. A timeout of a
                            // single attempt only records a TimeoutException and lets the next
                            // attempt run.
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            loadError = new TimeoutException(
                                $"Индекс архива не получен за {attemptTimeout.TotalSeconds:0} секунд.");
                        }
                        catch (Exception exception)
                        {
                            loadError = exception;
                        }

                        // The pause between attempts can itself be cancelled by the operation
                        // token.
                        if (timeline is null && attempt < maximumAttempts)
                            await Task.Delay(TimeSpan.FromMilliseconds(350), operationToken);
                    }
                    if (timeline is null)
                    {
                        // Return the calendar bar immediately, but keep this range unloaded
                        // so the next archive viewport check retries.
                        cell.StatusLabel = "Архив отвечает медленно · повторите открытие";
                        cell.IsArchiveMediaLoading = false;
                        cell.IsArchiveWaitingForRecord = true;
                        // A diagnostic line is written only when an error was captured for this
                        // day.
                        if (loadError is not null)
                            ClientDiagnostics.Write(
                                "archive-timeline-load",
                                $"camera={cameraId} source={archiveSource} day={dayRange.Day}: {loadError}");
                        continue;
                    }
                    // A response that arrives after the cell changed camera, source or mode is
                    // discarded, and the day stays unloaded.
                    if (!cell.IsArchiveMode
                        || cell.Camera?.Id != cameraId
                        || !cell.ArchiveSourceKey.Equals(archiveSource, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // New segments are merged into the existing ones rather than replacing them,
                    // so days loaded earlier stay on the cell.
                    cell.ArchiveSegments = MergeArchiveSegmentsV2(cell.ArchiveSegments.Concat(timeline.Segments));
                    UpdateRecordedArchiveDaysV2(cell, timeline.Segments);
                    cell.LoadedArchiveDays.Add(dayRange.Day);
                    // Index becomes authoritative only for the already elapsed part of
                    // this UTC day.
                    var loadedThrough = dayRange.EndUtc < DateTimeOffset.UtcNow
                        ? dayRange.EndUtc
                        : DateTimeOffset.UtcNow;
                    // The mark only moves forward. For a day ending at midnight that is queried at
                    // 15:00 UTC, the stored value is 15:00.
                    if (!cell.ArchiveLoadedThroughUtc.TryGetValue(dayRange.Day, out var previousLoadedThrough)
                        || loadedThrough > previousLoadedThrough)
                        cell.ArchiveLoadedThroughUtc[dayRange.Day] = loadedThrough;
                    AddLoadedArchiveRangeV2(cell.LoadedArchiveRanges, dayRange.StartUtc, dayRange.EndUtc);
                    // The waiting flag is recomputed from the cursor after each successful day,
                    // and the calendar revision is bumped each time.
                    cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                    cell.ArchiveCalendarRevision++;
                    timeline = null;
                    loadError = null;
                }
                catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                }
                finally
                {
                    // Ends this day's load generation on success, skip, failure or cancellation.
                    cell.EndArchiveLoad(loadGeneration);
                }

                // Yield between days to keep pointer and mouse-wheel input responsive
                // while the cache warms up.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        finally
        {
            // The gate is released only after all days are done. It is released only when it was
            // acquired, because the wait sits before this try.
            cell.ArchiveLoadGate.Release();
        }
    }

    private void QueueArchiveEventsLoadV2(CameraCellViewModel cell, int cameraId, ArchiveDayRange dayRange)
    {
        // A day is skipped when its events are loaded or already loading. Add returning false on
        // the loading set doubles as that check, so at most one load per day is started.
        if (cell.LoadedArchiveEventDays.Contains(dayRange.Day) || !cell.LoadingArchiveEventDays.Add(dayRange.Day))
            return;
        // Started without awaiting, so the segment loop does not wait for events.
        _ = LoadArchiveEventsV2Async(cell, cameraId, dayRange);
    }

    /// <summary>
    /// Events with the same door, id and timestamp collapse to the first one seen. The result is
    /// sorted by timestamp and then by door.
    /// </summary>
    private static IReadOnlyList<ArchiveEventDescriptor> MergeArchiveEventsV2(IEnumerable<ArchiveEventDescriptor> source) =>
        source
            .GroupBy(x => (x.DoorId, x.Id, x.TimestampUtc))
            .Select(x => x.First())
            .OrderBy(x => x.TimestampUtc)
            .ThenBy(x => x.DoorId)
            .ToArray();
}
