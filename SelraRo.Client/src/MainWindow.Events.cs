/*
 * Handles mouse, drag-and-drop, search and paging events for the camera tree and the video cells
 * of the main window. A press, move and release on the tree work together through shared fields:
 * the press records a start point and a candidate node, the move turns that into a drag once the
 * system threshold is passed, and the release decides whether a kept multi-selection should shrink
 * to one camera. Ctrl-clicks toggle camera ids in _treeMultiSelectionIds, and a drag packs a wall
 * input, one camera or a camera group into the data object. Paging takes the next or previous
 * slice of tree cameras and refills the current layout, and lost mouse capture ends whichever cell
 * gesture was running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Win32;
using InputKeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using SMouseEventArgs = System.Windows.Input.MouseEventArgs;
using SDataObject = System.Windows.DataObject;
using SDragDropEffects = System.Windows.DragDropEffects;
using SDragEventArgs = System.Windows.DragEventArgs;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Ends the gesture that owned the captured cell: a digital pan is checked first and also
    /// resets its cell and cursor, then a 3D PTZ drag hides its selection frame; any other border
    /// losing capture is ignored.
    /// </summary>
    private void VideoCell_LostMouseCapture(object sender, SMouseEventArgs e)
    {
        if (sender is Border digitalHost && ReferenceEquals(digitalHost, _digitalPanHost))
        {
            _digitalPanCell = null;
            _digitalPanHost = null;
            digitalHost.Cursor = Cursors.Arrow;
            return;
        }
        if (sender is not Border host || !ReferenceEquals(host, _ptz3dDragHost))
        {
            return;
        }

        _ptz3dDragHost = null;
        HidePtz3dSelection(host);
    }

    /// <summary>
    /// Keeps a point inside the cell bounds; Math.Max keeps the upper bound at least 0 so
    /// Math.Clamp always gets min &lt;= max. For a 200x100 cell, (-5, 130) becomes (0, 100).
    /// </summary>
    private static Point ClampToCell(Point point, FrameworkElement cell)
    {
        return new Point(
            Math.Clamp(point.X, 0, Math.Max(0, cell.ActualWidth)),
            Math.Clamp(point.Y, 0, Math.Max(0, cell.ActualHeight)));
    }

    /// <summary>
    /// Normalises a drag from any direction into a rectangle with positive size: start (120, 80)
    /// and end (40, 20) give left 40, top 20, width 80, height 60. Does nothing if the cell
    /// template has no rectangle with this name.
    /// </summary>
    private static void ShowPtz3dSelection(DependencyObject container, Point start, Point end)
    {
        var rectangle = FindDescendant<System.Windows.Shapes.Rectangle>(container, "Ptz3dSelection");
        if (rectangle is null)
        {
            return;
        }

        Canvas.SetLeft(rectangle, Math.Min(start.X, end.X));
        Canvas.SetTop(rectangle, Math.Min(start.Y, end.Y));
        rectangle.Width = Math.Abs(end.X - start.X);
        rectangle.Height = Math.Abs(end.Y - start.Y);
        rectangle.Visibility = Visibility.Visible;
    }

    private static void HidePtz3dSelection(DependencyObject container)
    {
        var rectangle = FindDescendant<System.Windows.Shapes.Rectangle>(container, "Ptz3dSelection");
        if (rectangle is not null)
        {
            rectangle.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The rebuild replaces the tree nodes, so the selected key and scroll offset are read before
    /// it and used afterwards to reselect the matching node by StableKey and to return to the same
    /// scroll position.
    /// </summary>
    private void CameraSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        string? selectedKey = _selectedTreeNode?.StableKey;
        double offset = FindVisualDescendant<ScrollViewer>(CameraTree)?.VerticalOffset ?? 0;
        _viewModel.RebuildCameraTree(CameraSearchBox.Text);
        ApplyTreeMultiSelection();
        _selectedTreeNode = FindTreeNode(_viewModel.CameraTree, selectedKey);
        if (_selectedTreeNode is not null)
        {
            _selectedTreeNode.IsSelected = true;
        }
        // Only with no multi-selection is the tree synced to the camera of the selected video
        // cell, so a Ctrl-built selection survives the filter change.
        if (_treeMultiSelectionIds.Count == 0)
        {
            SelectTreeCamera(_viewModel.SelectedCell?.Camera, false);
        }
        RestoreTreeScrollOffset(offset);
        UpdateTreeSortControls();
    }

    /// <summary>
    /// Every press resets the drag state, so a drag can only start from a node pressed in this same
    /// gesture.
    /// </summary>
    private void CameraTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _treeDragStart = e.GetPosition(CameraTree);
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        _treeDragCandidate = item?.DataContext as CameraTreeNodeViewModel;
        _treeDragStarted = false;
        _collapseTreeMultiSelectionOnMouseUp = false;
        var camera = _treeDragCandidate?.Camera;
        // A press on a node without a camera, or on empty space, clears the multi-selection unless
        // Ctrl is held; the candidate stays set so a group node can still be dragged.
        if (camera is null)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                SetTreeMultiSelection([]);
            }
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // HashSet.Add returns false when the id is already present, which turns the pair of
            // calls into a toggle. Marking the event handled stops the routed press here.
            if (!_treeMultiSelectionIds.Add(camera.Id))
            {
                _treeMultiSelectionIds.Remove(camera.Id);
            }
            ApplyTreeMultiSelection();
            e.Handled = true;
            return;
        }

        if (_treeMultiSelectionIds.Count > 1 && _treeMultiSelectionIds.Contains(camera.Id))
        {
            // Keep the multi-selection while a group drag is possible. The
            // selection can collapse when mouse-up proves that this was only a
            // plain click, not a drag.
            _collapseTreeMultiSelectionOnMouseUp = true;
            return;
        }

        // A plain click on a camera outside a larger selection makes it the only selected camera.
        SetTreeMultiSelection([camera.Id]);
    }

    private void CameraTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The selection shrinks only when the press asked for it and no drag began in between.
        if (_collapseTreeMultiSelectionOnMouseUp
            && !_treeDragStarted
            && _treeDragCandidate?.Camera is { } camera)
        {
            SetTreeMultiSelection([camera.Id]);
        }
        _collapseTreeMultiSelectionOnMouseUp = false;
        _treeDragCandidate = null;
    }

    private void CameraTree_PreviewMouseMove(object sender, SMouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _treeDragCandidate is not { } node)
        {
            return;
        }
        var position = e.GetPosition(CameraTree);
        // The drag waits until the pointer passes the system minimum distance on at least one
        // axis; it returns only while both offsets are under their limits.
        if (Math.Abs(position.X - _treeDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _treeDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var data = new SDataObject();
        // While the hardware wall is active a node's wall input takes priority; otherwise a camera
        // node drags one or more cameras and any other node drags every camera below it.
        if (_hardwareWallActive && node.WallInput is { } input)
        {
            data.SetData("SelraRo.HardwareWallInput", input);
        }
        else if (node.Camera is { } camera)
        {
            // Pressing a camera inside the multi-selection drags the whole selection; the group
            // format is used only for more than one camera so a drop target can tell the cases
            // apart.
            var dragCameras = _treeMultiSelectionIds.Contains(camera.Id)
                ? EnumerateSelectedTreeCameras().ToArray()
                : [camera];
            if (dragCameras.Length > 1)
            {
                data.SetData(CameraGroupDragFormat, dragCameras);
            }
            else
            {
                data.SetData(CameraDragFormat, dragCameras[0]);
            }
        }
        else
        {
            // Cameras under a group node are deduplicated by Id; a group with no cameras starts no
            // drag.
            var group = EnumerateTreeCameras(node).DistinctBy(camera => camera.Id).ToArray();
            if (group.Length == 0)
            {
                return;
            }
            data.SetData(CameraGroupDragFormat, group);
        }
        // The state is cleared before DoDragDrop, which does not return until the drop ends, so
        // the mouse-up that follows does not shrink the selection.
        _treeDragStarted = true;
        _collapseTreeMultiSelectionOnMouseUp = false;
        _treeDragCandidate = null;
        DragDrop.DoDragDrop(CameraTree, data, SDragDropEffects.Copy);
    }

    private void CameraTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        _selectedTreeNode = e.NewValue as CameraTreeNodeViewModel;
        UpdateTreeSortControls();
    }

    private void CameraTree_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // Only nodes marked as a supported recorder with a device id get a menu; the right-clicked
        // item is selected first so the menu matches the visible selection.
        if (item?.DataContext is not CameraTreeNodeViewModel { IsSupportedRecorder: true, DeviceId: { } deviceId } node)
        {
            return;
        }
        item.IsSelected = true;

        var statusItem = new MenuItem
        {
            Header = "Состояние регистратора",
            Icon = new TextBlock
            {
                Text = "\uE9D9",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(89, 202, 244))
            }
        };
        statusItem.Click += (_, _) =>
        {
            var window = new RecorderStatusWindow(
                node.Name,
                node.FirstCamera?.Descriptor.DeviceHost,
                _viewModel.GetDeviceHealth(deviceId))
            { Owner = this };
            window.ShowDialog();
        };

        var menu = new ContextMenu
        {
            PlacementTarget = item,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 31, 36)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 78, 88)),
            BorderThickness = new Thickness(1)
        };
        menu.Items.Add(statusItem);

        // The reboot entry needs the recorder check to pass, a first camera to route the command
        // through, and reboot permission on the connection.
        if (node.IsDahuaRecorder && node.FirstCamera is { } routeCamera && _connection.CanRebootDevices)
        {
            var rebootItem = new MenuItem
            {
                Header = "Перезагрузить регистратор",
                Icon = new TextBlock
                {
                    Text = "\uE72C",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 105, 105))
                }
            };
            rebootItem.Click += async (_, _) =>
            {
                // The command is sent only after confirmation; a cancellation caused by the
                // window's lifetime ending is dropped silently, and any other failure goes to both
                // the footer and a message box.
                var confirm = new ConfirmDialogWindow("Перезагрузка регистратора", $"Перезагрузить «{node.Name}»? Видеопотоки этого регистратора временно прервутся.", "ПЕРЕЗАГРУЗИТЬ")
                {
                    Owner = this
                };
                if (confirm.ShowDialog() != true)
                {
                    return;
                }
                try
                {
                    var state = await _connection.RebootDeviceAsync(deviceId, routeCamera.Id, _lifetime.Token);
                    _viewModel.FooterStatus = $"Команда перезагрузки отправлена: {node.Name} · {state.Method}";
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    _viewModel.FooterStatus = $"Не удалось перезагрузить {node.Name}: {ex.Message}";
                    MessageBox.Show(this, ex.Message, "Перезагрузка регистратора", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            menu.Items.Add(new Separator());
            menu.Items.Add(rebootItem);
        }

        menu.IsOpen = true;
        e.Handled = true;
    }

    private void TreeCollapseAllButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CollapseCameraTree();
    }

    private void UpdateTreeSortControls()
    {
    }
    private async void TreePagePreviousButton_Click(object sender, RoutedEventArgs e)
    {
        await PageCameraTreeAsync(-1);
    }

    private async void TreePageNextButton_Click(object sender, RoutedEventArgs e)
    {
        await PageCameraTreeAsync(1);
    }

    private async Task PageCameraTreeAsync(int direction)
    {
        // Cameras are ordered by their first appearance in the tree, with duplicates removed, so
        // paging follows the order the user sees.
        var ordered = EnumerateTreeNodes(_viewModel.CameraTree).Where(node => node.Camera is not null).Select(node => node.Camera!).DistinctBy(camera => camera.Id).ToArray();
        if (ordered.Length == 0)
        {
            return;
        }

        // Tree positions of the cameras now shown in visible cells; cameras not found in the
        // ordered list are left out.
        var currentIds = _viewModel.Cells.Where(cell => cell.IsVisibleInWall && cell.Camera is not null).Select(cell => Array.FindIndex(ordered, camera => camera.Id == cell.Camera!.Id)).Where(index => index >= 0).ToArray();
        int capacity = CurrentLayoutCapacity;
        int start;
        if (currentIds.Length == 0)
        {
            // Example with 10 tree cameras and capacity 4: with nothing shown, forward starts at 0
            // and backward at 6; with positions 4 to 7 shown, forward starts at 8 (showing 8 and
            // 9) and backward at 0.
            start = direction > 0 ? 0 : Math.Max(0, ordered.Length - capacity);
        }
        else if (direction > 0)
        {
            start = currentIds.Max() + 1;
        }
        else
        {
            start = Math.Max(0, currentIds.Min() - capacity);
        }

        // Paging stops with a footer message when forward would start past the end, or when
        // backward is requested while position 0 is already shown.
        if (start >= ordered.Length || direction < 0 && currentIds.Length != 0 && currentIds.Min() == 0)
        {
            _viewModel.FooterStatus = direction > 0 ? "Это последние камеры в дереве" : "Это первые камеры в дереве";
            return;
        }

        await ShowCameraPageAsync(ordered.Skip(start).Take(capacity).ToArray(), capacity);
    }

    /// <summary>
    /// Leaves 3D PTZ and archive mode and clears every visible cell before filling the layout, so
    /// the new page starts in live view; then selects the first visible cell, refreshes membership
    /// and streams, syncs the tree to the first camera and rebuilds the stream subscriptions.
    /// </summary>
    private async Task ShowCameraPageAsync(IReadOnlyList<CameraItemViewModel> cameras, int capacity)
    {
        if (cameras.Count == 0)
        {
            return;
        }

        DeactivatePtz3dMode();
        GlobalArchiveToggle.IsChecked = false;
        foreach (var archiveCell in _viewModel.Cells.Where(cell => cell.IsVisibleInWall))
        {
            ClearCellState(archiveCell);
        }

        _viewModel.FillCurrentLayout(cameras.Take(capacity).ToArray());
        _viewModel.SelectedCell = _viewModel.Cells.First(cell => cell.IsVisibleInWall);
        _viewModel.RefreshLayoutMembership();
        _viewModel.RefreshActiveStreams();
        SelectTreeCamera(cameras[0], _sidebarVisible);
        await RebuildSubscriptionsAsync();
        _viewModel.FooterStatus = $"Показаны камеры {cameras[0].Name} — {cameras[^1].Name}";
    }






}
