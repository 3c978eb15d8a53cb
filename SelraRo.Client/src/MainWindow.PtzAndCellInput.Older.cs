/*
 * Handles the operator's direct input on the video wall and the settings popup, and turns it into
 * server calls, view-model changes or saved settings. PTZ movement is press-and-hold: a press
 * sends the command and stores it in _activePtzCommand, and the release sends the same command
 * again with the flag set to true. Presets, door opening and manual recording are single requests
 * to _connection; their errors appear in the footer or in the cell's status. Digital zoom, cell
 * resizing and top-bar changes update per-cell state and then restart the quality-evaluation
 * timer. Settings handlers check _loadingSettingsPopup so that filling the popup's controls does
 * not count as a user change.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.Services.Audio;
using SelraRo.Client.Services.Media;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Leaves 3D PTZ mode: clears the drag host and the mode cell, unchecks the toolbar toggle and
    /// refreshes every cell, so afterwards no cell counts as active.
    /// </summary>
    private void DeactivatePtz3dMode()
    {
        // The field is cleared before capture is released, so any handling that runs when capture
        // is lost already sees no drag in progress.
        var previousHost = _ptz3dDragHost;
        _ptz3dDragHost = null;
        // Capture is released only if the drag host still holds it, so capture held by another
        // element is left alone.
        if (previousHost is not null && Mouse.Captured == previousHost) Mouse.Capture(null);
        _ptz3dModeCell = null;
        if (Ptz3dToggleButton is not null)
            Ptz3dToggleButton.IsChecked = false;
        UpdatePtz3dCellVisuals();
    }

    /// <summary>
    /// Refreshes cursor, badge and selection frame for every wall cell from _ptz3dModeCell; called
    /// whenever the mode cell changes.
    /// </summary>
    private void UpdatePtz3dCellVisuals()
    {
        if (VideoWall is null) return;
        foreach (var cell in _viewModel.Cells)
        {
            var container = VideoWall.ItemContainerGenerator.ContainerFromItem(cell);
            // A cell whose container has not been generated has nothing to update yet, so it is
            // skipped.
            if (container is null) continue;
            var border = FindDescendant<Border>(container, "CellBorder");
            var badge = FindDescendant<Border>(container, "Ptz3dModeBadge");
            var selectionFrame = FindDescendant<System.Windows.Shapes.Rectangle>(container, "Ptz3dSelection");
            // A cell counts as active only if it is the mode cell and its camera has PTZ, so a
            // mode cell without PTZ looks inactive.
            var isActive = cell == _ptz3dModeCell && cell.Camera?.HasPtz == true;
            if (border is not null) border.Cursor = isActive ? Cursors.Cross : Cursors.Arrow;
            if (badge is not null) badge.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            // The selection frame is only ever hidden here; on the active cell it keeps whatever
            // visibility it already has.
            if (!isActive && selectionFrame is not null) selectionFrame.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Starts continuous PTZ movement for the button's Tag command on the selected camera, using
    /// the rounded speed slider value.
    /// </summary>
    private async void PtzButton_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string command) return;
        var camera = _viewModel.SelectedCell?.Camera;
        if (camera?.HasPtz != true) return;
        // The command is stored before the await so that a release arriving while the request is
        // still pending can still stop it.
        _activePtzCommand = command;
        // Capturing the mouse sends the button-up to this button even if the pointer has moved off
        // it.
        Mouse.Capture(button);
        e.Handled = true;
        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                command,
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                lifetime: _lifetime.Token);
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
        e.Handled = true;
    }

    private async void PtzButton_Up(object sender, MouseButtonEventArgs e)
    {
        await StopPtzAsync(sender as Button);
    }

    private async void PtzButton_MouseLeave(object sender, MouseEventArgs e)
    {
        // Safety net for the (rare) case the parent window loses focus while the
        // button is still pressed without us having a MouseLeftButtonUp.
        if (sender is Button button && Mouse.Captured == button && e.LeftButton != MouseButtonState.Pressed)
            await StopPtzAsync(button);
    }

    /// <summary>
    /// Ends the movement started in PtzButton_Down by resending the stored command with the flag
    /// set to true.
    /// </summary>
    private async Task StopPtzAsync(Button? button)
    {
        // Interlocked.Exchange takes the command and clears it in one step, so if both the up and
        // the leave handlers fire, only the first sends the stop.
        var command = Interlocked.Exchange(ref _activePtzCommand, null);
        if (button is not null && Mouse.Captured == button) Mouse.Capture(null);
        // Capture is released before this check, so a button is never left holding the mouse even
        // when no command is active.
        if (command is null) return;
        var camera = _viewModel.SelectedCell?.Camera;
        if (camera?.HasPtz != true) return;
        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                command,
                (int)Math.Round(PtzSpeedSlider.Value),
                true,
                lifetime: _lifetime.Token);
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    /// <summary>
    /// Moves the selected PTZ camera to the preset bound to the clicked button, sending the preset
    /// number along with the current speed.
    /// </summary>
    private async void PtzPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PtzPresetDescriptor preset }) return;
        var camera = _viewModel.SelectedCell?.Camera;
        if (camera?.HasPtz != true) return;
        try
        {
            await _connection.ControlPtzAsync(camera.Id, "goto_preset",
                (int)Math.Round(PtzSpeedSlider.Value), false, preset.Number, lifetime: _lifetime.Token);
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the door bound to the button; the status message takes the open time from the door
    /// descriptor, not from the server reply.
    /// </summary>
    private async void DoorOpen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: DoorDescriptor door }) return;
        try
        {
            await _connection.OpenDoorAsync(door.Id, _lifetime.Token);
            _viewModel.FooterStatus = $"Доступ: «{door.Name}» открыта на {door.OpenSeconds} сек.";
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "Доступ: " + ex.Message;
        }
    }

    /// <summary>
    /// Window-wide shortcuts, checked in priority order: locked states, text input, hardware wall,
    /// archive stepping, top bar, playback, then PTZ presets.
    /// </summary>
    private async void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the workspace is switching or a saved view is being applied, every key is
        // swallowed except Alt+F4, which WPF reports as SystemKey, so the window can still close.
        if (_operatorWorkspaceSwitching || _applyingSavedView)
        {
            if (e.SystemKey != Key.F4)
                e.Handled = true;
            return;
        }

        // Keys typed into text or password boxes are left to those controls.
        if (Keyboard.FocusedElement is TextBoxBase or PasswordBox)
            return;
        if (_hardwareWallActive)
        {
            // When the hardware wall is active, other shortcuts are off, and only Enter, Escape
            // and Delete are forwarded; other keys pass through unhandled.
            if (HardwareWallScenes.IsKeyboardFocusWithin) return;
            if (!e.IsRepeat && e.Key is Key.Enter or Key.Escape or Key.Delete)
            {
                e.Handled = true;
                await HardwareWall.HandleKeyAsync(e.Key);
            }
            return;
        }

        // Frame stepping comes before the IsRepeat check, so holding an arrow key keeps stepping;
        // it applies when any cell is in archive mode, not only the selected one.
        if (e.Key is Key.Left or Key.Right
            && _viewModel.Cells.Any(cell => cell.IsArchiveMode))
        {
            e.Handled = true;
            await StepArchiveFrameV2Async(e.Key == Key.Right ? 1 : -1);
            return;
        }

        if (e.IsRepeat)
            return;

        if (e.Key == Key.Back)
        {
            e.Handled = true;
            ToggleTopBar();
            return;
        }
        if (e.Key == Key.Space
            && _viewModel.SelectedCell is { IsArchiveMode: true } archiveSelection)
        {
            e.Handled = true;
            await ToggleArchivePlaybackV2Async();
            return;
        }

        // Digit keys become a preset number by their offset from zero, e.g. D5 − D0 = 5 and
        // NumPad3 − NumPad0 = 3; any other key gives 0, which means no preset.
        var preset = e.Key switch
        {
            >= Key.D1 and <= Key.D9 => e.Key - Key.D0,
            >= Key.NumPad1 and <= Key.NumPad9 => e.Key - Key.NumPad0,
            _ => 0
        };
        // A preset jump applies only to a selected live cell with a PTZ camera; archive cells
        // ignore digit keys.
        if (preset <= 0
            || _viewModel.SelectedCell is not { IsArchiveMode: false } cell
            || cell.Camera?.HasPtz != true)
            return;

        e.Handled = true;
        try
        {
            await _connection.ControlPtzAsync(
                cell.Camera!.Id,
                "goto_preset",
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                preset,
                lifetime: _lifetime.Token);
            _viewModel.FooterStatus = $"PTZ: предустановка {preset}";
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    /// <summary>
    /// Creates or overwrites a preset from the number and name boxes on the selected PTZ camera.
    /// </summary>
    private async void PtzPresetSave_Click(object sender, RoutedEventArgs e)
    {
        var camera = _viewModel.SelectedCell?.Camera;
        if (camera?.HasPtz != true)
            return;
        // The number must parse and lie in 1..255; for example "0", "256" or "abc" are rejected
        // with a footer message and nothing is sent.
        if (!int.TryParse(PtzPresetNumberBox.Text, out var number) || number is < 1 or > 255)
        {
            _viewModel.FooterStatus = "PTZ: номер предустановки должен быть от 1 до 255";
            return;
        }

        // An empty or whitespace name falls back to a generated name that contains the number; any
        // other name is trimmed.
        var name = string.IsNullOrWhiteSpace(PtzPresetNameBox.Text)
            ? $"Предустановка {number}"
            : PtzPresetNameBox.Text.Trim();
        try
        {
            await _connection.ControlPtzAsync(camera.Id, "set_preset",
                (int)Math.Round(PtzSpeedSlider.Value), false, number, name, lifetime: _lifetime.Token);
            _viewModel.FooterStatus = $"PTZ: предустановка {number} сохранена";
            // The inputs are cleared only on success, so after a failure the operator can retry
            // without retyping.
            PtzPresetNumberBox.Clear();
            PtzPresetNameBox.Clear();
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletes the clicked preset after a Yes/No confirmation; any answer but Yes cancels without a
    /// request.
    /// </summary>
    private async void PtzPresetDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PtzPresetDescriptor preset })
            return;
        var camera = _viewModel.SelectedCell?.Camera;
        if (camera?.HasPtz != true)
            return;
        if (MessageBox.Show($"Удалить PTZ-предустановку «{preset.Name}»?",
                ProductBrand.Name,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _connection.ControlPtzAsync(camera.Id, "delete_preset",
                (int)Math.Round(PtzSpeedSlider.Value), false, preset.Number, lifetime: _lifetime.Token);
            _viewModel.FooterStatus = $"PTZ: предустановка {preset.Number} удалена";
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps a cell's pan inside its new bounds and passes its size in device pixels to every
    /// decoder and live subscription of that slot.
    /// </summary>
    private void VideoCell_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell })
            return;

        // Pan is clamped before the hidden-cell check, so even cells that skip the decoder update
        // keep a valid pan.
        ClampDigitalPan(cell, e.NewSize.Width, e.NewSize.Height);

        // Hidden cells keep their decoder surfaces while fullscreen keeps
        // the layout's connections open.
        if (!cell.IsVisibleInWall && _layoutBeforeFullscreen?.KeepConnectionsOpen == true)
            return;

        // DIP size times the monitor's DPI scale gives device pixels, e.g. 400×300 DIP at 150% is
        // 600×450.
        var dpi = VisualTreeHelper.GetDpi((Visual)sender);
        double pixelWidth = e.NewSize.Width * dpi.DpiScaleX;
        double pixelHeight = e.NewSize.Height * dpi.DpiScaleY;
        // Changes under half a pixel in both directions are ignored, so repeated layout passes do
        // not resize decoders again.
        if (Math.Abs(cell.PixelWidth - pixelWidth) < 0.5
            && Math.Abs(cell.PixelHeight - pixelHeight) < 0.5)
            return;
        cell.PixelWidth = pixelWidth;
        cell.PixelHeight = pixelHeight;
        if (_playbackSessions.TryGetValue(cell.Slot, out var playback))
        {
            foreach (var session in playback.AllSessions())
                ApplyPresentationSize(session.Decoder, cell);
            foreach (var subscription in playback.AllLiveSubscriptions())
                ApplyPresentationSize(subscription, cell);
        }
        // A new pixel size can change which stream suits the cell, so quality is re-evaluated
        // after the timer delay.
        ScheduleQualityEvaluation();
    }

    /// <summary>
    /// Steps digital zoom one level per wheel notch (range 1..9) and keeps the image point under
    /// the cursor fixed.
    /// </summary>
    private void VideoImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Image image
            || image.DataContext is not CameraCellViewModel cell
            || cell.Camera is null
            || image.ActualWidth <= 0
            || image.ActualHeight <= 0)
            return;

        var previousScale = cell.DigitalZoomScale;
        var nextLevel = Math.Clamp(
            cell.DigitalZoomLevel + (e.Delta > 0 ? 1 : -1),
            1,
            9);
        // At level 1 or 9 the wheel event is still marked handled, so it does not scroll a parent.
        if (nextLevel == cell.DigitalZoomLevel)
        {
            e.Handled = true;
            return;
        }

        var nextScale = CameraCellViewModel.ZoomScaleForLevel(nextLevel);
        var cursor = e.GetPosition(image);
        double centerX = image.ActualWidth / 2;
        double centerY = image.ActualHeight / 2;
        double ratio = nextScale / previousScale;
        // Pan is scaled by the zoom ratio and moved by the cursor's offset from the centre. For
        // example, with width 400, cursor X 300, pan 0 and scale 1.0 going to 2.0, the ratio is 2
        // and pan X = 100 × (1 − 2) + 0 = −100.
        double panX = (cursor.X - centerX) * (1 - ratio) + cell.DigitalPanX * ratio;
        double panY = (cursor.Y - centerY) * (1 - ratio) + cell.DigitalPanY * ratio;

        cell.DigitalZoomLevel = nextLevel;
        // Above level 1 the pan is limited to half the extra width or height. For example, at
        // scale 2.0 and width 400 the limit is 400 × 1 / 2 = 200, so −100 is kept.
        if (nextLevel > 1)
        {
            double limitX = image.ActualWidth * (nextScale - 1) / 2;
            double limitY = image.ActualHeight * (nextScale - 1) / 2;
            cell.DigitalPanX = Math.Clamp(panX, -limitX, limitX);
            cell.DigitalPanY = Math.Clamp(panY, -limitY, limitY);
        }
        // The wheel cancels any pending drag on the wall, so zooming is not treated as the start
        // of a drag.
        _wallDragCandidate = null;
        e.Handled = true;
    }

    /// <summary>
    /// Clamps an existing pan to the bounds for the current scale, e.g. scale 3.0 and width 400
    /// allow ±400; Math.Max keeps the limit at 0 or above for a zero size.
    /// </summary>
    private static void ClampDigitalPan(CameraCellViewModel cell, double width, double height)
    {
        if (!cell.IsDigitalZoomed) return;
        double limitX = Math.Max(0, width * (cell.DigitalZoomScale - 1) / 2);
        double limitY = Math.Max(0, height * (cell.DigitalZoomScale - 1) / 2);
        cell.DigitalPanX = Math.Clamp(cell.DigitalPanX, -limitX, limitX);
        cell.DigitalPanY = Math.Clamp(cell.DigitalPanY, -limitY, limitY);
    }

    /// <summary>
    /// Switches a live cell between main and sub stream, rebuilds the subscriptions and refreshes
    /// the archive toggle; archive cells are not affected.
    /// </summary>
    private async void QualityToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell }
            || cell.Camera is null || cell.IsArchiveMode) return;
        var next = cell.RequestedQuality == StreamQuality.Main ? StreamQuality.Sub : StreamQuality.Main;
        // If the camera has no such stream configured, the cell shows a message and its quality
        // stays as it was.
        if (next == StreamQuality.Main && !cell.Camera.Descriptor.HasMain
            || next == StreamQuality.Sub && !cell.Camera.Descriptor.HasSub)
        {
            cell.StatusLabel = "Поток " + QualityName(next) + " не настроен";
            return;
        }
        // The choice is stored both as the manual override and as the requested quality before the
        // subscriptions are rebuilt.
        cell.ManualQualityOverride = next;
        cell.RequestedQuality = next;
        await RebuildSubscriptionsAsync(false);
        UpdateGlobalArchiveToggleStateV2();
    }

    /// <summary>
    /// Only one cell can have audio on: turning a cell on turns every other cell off, and turning
    /// it off leaves all cells silent.
    /// </summary>
    private void AudioToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null) return;
        var enable = !cell.IsAudioEnabled;
        // Live audio needs the camera's main stream; archive cells skip this check.
        if (enable && !cell.IsArchiveMode && !cell.Camera.Descriptor.HasMain)
        {
            _viewModel.FooterStatus = "Для звука нужно настроить основной поток камеры";
            return;
        }
        foreach (var other in _viewModel.Cells) other.IsAudioEnabled = enable && ReferenceEquals(other, cell);
        UpdateAudioRouting();
    }

    /// <summary>
    /// Asks the server to invert the cell's manual recording state; the pending flag blocks
    /// repeated clicks until the request settles.
    /// </summary>
    private async void ManualRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell }
            || cell.Camera is null || cell.IsManualRecordingPending) return;
        cell.IsManualRecordingPending = true;
        try
        {
            await _connection.SetManualRecordingAsync(cell.Camera.Id, !cell.IsManualRecording, _lifetime.Token);
        }
        catch (Exception ex)
        {
            // Only the failure path clears the pending flag here; on success it stays set.
            cell.IsManualRecordingPending = false;
            cell.StatusLabel = "Ручная запись: " + ex.Message;
        }
    }

    /// <summary>
    /// Fills the settings popup from _settings and the registry autostart state, then opens it.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // With this flag set, the change handlers triggered by setting the controls below return
        // at once, so loading does not save or apply anything.
        _loadingSettingsPopup = true;
        TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
        KeepConnectionsOpenCheckBox.IsChecked =
            _settings.KeepLayoutConnectionsInFullscreen;
        ShowStreamInfoCheckBox.IsChecked = _settings.ShowStreamInformation;
        ProxyModeCheckBox.IsChecked = _settings.ProxyMode;
        // Autostart is read from the system each time, so the checkbox matches the actual state
        // even if it was changed outside this window.
        _settings.StartWithWindows = ClientAutoStartService.IsEnabled();
        AutoStartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
        // Selects the combo item whose Tag matches the saved mode, ignoring case; an unknown mode
        // selects the "balanced" item.
        var mode = LivePlaybackModeComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(
                item.Tag?.ToString(), _settings.LivePlaybackMode,
                StringComparison.OrdinalIgnoreCase))
            ?? LivePlaybackModeComboBox.Items.OfType<ComboBoxItem>().First(
                item => string.Equals(item.Tag?.ToString(), "balanced",
                    StringComparison.OrdinalIgnoreCase));
        LivePlaybackModeComboBox.SelectedItem = mode;
        ManualLiveBufferValueText.Text = $"{_settings.ManualLiveBufferMilliseconds} мс";
        ManualLiveBufferPanel.Visibility = string.Equals(
            _settings.LivePlaybackMode, "manual", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        _loadingSettingsPopup = false;
        SettingsPopup.IsOpen = true;
        // Focus is posted at ApplicationIdle priority so that it runs after the popup has opened
        // and rendered.
        Dispatcher.BeginInvoke(new Func<bool>(() =>
            LivePlaybackModeComboBox.Focus()), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Applies the autostart checkbox to the system, then saves it; if anything fails, the checkbox
    /// is reset to the actual system state.
    /// </summary>
    private void AutoStartSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsPopup) return;
        var value = AutoStartWithWindowsCheckBox.IsChecked == true;
        try
        {
            ClientAutoStartService.SetEnabled(value);
            _settings.StartWithWindows = value;
            _settings.Save(_lastPassword);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("client-autostart-change", ex);
            // The guard is set around the reset so that changing the checkbox here does not run
            // this handler again.
            _loadingSettingsPopup = true;
            AutoStartWithWindowsCheckBox.IsChecked = ClientAutoStartService.IsEnabled();
            _loadingSettingsPopup = false;
            _viewModel.FooterStatus = "Автозапуск: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows or hides the 48-pixel top bar; hiding also closes every popup and menu toggle that
    /// belongs to it.
    /// </summary>
    private void ToggleTopBar()
    {
        _topBarVisible = !_topBarVisible;
        TopBar.Visibility = _topBarVisible ? Visibility.Visible : Visibility.Collapsed;
        TopBarRow.Height = _topBarVisible ? new GridLength(48) : new GridLength(0);
        if (!_topBarVisible)
        {
            SettingsPopup.IsOpen = false;
            LayoutMenuButton.IsChecked = false;
            MonitorMenuButton.IsChecked = false;
            SaveViewPopup.IsOpen = false;
            CustomLayoutPopup.IsOpen = false;
        }
        // Showing or hiding the bar changes the wall height, so stream quality is re-evaluated.
        ScheduleQualityEvaluation();
    }

    /// <summary>
    /// Moves the main-stream width threshold by the button's Tag step, clamped to 100..8000; for
    /// example 7950 + 100 becomes 8000. It then saves and rebuilds subscriptions.
    /// </summary>
    private async void TransitionWidthAdjust_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string raw }
            || !int.TryParse(raw, out var delta))
            return;
        _settings.MainStreamWidthThresholdPixels =
            Math.Clamp(_settings.MainStreamWidthThresholdPixels + delta, 100, 8000);
        TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
        _settings.Save(_lastPassword);
        await RebuildSubscriptionsAsync(false);
        UpdateGlobalArchiveToggleStateV2();
    }

    /// <summary>
    /// Saves the three checkbox settings together; only a change in proxy mode restarts transport
    /// through the monitor coordinator.
    /// </summary>
    private async void ImmediateVideoSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsPopup) return;
        var oldProxyMode = _settings.ProxyMode;
        _settings.KeepLayoutConnectionsInFullscreen =
            KeepConnectionsOpenCheckBox.IsChecked == true;
        _settings.ShowStreamInformation =
            ShowStreamInfoCheckBox.IsChecked == true;
        _settings.ProxyMode = ProxyModeCheckBox.IsChecked == true;
        _viewModel.ShowStreamInfo = _settings.ShowStreamInformation;
        _settings.Save(_lastPassword);
        // If proxy mode did not change, the settings have already been saved and nothing more is
        // needed.
        if (oldProxyMode == _settings.ProxyMode) return;
        try
        {
            await _monitorCoordinator.ApplyProxyModeAsync(_settings.ProxyMode);
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the proxy setting is handed to
            // RollbackProxyModeSetting.
            ClientDiagnostics.Write("proxy-mode-switch", ex);
            RollbackProxyModeSetting();
        }
    }

    /// <summary>
    /// Stores the chosen live playback mode, shows the buffer panel only for "manual", and passes
    /// the mode and buffer to the live streams before saving.
    /// </summary>
    private void LivePlaybackMode_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettingsPopup
            || LivePlaybackModeComboBox.SelectedItem is not ComboBoxItem item
            || item.Tag is not { } tag)
            return;
        _settings.LivePlaybackMode = tag.ToString() ?? "balanced";
        ManualLiveBufferPanel.Visibility = _settings.LivePlaybackMode.Equals(
            "manual", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        _monitorCoordinator.LiveStreams.ConfigurePlayback(
            _settings.LivePlaybackMode, _settings.ManualLiveBufferMilliseconds);
        _settings.Save(_lastPassword);
    }

    /// <summary>
    /// Moves the manual live buffer by the button's Tag step, clamped to 0..1500 ms, then applies
    /// it at once and saves it.
    /// </summary>
    private void ManualLiveBufferAdjust_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string raw }
            || !int.TryParse(raw, out var delta))
            return;
        _settings.ManualLiveBufferMilliseconds = Math.Clamp(
            _settings.ManualLiveBufferMilliseconds + delta, 0, 1500);
        ManualLiveBufferValueText.Text = $"{_settings.ManualLiveBufferMilliseconds} мс";
        _monitorCoordinator.LiveStreams.ConfigurePlayback(
            _settings.LivePlaybackMode, _settings.ManualLiveBufferMilliseconds);
        _settings.Save(_lastPassword);
    }

    /// <summary>
    /// Restarts the evaluation timer instead of evaluating at once, so a burst of calls, such as
    /// during a resize, leads to one evaluation after the last call.
    /// </summary>
    private void ScheduleQualityEvaluation()
    {
        _qualityEvaluationTimer.Stop();
        _qualityEvaluationTimer.Start();
    }
}
