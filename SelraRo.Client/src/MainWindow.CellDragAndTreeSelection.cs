/*
 * Handles pointer input and drag-and-drop on the video wall tiles. A mouse move does one of three
 * things: it pans a digitally zoomed cell, draws the PTZ 3D selection, or starts a tile drag once
 * the pointer passes the system drag threshold. A drop then assigns one camera, fills the layout
 * from a group, or swaps two tiles. Every change to assignments ends the same way: refresh layout
 * membership, then active streams, then rebuild subscriptions. The file also clears tiles, opens
 * archive export, keeps a camera-tree multi-selection keyed by camera id, and lets only the
 * current session of a slot and its clock master move the shared archive cursor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Wpf = System.Windows;
using Media = System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Branches are tried in priority order: pan a zoomed cell, ignore moves over the timeline,
    /// buttons or sliders, draw the PTZ 3D selection, and finally start a tile drag.
    /// </summary>
    private void VideoCell_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is Border zoomHost && zoomHost == _digitalPanHost)
        {
            var zoomedCell = _digitalPanCell;
            if (zoomedCell is not null && zoomedCell.IsDigitalZoomed && e.LeftButton == MouseButtonState.Pressed)
            {
                var panPoint = e.GetPosition(zoomHost);
                // The pan limit is half the overflow of the scaled content. A 300-wide host at
                // scale 2 allows ±150, so the zoomed edge never comes inside the host edge. At
                // scale 1 the limit is 0 and the pan stays at zero. The new pan is the offset at
                // press time plus the pointer delta since the press.
                var maxX = zoomHost.ActualWidth * (zoomedCell.DigitalZoomScale - 1) / 2d;
                var maxY = zoomHost.ActualHeight * (zoomedCell.DigitalZoomScale - 1) / 2d;
                zoomedCell.DigitalPanX = Math.Clamp(_digitalPanStartX + panPoint.X - _digitalPanStart.X, -maxX, maxX);
                zoomedCell.DigitalPanY = Math.Clamp(_digitalPanStartY + panPoint.Y - _digitalPanStart.Y, -maxY, maxY);
                e.Handled = true;
                return;
            }
        }

        // Clearing the drag candidate here means a slider or button gesture cannot turn into a
        // tile drag, even if the pointer later moves back over the video.
        if (FindAncestor<Controls.ArchiveTimelineControl>(e.OriginalSource as DependencyObject) is not null ||
            FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null ||
            FindAncestor<Slider>(e.OriginalSource as DependencyObject) is not null)
        {
            _wallDragCandidate = null;
            return;
        }

        if (sender is Border captureHost && captureHost == _ptz3dDragHost && e.LeftButton == MouseButtonState.Pressed)
        {
            ShowPtz3dSelection(captureHost, _ptz3dStart, ClampToCell(e.GetPosition(captureHost), captureHost));
            e.Handled = true;
            return;
        }

        // A tile drag needs the left button held, the cell under the pointer to be the current
        // drag candidate, and a camera assigned. An empty tile never starts a drag.
        if (e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement element ||
            element.DataContext is not CameraCellViewModel cell || cell != _wallDragCandidate || cell.Camera is null)
        {
            return;
        }

        var point = e.GetPosition(VideoWall);
        // The move is ignored only while both axes stay under their system minimum. Passing either
        // threshold starts the drag.
        if (Math.Abs(point.X - _wallDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - _wallDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var data = new DataObject();
        data.SetData(VideoCellDragFormat, cell);
        // The candidate is cleared before DoDragDrop, which blocks until the drop finishes, so
        // moves that arrive after the drop cannot start a second drag of the same cell.
        _wallDragCandidate = null;
        DragDrop.DoDragDrop(element, data, DragDropEffects.Move);
    }

    private void VideoCell_DragEnter(object sender, DragEventArgs e)
    {
        UpdateCellDragState(sender, e, true);
    }

    private void VideoCell_DragOver(object sender, DragEventArgs e)
    {
        UpdateCellDragState(sender, e, true);
    }

    /// <summary>
    /// Only the highlight is cleared here. Effects are computed again on the next enter or over.
    /// </summary>
    private void VideoCell_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is CameraCellViewModel cell)
        {
            cell.IsDropTarget = false;
        }
    }

    /// <summary>
    /// A drop is valid for a single camera, a non-empty group, or a tile dragged from a different
    /// cell. Dropping a tile onto itself is rejected. Tree items report Copy and tiles report Move.
    /// Both callers pass true for targetState.
    /// </summary>
    private void UpdateCellDragState(object sender, DragEventArgs e, bool targetState)
    {
        if (sender is not FrameworkElement element || element.DataContext is not CameraCellViewModel target)
        {
            return;
        }

        var sourceCell = e.Data.GetData(VideoCellDragFormat) as CameraCellViewModel;
        var camera = e.Data.GetData(CameraDragFormat) as CameraItemViewModel;
        var cameraGroup = e.Data.GetData(CameraGroupDragFormat) as CameraItemViewModel[];
        var valid = camera is not null ||
                    cameraGroup is { Length: > 0 } ||
                    sourceCell is not null && sourceCell != target;
        target.IsDropTarget = targetState && valid;
        e.Effects = valid ? sourceCell is null ? DragDropEffects.Copy : DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Formats are checked in the order single camera, then group, then tile. PTZ 3D mode is
    /// switched off before any assignment. The finally block clears every cell's highlight, even on
    /// an early return or an exception.
    /// </summary>
    private async void VideoCell_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not CameraCellViewModel target)
        {
            return;
        }

        if (_ptz3dModeCell is not null)
        {
            DeactivatePtz3dMode();
        }

        target.IsDropTarget = false;
        try
        {
            if (e.Data.GetData(CameraDragFormat) is CameraItemViewModel camera)
            {
                target.Camera = camera;
                target.StatusLabel = "Подключение…";
            }
            else if (e.Data.GetData(CameraGroupDragFormat) is CameraItemViewModel[] cameras && cameras.Length > 0)
            {
                var firstSlot = Math.Max(0, _viewModel.Cells.IndexOf(target));
                // A pending fullscreen restore snapshot overrides the drop target as the starting
                // slot. It is consumed by setting it to null, so it is applied only once.
                // KeepConnectionsOpen decides between exiting the fullscreen presentation and
                // resizing the layout then reassigning cameras by index.
                if (_layoutBeforeFullscreen is { } fullscreenRestore)
                {
                    firstSlot = Math.Clamp(fullscreenRestore.SelectedSlot, 0, 63);
                    _layoutBeforeFullscreen = null;
                    if (fullscreenRestore.KeepConnectionsOpen)
                    {
                        _viewModel.ExitFullscreenPresentation(fullscreenRestore.Rows, fullscreenRestore.Columns, fullscreenRestore.LayoutMode);
                    }
                    else
                    {
                        _viewModel.ResizeLayoutPreservingAssignments(fullscreenRestore.Rows, fullscreenRestore.Columns);
                        // The loop stops at the smaller count, so saved ids past the current cell
                        // count are dropped. An id that is no longer in the camera list leaves an
                        // empty tile, because FirstOrDefault yields null.
                        for (var i = 0; i < Math.Min(fullscreenRestore.CameraIds.Count, _viewModel.Cells.Count); i++)
                        {
                            var cell = _viewModel.Cells[i];
                            var cameraId = fullscreenRestore.CameraIds[i];
                            cell.Camera = cameraId is null
                                ? null
                                : _viewModel.Cameras.FirstOrDefault(candidate => candidate.Id == cameraId.Value);
                        }
                    }
                }

                // Special layouts have fixed sizes. Grids use rows times columns clamped to 1..64,
                // so 3x4 gives 12 and 10x10 gives 64.
                var targetCapacity = _viewModel.LayoutMode switch
                {
                    "6" => 6,
                    "8" => 8,
                    "13" => 13,
                    _ => Math.Clamp(_viewModel.Rows * _viewModel.Columns, 1, 64)
                };
                // Cells are rebuilt when their count differs from the capacity, so the slot
                // indexing below stays inside the collection.
                if (_viewModel.Cells.Count != targetCapacity)
                {
                    if (_viewModel.LayoutMode is "6" or "8" or "13") _viewModel.SetSpecialLayout(_viewModel.LayoutMode);
                    else _viewModel.ResizeLayoutPreservingAssignments(_viewModel.Rows, _viewModel.Columns);
                }

                // The starting slot is kept inside capacity. With capacity 12 and a saved slot of
                // 20, filling starts at slot 11.
                firstSlot = Math.Clamp(firstSlot, 0, targetCapacity - 1);
                target = _viewModel.Cells[Math.Min(firstSlot, _viewModel.Cells.Count - 1)];
                // FillCurrentLayout returns how many cameras were placed. When that is fewer than
                // the group size, the footer reports added of total and names the cell limit.
                var added = _viewModel.FillCurrentLayout(cameras, firstSlot);
                // Target is read again from Cells after filling, so selection lands on the cell
                // that now sits at the starting slot.
                target = _viewModel.Cells[firstSlot];
                _viewModel.FooterStatus = added == cameras.Length
                    ? $"Группа добавлена: {added} камер"
                    : $"Добавлено {added} из {cameras.Length} камер — достигнут предел {targetCapacity} ячеек";
            }
            else if (e.Data.GetData(VideoCellDragFormat) is CameraCellViewModel source && source != target)
            {
                var sourceCamera = source.Camera;
                var targetCamera = target.Camera;
                // The flag is raised only around the two Camera assignments. It is reset in
                // finally, so a throwing setter cannot leave it set.
                _suppressOperatorWorkspaceFork = true;
                try
                {
                    source.Camera = targetCamera;
                    target.Camera = sourceCamera;
                }
                finally
                {
                    _suppressOperatorWorkspaceFork = false;
                }
                // Labels are derived after the swap. Swapping with an empty tile moves the camera
                // across and leaves the source with the choose-camera prompt.
                source.StatusLabel = source.Camera is null ? "Выберите камеру" : "Живое видео";
                target.StatusLabel = target.Camera is null ? "Выберите камеру" : "Живое видео";
            }
            else
            {
                return;
            }

            // This tail is shared by all three drop kinds. The event is marked handled only after
            // subscriptions have been rebuilt.
            _viewModel.SelectedCell = target;
            _viewModel.RefreshLayoutMembership();
            _viewModel.RefreshActiveStreams();
            await RebuildSubscriptionsAsync(false);
            e.Handled = true;
        }
        finally
        {
            foreach (var cell in _viewModel.Cells) cell.IsDropTarget = false;
        }
    }

    /// <summary>
    /// The cell comes from CommandParameter, or failing that from the DataContext of the element
    /// the context menu was opened on. PTZ 3D mode is switched off only when this cell owns it.
    /// </summary>
    private async void ClearCell_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        var cell = menuItem.CommandParameter as CameraCellViewModel;
        if (cell is null && ItemsControl.ItemsControlFromItemContainer(menuItem) is ContextMenu menu &&
            menu.PlacementTarget is FrameworkElement element &&
            element.DataContext is CameraCellViewModel contextCell) cell = contextCell;
        if (cell is null) return;
        if (cell == _ptz3dModeCell)
        {
            DeactivatePtz3dMode();
        }
        ClearCellState(cell);
        _viewModel.SelectedCell = cell;
        _viewModel.RefreshLayoutMembership();
        _viewModel.RefreshActiveStreams();
        await RebuildSubscriptionsAsync(false);
    }

    /// <summary>
    /// The general export opens only when the latest configuration has at least one camera that can
    /// export. A null configuration does nothing.
    /// </summary>
    private void ArchiveExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connection.LatestConfiguration?.Cameras.Any(camera => camera.CanExportArchive) == true)
            _monitorCoordinator.OpenArchiveExport();
    }

    private void ExportArchiveCell_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        var cell = menuItem.CommandParameter as CameraCellViewModel;
        if (cell is null && ItemsControl.ItemsControlFromItemContainer(menuItem) is ContextMenu menu &&
            menu.PlacementTarget is FrameworkElement element &&
            element.DataContext is CameraCellViewModel contextCell) cell = contextCell;
        // Per-cell export requires availability and a camera descriptor. It passes the cell's
        // cursor, source key and segments, plus a copy of the loaded ranges taken with ToArray.
        if (cell is null || !cell.IsArchiveExportAvailable || cell.Camera?.Descriptor is not { } camera) return;
        _viewModel.SelectedCell = cell;
        _monitorCoordinator.OpenArchiveExport(camera, cell.ArchiveCursorUtc, cell.ArchiveSourceKey,
            cell.ArchiveSegments, cell.LoadedArchiveRanges.ToArray());
    }

    /// <summary>
    /// PTZ 3D mode is switched off unconditionally. Selection goes to the first cell, or null when
    /// there are no cells.
    /// </summary>
    private async void ClearAllCells_Click(object sender, RoutedEventArgs e)
    {
        DeactivatePtz3dMode();
        foreach (var cell in _viewModel.Cells)
        {
            ClearCellState(cell);
        }

        _viewModel.SelectedCell = _viewModel.Cells.FirstOrDefault();
        _viewModel.RefreshLayoutMembership();
        _viewModel.RefreshActiveStreams();
        _viewModel.FooterStatus = "Все ячейки очищены";
        await RebuildSubscriptionsAsync(false);
    }

    /// <summary>
    /// Archive state is reset before the camera, frame, playback flags and labels. This method does
    /// not refresh streams, so callers must refresh membership and streams and rebuild
    /// subscriptions afterwards.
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
    /// Walks the tree depth-first in pre-order, yielding a node's camera before its descendants. A
    /// camera that appears under several nodes is yielded once per node.
    /// </summary>
    private static IEnumerable<CameraItemViewModel> EnumerateTreeCameras(CameraTreeNodeViewModel node)
    {
        if (node.Camera is not null) yield return node.Camera;
        foreach (var child in node.Children)
            foreach (var camera in EnumerateTreeCameras(child)) yield return camera;
    }
    /// <summary>
    /// Duplicate ids collapse to the first occurrence in pre-order tree order.
    /// </summary>
    private IEnumerable<CameraItemViewModel> EnumerateSelectedTreeCameras()
    {
        return EnumerateTreeNodes(_viewModel.CameraTree)
            .Where(node => node.Camera is not null && _treeMultiSelectionIds.Contains(node.Camera.Id))
            .Select(node => node.Camera!)
            .DistinctBy(camera => camera.Id);
    }
    private static IEnumerable<CameraTreeNodeViewModel> EnumerateTreeNodes(IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateTreeNodes(node.Children)) yield return child;
        }
    }
    /// <summary>
    /// Replaces the whole id set and then pushes it to the node flags. Every node carrying a
    /// selected id is marked, including duplicates elsewhere in the tree.
    /// </summary>
    private void SetTreeMultiSelection(IEnumerable<int> cameraIds)
    {
        _treeMultiSelectionIds.Clear();
        foreach (var id in cameraIds) _treeMultiSelectionIds.Add(id);
        ApplyTreeMultiSelection();
    }
    private void ApplyTreeMultiSelection()
    {
        foreach (var node in EnumerateTreeNodes(_viewModel.CameraTree))
            node.IsMultiSelected = node.Camera is not null && _treeMultiSelectionIds.Contains(node.Camera.Id);
    }
    /// <summary>
    /// Counts only visible cells, with a floor of 1, so callers never get zero.
    /// </summary>
    private int CurrentLayoutCapacity => Math.Max(1, _viewModel.Cells.Count(cell => cell.IsVisibleInWall));

    /// <summary>
    /// Returns the source itself when it is already T, and null for a null source. Content elements
    /// climb through their logical or templated parent, visuals through the visual tree, and
    /// anything else through the logical tree.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match) return match;
            source = source switch
            {
                FrameworkContentElement frameworkContent => frameworkContent.Parent ?? frameworkContent.TemplatedParent,
                ContentElement content => ContentOperations.GetParent(content),
                // A popup's content has no visual path to the popup; its logical parent leads there.
                FrameworkElement { Parent: System.Windows.Controls.Primitives.Popup popup } => popup,
                Visual or Visual3D => VisualTreeHelper.GetParent(source),
                _ => LogicalTreeHelper.GetParent(source)
            };
        }
        return null;
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first match by type and Name in child
    /// order. Elements whose templates have not been applied yet are not found.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject source, string name) where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(source);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(source, index);
            if (child is T match && match.Name == name) return match;
            var nested = FindDescendant<T>(child, name);
            if (nested is not null) return nested;
        }
        return null;
    }

    private static T? FindVisualDescendant<T>(DependencyObject source) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(source);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(source, index);
            if (child is T match) return match;
            var nested = FindVisualDescendant<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Reveal rebuilds the tree with the current search text and bumps the search revision, which
    /// cancels any pending scroll restore. The multi-selection is replaced by this single camera,
    /// except while a configuration is being applied and a multi-selection already exists.
    /// </summary>
    private void SelectTreeCamera(CameraItemViewModel? camera, bool reveal)
    {
        if (reveal)
        {
            _cameraSearchRevision++;
            _viewModel.RebuildCameraTree(CameraSearchBox.Text);
        }

        if (!_isApplyingConfiguration || _treeMultiSelectionIds.Count == 0)
            SetTreeMultiSelection(camera is null ? Array.Empty<int>() : [camera.Id]);
        // The previous node's StableKey is captured before that node is deselected, and is passed
        // with the camera id to FindCameraTreeNode.
        var selectedKey = _selectedTreeNode?.StableKey;
        if (_selectedTreeNode is not null) _selectedTreeNode.IsSelected = false;
        var node = camera is null ? null : _viewModel.FindCameraTreeNode(camera.Id, selectedKey);
        if (reveal && camera is not null && node is null && !string.IsNullOrEmpty(CameraSearchBox.Text))
        {
            // Reveal must be honest even when the operator's filter hides the
            // active camera. Clear only the filter, then select the real leaf.
            CameraSearchBox.Clear();
            _cameraSearchRevision++;
            _viewModel.RebuildCameraTree(null);
            node = _viewModel.FindCameraTreeNode(camera.Id, selectedKey);
            ApplyTreeMultiSelection();
        }
        _selectedTreeNode = node;
        if (node is null) return;

        node.IsSelected = true;
        if (!reveal) return;
        // Ancestors are expanded first. Scrolling waits for Loaded priority and is skipped if
        // another node has been selected in the meantime.
        for (var parent = node.Parent; parent is not null; parent = parent.Parent) parent.IsExpanded = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (ReferenceEquals(_selectedTreeNode, node)) BringTreeNodeIntoView(node);
        });
    }

    private void BringTreeNodeIntoView(CameraTreeNodeViewModel node)
    {
        CameraTreeNavigation.Reveal(CameraTree, node, () => ReferenceEquals(_selectedTreeNode, node));
    }

    private void FavoriteViewsBar_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = FindVisualDescendant<ScrollViewer>(FavoriteViewsBar);
        if (viewer is null) return;
        // Each 120-unit wheel notch moves 96 units horizontally. A wheel-down delta of -120
        // scrolls right by 96.
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta / 120d * 96d);
        e.Handled = true;
    }

    private void SidebarTabs_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The PTZ panel may take 60% of the sidebar height, never less than 80. A height of 100
        // gives 80, and 500 gives 300.
        if (PtzControlPanel is not null)
            PtzControlPanel.MaxHeight = Math.Max(80, e.NewSize.Height * .60);
    }

    private void RestoreTreeScrollOffset(double offset)
    {
        var generation = _cameraSearchRevision;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // A later search is more authoritative than this deferred restore.
            // Otherwise a save triggered by the filter itself can jump the new,
            // possibly shorter, tree to its end after the search completed.
            if (generation != _cameraSearchRevision) return;
            var viewer = FindVisualDescendant<ScrollViewer>(CameraTree);
            // The saved offset is capped at ScrollableHeight, so a tree that has become shorter
            // scrolls to its end instead of overshooting.
            viewer?.ScrollToVerticalOffset(Math.Min(offset, viewer.ScrollableHeight));
        });
    }

    /// <summary>
    /// Matches StableKey case-insensitively in pre-order. A blank key returns null without
    /// searching.
    /// </summary>
    private static CameraTreeNodeViewModel? FindTreeNode(IEnumerable<CameraTreeNodeViewModel> nodes, string? stableKey)
    {
        if (string.IsNullOrWhiteSpace(stableKey)) return null;
        foreach (var node in nodes)
        {
            if (node.StableKey.Equals(stableKey, StringComparison.OrdinalIgnoreCase)) return node;
            var child = FindTreeNode(node.Children, stableKey);
            if (child is not null) return child;
        }
        return null;
    }

    /// <summary>
    /// Elapsed wall time is measured from now, starting at the current cursor.
    /// </summary>
    private void RestartArchiveClock()
    {
        _archiveClockBaseUtc = _archiveCursorUtc;
        _archiveClockStartedUtc = DateTimeOffset.UtcNow;
        PublishArchiveWallClock();
    }
    private void ApplyArchiveMediaPosition(PlaybackSlot slot, TimeSpan position)
    {
        // The media position is converted to UTC along the slot's direction. With ArchiveDirection
        // -1 and a position of 10 s, the result is 10 s before ArchiveStartUtc.
        ApplyArchiveMediaUtc(slot, slot.ArchiveStartUtc + TimeSpan.FromTicks(position.Ticks * slot.ArchiveDirection));
    }
    private void ApplyArchiveMediaUtc(PlaybackSlot slot, DateTimeOffset sourceUtc)
    {
        // Stale callbacks must not move the timeline. Keep only the newest
        // session and its selected clock master.
        if (!_playbackSessions.TryGetValue(slot.Slot, out var current) || !ReferenceEquals(current, slot)) return;
        // While the archive wall is enabled, the cell follows the wall calendar and sourceUtc is
        // ignored.
        if (_archiveWallEnabled)
        {
            slot.Cell.ArchiveCursorUtc = ArchiveWallCalendar;
            return;
        }
        // A late frame from the previously selected position must not rewrite it.
        if (HasPendingArchiveCalendarRequest(slot.Cell)) return;
        if (Volatile.Read(ref _archiveFrameStepActive) != 0)
        {
            // Keep per-cell truth current during the explicit step.
            slot.Cell.ArchiveCursorUtc = sourceUtc;
            return;
        }
        // Buffered recorder archives update their own cell from every frame, whether or not their
        // slot is the clock master.
        if (slot.Active?.Decoder.IsBufferedRecorderArchive == true)
            slot.Cell.ArchiveCursorUtc = sourceUtc;
        // Only the clock master moves the shared cursor. Decoders with a relative recorder clock
        // go through the navigation cursor together with the decoder.
        if (!ReferenceEquals(ResolveArchiveClockMaster(), slot)) return;
        if (slot.Active?.Decoder.UsesRelativeRecorderArchiveClock == true)
            SetArchiveNavigationCursor(sourceUtc, slot.Active.Decoder);
        else
            SetArchiveCalendarCursor(sourceUtc);
        // While playing, the clock is restarted from the cursor just set, so wall-clock advance
        // starts from the latest frame.
        if (_archivePlaying)
        {
            _archiveClockPrimed = true;
            RestartArchiveClock();
        }
        // Other archive cells that are not on the buffered V2 player follow along. Visible cells
        // take the shared cursor and hidden cells take the wall calendar.
        foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode && !HasBufferedArchivePlayerV2(x)))
            cell.ArchiveCursorUtc = cell.IsVisibleInWall ? _archiveCursorUtc : ArchiveWallCalendar;
    }
}
