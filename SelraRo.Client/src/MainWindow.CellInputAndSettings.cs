/*
 * Handles mouse and button input on video wall cells and the handlers of the settings popover.
 * Resizing a cell turns its size into physical pixels, passes that size to every decoder and live
 * subscription of its slot, and restarts the quality timer, so subscriptions are rebuilt once
 * after a burst of changes. The wheel, left-button-down and left-button-up handlers share fields
 * for digital pan, for the 3D PTZ drag and for the wall drag candidate, which zoom, pan and PTZ
 * gestures clear. A double-click enters a one-camera fullscreen view from a layout snapshot and
 * restores that layout on the next double-click. Settings handlers write `_settings`, save them
 * with the last password and push changes to the live streams, while `_loadingSettingsPopup`
 * silences them as the popup is filled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;

namespace SelraRo.Client;

public partial class MainWindow
{
    private void VideoCell_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not CameraCellViewModel cell)
        {
            return;
        }

        // The pan is clamped before the fullscreen early return, so even a fullscreen cell that
        // shrinks never keeps an offset past its new edge.
        ClampDigitalPan(cell, e.NewSize.Width, e.NewSize.Height);

        // A fullscreen cell is not one of the wall cells. Its size must not decide server
        // quality, otherwise going back to the layout switches back to sub.
        if (!cell.IsVisibleInWall && _layoutBeforeFullscreen?.KeepConnectionsOpen == true)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(element);
        // Converts device-independent units to physical pixels; for example, a 400×225 cell at a
        // 1.5 DPI scale becomes 600×337.5.
        double pixelWidth = e.NewSize.Width * dpi.DpiScaleX;
        double pixelHeight = e.NewSize.Height * dpi.DpiScaleY;
        // A change of less than half a pixel on both axes is ignored, so layout jitter neither
        // re-applies sizes nor restarts quality evaluation.
        if (Math.Abs(cell.PixelWidth - pixelWidth) < .5 && Math.Abs(cell.PixelHeight - pixelHeight) < .5)
        {
            return;
        }

        cell.PixelWidth = pixelWidth;
        cell.PixelHeight = pixelHeight;
        // The cell size is kept in physical pixels and passed on to every decoder of the slot.
        if (_playbackSessions.TryGetValue(cell.Slot, out var session))
        {
            foreach (var decoder in session.AllSessions())
            {
                ApplyPresentationSize(decoder.Decoder, cell);
            }
            foreach (var subscription in session.AllLiveSubscriptions())
            {
                ApplyPresentationSize(subscription, cell);
            }
        }
        // Restarting the debounce timer means a run of resizes leads to a single subscription
        // rebuild.
        ScheduleQualityEvaluation();
    }
    private void VideoImage_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not Image image
            || image.DataContext is not CameraCellViewModel cell
            || cell.Camera is null
            || image.ActualWidth <= 0
            || image.ActualHeight <= 0)
        {
            return;
        }

        var oldScale = cell.DigitalZoomScale;
        // Each wheel event moves exactly one level, whatever the size of Delta, within 1..9; at
        // either end the event is only marked handled.
        var nextLevel = Math.Clamp(cell.DigitalZoomLevel + (e.Delta > 0 ? 1 : -1), 1, 9);
        if (nextLevel == cell.DigitalZoomLevel)
        {
            e.Handled = true;
            return;
        }

        var nextScale = CameraCellViewModel.ZoomScaleForLevel(nextLevel);
        var point = e.GetPosition(image);
        var centerX = image.ActualWidth / 2;
        var centerY = image.ActualHeight / 2;
        // Pan is measured from the image centre, so the new pan is offset·(1−ratio) +
        // oldPan·ratio, which keeps the image point under the cursor in place. Example: scale 1→2
        // with the cursor 100 px right of centre and pan 0 gives nextPanX = 100·(−1) + 0 = −100.
        var ratio = nextScale / oldScale;
        var nextPanX = (point.X - centerX) * (1 - ratio) + cell.DigitalPanX * ratio;
        var nextPanY = (point.Y - centerY) * (1 - ratio) + cell.DigitalPanY * ratio;

        cell.DigitalZoomLevel = nextLevel;
        if (nextLevel > 1)
        {
            // The pan limit is half of the extra size the scaled image gains; for example, a 400
            // px wide image at scale 2 may pan ±200 px.
            var maxPanX = image.ActualWidth * (nextScale - 1) / 2;
            var maxPanY = image.ActualHeight * (nextScale - 1) / 2;
            cell.DigitalPanX = Math.Clamp(nextPanX, -maxPanX, maxPanX);
            cell.DigitalPanY = Math.Clamp(nextPanY, -maxPanY, maxPanY);
        }
        // A zoom step cancels any wall drag that the preceding mouse-down may have started.
        _wallDragCandidate = null;
        e.Handled = true;
    }
    private static void ClampDigitalPan(CameraCellViewModel cell, double width, double height)
    {
        if (!cell.IsDigitalZoomed)
        {
            return;
        }

        // Math.Max keeps each limit at zero or above, because Math.Clamp throws when its minimum
        // exceeds its maximum.
        var maxX = Math.Max(0, width * (cell.DigitalZoomScale - 1) / 2);
        var maxY = Math.Max(0, height * (cell.DigitalZoomScale - 1) / 2);
        cell.DigitalPanX = Math.Clamp(cell.DigitalPanX, -maxX, maxX);
        cell.DigitalPanY = Math.Clamp(cell.DigitalPanY, -maxY, maxY);
    }

    // Switches the cell between main and sub stream and pins that choice for the cell.
    private async void QualityToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null || cell.IsArchiveMode)
        {
            return;
        }
        // The target is the opposite of the currently requested quality; any value other than Main
        // becomes Main.
        var target = cell.RequestedQuality == StreamQuality.Main ? StreamQuality.Sub : StreamQuality.Main;
        // A target stream missing from the camera descriptor is reported on the cell and changes
        // nothing.
        if ((target == StreamQuality.Main && !cell.Camera.Descriptor.HasMain)
            || (target == StreamQuality.Sub && !cell.Camera.Descriptor.HasSub))
        {
            cell.StatusLabel = "Поток " + QualityName(target) + " не настроен";
            return;
        }
        // Both the override and the requested quality are set before the rebuild, so the rebuild
        // already sees the new target.
        cell.ManualQualityOverride = target;
        cell.RequestedQuality = target;
        await RebuildSubscriptionsAsync();
        UpdateGlobalArchiveToggleStateV2();
    }

    // Only one cell plays audio at a time: enabling it on one cell disables it on all others.
    // Live audio needs the camera's main stream to be configured.
    private void AudioToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null)
        {
            return;
        }
        var enable = !cell.IsAudioEnabled;
        // Archive playback may enable audio without a main stream; only live mode requires it.
        if (enable && !cell.IsArchiveMode && !cell.Camera.Descriptor.HasMain)
        {
            _viewModel.FooterStatus = "Для звука нужно настроить основной поток камеры";
            return;
        }
        foreach (var item in _viewModel.Cells)
        {
            item.IsAudioEnabled = enable && ReferenceEquals(item, cell);
        }
        // Routing is updated after every flag is set, so it sees at most one audio cell.
        UpdateAudioRouting();
    }

    // Asks the server to toggle manual recording for the cell's camera.
    private async void ManualRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null
            || cell.IsManualRecordingPending)
        {
            return;
        }
        // The pending flag blocks repeat clicks while the request runs. This method clears it only
        // when the request throws; after a success it stays set.
        cell.IsManualRecordingPending = true;
        try
        {
            // Requests the opposite of the cell's current manual recording state.
            await _connection.SetManualRecordingAsync(cell.Camera.Id, !cell.IsManualRecording, _lifetime.Token);
        }
        catch (Exception ex)
        {
            cell.IsManualRecordingPending = false;
            cell.StatusLabel = "Ручная запись: " + ex.Message;
        }
    }

    // ─── Popover controls ─────────────────────────────────────────────────
    // Each switch applies immediately and becomes the persisted default.
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // While this flag is true, the change handlers fired by the assignments below return
        // without saving.
        _loadingSettingsPopup = true;
        TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
        KeepConnectionsOpenCheckBox.IsChecked = _settings.KeepLayoutConnectionsInFullscreen;
        ShowStreamInfoCheckBox.IsChecked = _settings.ShowStreamInformation;
        ProxyModeCheckBox.IsChecked = _settings.ProxyMode;
        // Autostart is read back from the system each time the popup opens, and the stored setting
        // is overwritten with it.
        _settings.StartWithWindows = ClientAutoStartService.IsEnabled();
        AutoStartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
        // Picks the item whose Tag matches the saved mode, ignoring case. An unknown mode falls
        // back to the "balanced" item, and First throws if that item is absent.
        LivePlaybackModeComboBox.SelectedItem = LivePlaybackModeComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), _settings.LivePlaybackMode, StringComparison.OrdinalIgnoreCase))
            ?? LivePlaybackModeComboBox.Items.OfType<ComboBoxItem>().First(item => string.Equals(item.Tag?.ToString(), "balanced", StringComparison.OrdinalIgnoreCase));
        ManualLiveBufferValueText.Text = $"{_settings.ManualLiveBufferMilliseconds} мс";
        ManualLiveBufferPanel.Visibility = string.Equals(_settings.LivePlaybackMode, "manual", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        _loadingSettingsPopup = false;
        SettingsPopup.IsOpen = true;
        // Focus is deferred to ApplicationIdle so the opened popup has rendered its content first.
        Dispatcher.BeginInvoke(() => LivePlaybackModeComboBox.Focus(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void AutoStartSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsPopup)
        {
            return;
        }
        var enabled = AutoStartWithWindowsCheckBox.IsChecked == true;
        try
        {
            // The system change runs first, and the setting is saved only if it succeeds.
            ClientAutoStartService.SetEnabled(enabled);
            _settings.StartWithWindows = enabled;
            _settings.Save(_lastPassword);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("client-autostart-change", ex);
            // On failure the checkbox is reset to the real system state. The loading flag is
            // raised around the reset so it does not re-enter this handler.
            _loadingSettingsPopup = true;
            AutoStartWithWindowsCheckBox.IsChecked = ClientAutoStartService.IsEnabled();
            _loadingSettingsPopup = false;
            _viewModel.FooterStatus = "Автозапуск: " + ex.Message;
        }
    }

    private void ToggleTopBar()
    {
        _topBarVisible = !_topBarVisible;
        TopBar.Visibility = _topBarVisible ? Visibility.Visible : Visibility.Collapsed;
        // The row shrinks to zero height when hidden, so the wall takes the freed space.
        TopBarRow.Height = _topBarVisible
            ? new GridLength(48)
            : new GridLength(0);
        // Popups and menu toggles of the bar are closed, so none stays open once the bar is gone.
        if (!_topBarVisible)
        {
            SettingsPopup.IsOpen = false;
            LayoutMenuButton.IsChecked = false;
            MonitorMenuButton.IsChecked = false;
            SaveViewPopup.IsOpen = false;
            CustomLayoutPopup.IsOpen = false;
        }
        // The wall area changes size, so stream quality is evaluated again.
        ScheduleQualityEvaluation();
    }

    // Adjusts the cell width from which the main stream is used; applied and saved at once.
    private async void TransitionWidthAdjust_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds a signed step as text; a tag that is not a number is ignored.
        if (sender is not Button { Tag: string raw } || !int.TryParse(raw, out var delta))
        {
            return;
        }
        // Kept within 100..8000 pixels; for example, 7950 + 100 gives 8000.
        _settings.MainStreamWidthThresholdPixels = Math.Clamp(
            _settings.MainStreamWidthThresholdPixels + delta, 100, 8000);
        TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
        _settings.Save(_lastPassword);
        await RebuildSubscriptionsAsync();
        UpdateGlobalArchiveToggleStateV2();
    }

    private async void ImmediateVideoSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsPopup)
        {
            return;
        }
        // The old proxy value is captured before it is overwritten, so only an actual proxy change
        // moves the streams; the other two switches only save.
        var previousProxy = _settings.ProxyMode;
        _settings.KeepLayoutConnectionsInFullscreen = KeepConnectionsOpenCheckBox.IsChecked == true;
        _settings.ShowStreamInformation = ShowStreamInfoCheckBox.IsChecked == true;
        _settings.ProxyMode = ProxyModeCheckBox.IsChecked == true;
        _viewModel.ShowStreamInfo = _settings.ShowStreamInformation;
        _settings.Save(_lastPassword);
        if (previousProxy == _settings.ProxyMode)
        {
            return;
        }
        try
        {
            await _monitorCoordinator.ApplyProxyModeAsync(_settings.ProxyMode);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("proxy-mode-switch", ex);
            ShowProxyModeSwitchError();
        }
    }

    /// <summary>
    /// The new proxy setting stays saved; the operator is told that the streams could not be
    /// moved to it, and the details are in the client log.
    /// </summary>
    private void ShowProxyModeSwitchError()
    {
        _viewModel.FooterStatus = "Не удалось переключить режим прокси";
        MessageBox.Show(this, "Не удалось перестроить видеопотоки под новый режим прокси. Настройка сохранена, подробности записаны в журнал клиента.",
            "Режим прокси", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void LivePlaybackMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection without a Tag changes nothing.
        if (_loadingSettingsPopup || LivePlaybackModeComboBox.SelectedItem is not ComboBoxItem { Tag: { } raw })
        {
            return;
        }
        // A Tag that converts to null text falls back to "balanced".
        _settings.LivePlaybackMode = raw.ToString() ?? "balanced";
        ManualLiveBufferPanel.Visibility = _settings.LivePlaybackMode.Equals("manual", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        // The live streams get the mode together with the manual buffer value before the settings
        // are saved.
        _monitorCoordinator.LiveStreams.ConfigurePlayback(_settings.LivePlaybackMode, _settings.ManualLiveBufferMilliseconds);
        _settings.Save(_lastPassword);
    }

    private void ManualLiveBufferAdjust_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string raw } || !int.TryParse(raw, out var delta))
        {
            return;
        }
        // The buffer stays within 0..1500 ms; for example, 1450 + 100 gives 1500.
        _settings.ManualLiveBufferMilliseconds = Math.Clamp(_settings.ManualLiveBufferMilliseconds + delta, 0, 1500);
        ManualLiveBufferValueText.Text = $"{_settings.ManualLiveBufferMilliseconds} мс";
        _monitorCoordinator.LiveStreams.ConfigurePlayback(_settings.LivePlaybackMode, _settings.ManualLiveBufferMilliseconds);
        _settings.Save(_lastPassword);
    }

    private void ScheduleQualityEvaluation()
    {
        // Stop followed by Start restarts the interval, so the timer fires once, after the last
        // call of a burst.
        _qualityEvaluationTimer.Stop();
        _qualityEvaluationTimer.Start();
    }

    private async void VideoCell_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border element || element.DataContext is not CameraCellViewModel cell)
        {
            return;
        }

        // Walks up from the clicked element. A hit on a button, timeline, slider or calendar
        // leaves selection and gestures to that control.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null
            || FindAncestor<ArchiveTimelineControl>(e.OriginalSource as DependencyObject) is not null
            || FindAncestor<System.Windows.Controls.Slider>(e.OriginalSource as DependencyObject) is not null
            || FindAncestor<System.Windows.Controls.Calendar>(e.OriginalSource as DependencyObject) is not null)
        {
            // Clicks on controls inside the cell never start a drag of the cell.
            _wallDragCandidate = null;
            return;
        }

        _viewModel.SelectedCell = cell;
        // Selection is set on both the view model and the wall list so they stay in agreement.
        VideoWall.SelectedItem = cell;

        // In 3D PTZ mode, a single click on the PTZ cell starts a selection rectangle. Capturing
        // the mouse sends the button-up to this border even if it is released outside it.
        if (ReferenceEquals(_ptz3dModeCell, cell) && cell.Camera?.HasPtz == true && e.ClickCount == 1)
        {
            _wallDragCandidate = null;
            _ptz3dDragHost = element;
            _ptz3dStart = ClampToCell(e.GetPosition(element), element);
            ShowPtz3dSelection(element, _ptz3dStart, _ptz3dStart);
            Mouse.Capture(element);
            e.Handled = true;
            return;
        }

        // While zoomed, a single click starts a pan; the start point and start pan are kept so the
        // drag can be measured from them.
        if (cell.IsDigitalZoomed && e.ClickCount == 1)
        {
            _wallDragCandidate = null;
            _digitalPanCell = cell;
            _digitalPanHost = element;
            _digitalPanStart = e.GetPosition(element);
            _digitalPanStartX = cell.DigitalPanX;
            _digitalPanStartY = cell.DigitalPanY;
            element.Cursor = System.Windows.Input.Cursors.SizeAll;
            Mouse.Capture(element);
            e.Handled = true;
            return;
        }

        _wallDragStart = e.GetPosition(VideoWall);
        // Only a cell that has a camera and is not zoomed may become a drag candidate.
        _wallDragCandidate = cell.Camera is null || cell.IsDigitalZoomed ? null : cell;

        // A single click ends here and may still become a wall drag.
        if (e.ClickCount != 2)
        {
            return;
        }

        e.Handled = true;
        _wallDragCandidate = null;
        // While a snapshot exists, a double-click on any cell restores the saved layout.
        if (_layoutBeforeFullscreen is not null)
        {
            // The snapshot is cleared before the layout changes, so the next double-click starts a
            // new fullscreen.
            var snapshot = _layoutBeforeFullscreen;
            _layoutBeforeFullscreen = null;
            // The flag marks the layout changes as a fullscreen transition and is cleared in
            // finally even if a step throws.
            _fullscreenPresentationTransition = true;
            try
            {
                if (snapshot.KeepConnectionsOpen)
                {
                    _viewModel.ExitFullscreenPresentation(snapshot.Rows, snapshot.Columns, snapshot.LayoutMode);
                }
                else
                {
                    if (snapshot.LayoutMode == "uniform")
                    {
                        _viewModel.SetLayout(snapshot.Rows, snapshot.Columns, null);
                    }
                    else
                    {
                        _viewModel.SetSpecialLayout(snapshot.LayoutMode);
                    }
                    // Math.Min covers a layout with fewer cells than were saved. Slots saved empty
                    // are skipped, and an id no longer in the camera list leaves its cell with no
                    // camera.
                    for (var index = 0; index < Math.Min(snapshot.CameraIds.Count, _viewModel.Cells.Count); index++)
                    {
                        if (snapshot.CameraIds[index] is { } cameraId)
                        {
                            _viewModel.Cells[index].Camera = _viewModel.Cameras.FirstOrDefault(x => x.Id == cameraId);
                        }
                    }
                }
            }
            finally
            {
                _fullscreenPresentationTransition = false;
            }
            // If the saved slot no longer exists, the first cell is selected.
            _viewModel.SelectedCell = _viewModel.Cells.ElementAtOrDefault(snapshot.SelectedSlot) ?? _viewModel.Cells.FirstOrDefault();
            _viewModel.RefreshLayoutMembership();
            _viewModel.RefreshActiveStreams();
            await RebuildSubscriptionsAsync();
            return;
        }

        var camera = cell.Camera;
        // Double-click on an empty cell must not destroy the current layout.
        if (camera is not null && _viewModel.Cells.Count > 1)
        {
            var keep = _settings.KeepLayoutConnectionsInFullscreen;
            _layoutBeforeFullscreen = new LayoutSnapshot(
                _viewModel.Rows,
                _viewModel.Columns,
                _viewModel.LayoutMode,
                _viewModel.Cells.Select(x => x.Camera?.Id).ToArray(),
                Math.Max(0, _viewModel.Cells.IndexOf(cell)),
                keep);
            _fullscreenPresentationTransition = true;
            try
            {
                // With kept connections the other cells stay subscribed; leaving fullscreen
                // restores the snapshotted layout.
                if (keep)
                {
                    // The cell is shown in presentation mode while the other cells keep their
                    // subscriptions; otherwise the layout becomes 1×1 with this camera.
                    _viewModel.EnterFullscreenPresentation(cell);
                }
                else
                {
                    _viewModel.SetLayout(1, 1, camera);
                }
            }
            finally
            {
                _fullscreenPresentationTransition = false;
            }
            await RebuildSubscriptionsAsync();
        }
    }

    private async void VideoCell_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The release ends a digital pan begun on this border and frees the mouse only if this
        // border still holds it.
        if (sender is Border element && ReferenceEquals(element, _digitalPanHost))
        {
            _digitalPanCell = null;
            _digitalPanHost = null;
            element.Cursor = System.Windows.Input.Cursors.Arrow;
            if (ReferenceEquals(Mouse.Captured, element))
            {
                Mouse.Capture(null);
            }
            e.Handled = true;
            return;
        }

        // Otherwise only the release of a 3D PTZ drag begun on this border, for the cell in PTZ
        // mode, is handled.
        if (sender is not Border selection || selection.DataContext is not CameraCellViewModel selectedCell
            || !ReferenceEquals(selection, _ptz3dDragHost) || !ReferenceEquals(selectedCell, _ptz3dModeCell))
        {
            return;
        }

        // The end point is clamped to the cell, just as the start point was.
        var end = ClampToCell(e.GetPosition(selection), selection);
        var start = _ptz3dStart;
        // The drag state is cleared and the rectangle hidden before any early return, so a cell
        // without PTZ or size leaves nothing behind.
        _ptz3dDragHost = null;
        if (ReferenceEquals(Mouse.Captured, selection))
        {
            Mouse.Capture(null);
        }
        HidePtz3dSelection(selection);
        e.Handled = true;
        if (selectedCell.Camera is not { HasPtz: true } camera
            || selection.ActualWidth <= 0 || selection.ActualHeight <= 0)
        {
            return;
        }

        // A drag of less than 5 px on either axis counts as a point, so even a long but very thin
        // drag is sent as a point.
        var isPointPosition = Math.Abs(end.X - start.X) < 5 || Math.Abs(end.Y - start.Y) < 5;
        // Coordinates are normalised to 0..1 by the cell size; for example, an end at (300,150) in
        // a 600×300 cell gives 0.5, 0.5.
        var endRegion = new PtzRegionDescriptor(
            end.X / selection.ActualWidth,
            end.Y / selection.ActualHeight,
            end.X / selection.ActualWidth,
            end.Y / selection.ActualHeight);
        // For a point, the region collapses to the end point; otherwise it spans from the start
        // corner to the end corner. This region is the one sent.
        var startRegion = isPointPosition ? endRegion : new PtzRegionDescriptor(
            start.X / selection.ActualWidth,
            start.Y / selection.ActualHeight,
            end.X / selection.ActualWidth,
            end.Y / selection.ActualHeight);
        try
        {
            // The dragged area is sent as one PTZ position command.
            await _connection.ControlPtzAsync(
                camera.Id,
                "position",
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                region: startRegion,
                cancellationToken: _lifetime.Token);
            // The status follows the drag direction: an end at or to the right of the start is
            // reported as zooming in, and a leftward drag as zooming out.
            _viewModel.FooterStatus = isPointPosition
                ? "3D PTZ: точка перенесена в центр без изменения масштаба"
                : end.X >= start.X
                    ? "3D PTZ: позиционирование и приближение"
                    : "3D PTZ: позиционирование и отдаление";
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "3D PTZ: " + ex.Message;
        }
    }
}
