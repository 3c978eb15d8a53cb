/*
 * Applies saved views to the video wall, shows a snapshot preview beside the camera tree while the
 * pointer rests on a camera row, and handles tree double-clicks, wall selection, 3D PTZ mode, PTZ
 * buttons, presets and door opening. Applying a view runs under _applyingSavedView, which the key
 * handler checks to swallow keys until the view is in place. The preview is driven by shared
 * fields: mouse-enter records the node and row and restarts a show timer, mouse-leave restarts a
 * hide timer, and ShowCameraTreePreviewAsync reads those fields and cancels any older load through
 * _cameraTreePreviewLifetime. PTZ movement is press-and-hold: a press stores the command in
 * _activePtzCommand and sends it with false, and the release takes it back and sends it again with
 * true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// A second call made while a view is being applied returns at once and applies nothing. The
    /// finally clears the flag even when the core throws, so the key handler does not stay locked.
    /// </summary>
    private async Task ApplySavedViewV2Async(
        SavedViewDescriptor view)
    {
        if (_applyingSavedView)
        {
            return;
        }

        _applyingSavedView = true;
        try
        {
            await ApplySavedViewCoreV2Async(view);
        }
        finally
        {
            _applyingSavedView = false;
        }
    }

    private async Task ApplySavedViewCoreV2Async(
        SavedViewDescriptor view)
    {
        // The hardware wall is closed first, because the view is applied to the software wall's
        // cells.
        if (_hardwareWallActive)
        {
            await CloseHardwareWallAsync();
        }

        // The archive toggle is read before the layout changes, so a view opened during archive
        // viewing puts its new cells back into archive mode.
        var wasGlobalArchive =
            GlobalArchiveToggle.IsChecked == true;

        // Dropping the pre-fullscreen layout means the new view is not treated as a fullscreen
        // state; for example, VideoCell_SizeChanged then no longer skips hidden cells.
        _layoutBeforeFullscreen = null;

        // Modes "6", "8" and "13" are passed to SetSpecialLayout by name; any other mode builds a
        // plain grid from the view's row and column counts.
        if (view.LayoutMode is "6" or "8" or "13")
        {
            _viewModel.SetSpecialLayout(view.LayoutMode);
        }
        else
        {
            _viewModel.SetLayout(view.Rows, view.Columns);
        }

        // Every cell is cleared before cameras are placed, so a cell the view leaves empty does
        // not keep the previous camera.
        foreach (var cell in _viewModel.Cells)
        {
            ClearCellState(cell);
        }

        // Cameras are placed by position up to the shorter of the two lists, e.g. 5 ids on a
        // 4-cell layout fill all 4 and drop the fifth, while 3 ids leave the fourth cell empty.
        for (var i = 0;
             i < Math.Min(
                 view.CameraIds.Count,
                 _viewModel.Cells.Count);
             i++)
        {
            if (view.CameraIds[i] is not { } cameraId)
            {
                continue;
            }

            // An id that matches no known camera gives null from FirstOrDefault, so that cell also
            // stays empty.
            _viewModel.Cells[i].Camera =
                _viewModel.Cameras.FirstOrDefault(
                    x => x.Id == cameraId);
        }

        // The first cell becomes selected; on a layout with no cells this is null.
        _viewModel.SelectedCell =
            _viewModel.Cells.FirstOrDefault();

        // Membership and active streams are refreshed only after every camera is placed, so they
        // see the final assignment.
        _viewModel.RefreshLayoutMembership();
        _viewModel.RefreshActiveStreams();

        if (wasGlobalArchive)
        {
            await EnterArchiveModeV2Async();
        }
        else
        {
            await RebuildSubscriptionsAsync();
        }

        UpdateGlobalArchiveToggleStateV2();

        // The favourite selection is matched by id and becomes null if the view is not among the
        // favourites.
        _viewModel.SelectedFavoriteView =
            _viewModel.FavoriteViews.FirstOrDefault(
                x => x.Id == view.Id);

        _activeWorkstationViewId = view.Id;

        _viewModel.FooterStatus =
            $"Открыт вид «{view.Name}»";
    }

    /// <summary>
    /// Rows without a camera are ignored. The hide timer is stopped so that moving back onto the
    /// row keeps an open preview.
    /// </summary>
    private void CameraTreeRow_MouseEnter(
        object sender,
        MouseEventArgs e)
    {
        if (sender is not FrameworkElement target ||
            target.DataContext is not
                CameraTreeNodeViewModel node ||
            node.Camera is null)
            return;

        _cameraTreePreviewHideTimer.Stop();
        // Re-entering the row whose preview is already visible changes nothing, so the card does
        // not flicker or reload.
        if (ReferenceEquals(_cameraTreePreviewNode, node) &&
            ReferenceEquals(_cameraTreePreviewTarget, target) &&
            _cameraTreePreviewWindow?.IsVisible == true)
        {
            return;
        }

        // Any load still pending for another row is cancelled, and the show timer is restarted, so
        // a preview appears only once the pointer rests on one row.
        _cameraTreePreviewLifetime?.Cancel();
        _cameraTreePreviewNode = node;
        _cameraTreePreviewTarget = target;
        _cameraTreePreviewTimer.Stop();
        _cameraTreePreviewTimer.Start();
    }

    private void CameraTreeRow_MouseLeave(
        object sender,
        MouseEventArgs e)
    {
        // Only leaving the row the preview belongs to starts the hide timer. The hide is delayed
        // so the pointer can move onto the card, whose MouseEnter stops the timer.
        if (!ReferenceEquals(
                sender,
                _cameraTreePreviewTarget))
            return;

        _cameraTreePreviewHideTimer.Stop();
        _cameraTreePreviewHideTimer.Start();
    }

    /// <summary>
    /// The window is hidden, not closed, so the ??= in ShowCameraTreePreviewAsync reuses it next
    /// time.
    /// </summary>
    private void HideCameraTreePreview()
    {
        _cameraTreePreviewTimer.Stop();
        _cameraTreePreviewLifetime?.Cancel();
        _cameraTreePreviewNode = null;
        _cameraTreePreviewTarget = null;
        _cameraTreePreviewWindow?.Hide();
    }

    private async Task ShowCameraTreePreviewAsync()
    {
        // The fields are copied into locals because a hover on another row can replace them during
        // the awaits below.
        var node = _cameraTreePreviewNode;
        var target = _cameraTreePreviewTarget;
        // If the pointer left the row before the timer fired, nothing is loaded.
        if (node?.Camera is null ||
            target is null ||
            !target.IsMouseOver)
            return;

        _cameraTreePreviewLifetime?.Cancel();
        // The source is linked to _lifetime, so closing the window also cancels the load. It is
        // stored in the field so a new hover or a hide can cancel it, and `using` disposes it when
        // the method ends.
        using var lifetime =
            CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
        _cameraTreePreviewLifetime = lifetime;
        try
        {
            (byte[] Bytes, DateTimeOffset Captured)? preview =
                null;
            // Up to three requests are made while the result is null, with 850 ms between them and
            // no wait after the last, so the worst case adds 1.7 s of delay.
            for (var attempt = 0;
                 attempt < 3 && preview is null;
                 attempt++)
            {
                preview =
                    await _connection.GetCameraPreviewAsync(
                        node.Camera.Id,
                        lifetime.Token);
                if (preview is null && attempt < 2)
                {
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(850),
                        lifetime.Token);
                }
            }

            // After the awaits the preview is dropped if nothing loaded, the load was cancelled,
            // another row became current, or the pointer has left the row.
            if (preview is not { } loaded ||
                lifetime.IsCancellationRequested ||
                !ReferenceEquals(
                    node,
                    _cameraTreePreviewNode) ||
                !target.IsMouseOver)
                return;

            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed when
            // the block ends. Freeze makes the bitmap immutable.
            using var stream =
                new MemoryStream(loaded.Bytes,
                    writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption =
                BitmapCacheOption.OnLoad;
            // The decoded width is limited to 544 pixels, close to twice the 280-DIP width shown
            // on the card.
            bitmap.DecodePixelWidth = 544;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            var content = new StackPanel { Width = 280 };
            content.Children.Add(
                new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Width = 280,
                    Height = 158,
                    Stretch = Stretch.UniformToFill,
                    SnapsToDevicePixels = true
                });

            var text = new StackPanel
            {
                Margin = new Thickness(8, 6, 8, 7)
            };
            text.Children.Add(
                new TextBlock
                {
                    Text = node.Name,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    TextTrimming =
                        TextTrimming.CharacterEllipsis
                });
            // The capture time is converted to local time and shown as day.month.year
            // hours:minutes:seconds.
            text.Children.Add(
                new TextBlock
                {
                    Text = loaded.Captured.ToLocalTime()
                        .ToString("dd.MM.yyyy HH:mm:ss"),
                    Foreground = new SolidColorBrush(
                        Color.FromRgb(130, 151, 161)),
                    FontSize = 9,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            content.Children.Add(text);

            var card = new Border
            {
                Background = new SolidColorBrush(
                    Color.FromRgb(13, 23, 28)),
                BorderBrush = new SolidColorBrush(
                    Color.FromRgb(47, 111, 137)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                ClipToBounds = true,
                Child = content,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Opacity = .60
                }
            };
            // While the pointer is on the card the hide timer stays stopped; leaving the card
            // restarts it, just as leaving the row does.
            card.MouseEnter += (_, _) =>
                _cameraTreePreviewHideTimer.Stop();
            card.MouseLeave += (_, _) =>
            {
                _cameraTreePreviewHideTimer.Stop();
                _cameraTreePreviewHideTimer.Start();
            };

            // The window is created once with no border, no taskbar entry and no activation, so
            // showing it does not take focus from the main window.
            _cameraTreePreviewWindow ??= new Window
            {
                Owner = this,
                Width = 280,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false
            };
            _cameraTreePreviewWindow.Content = card;
            // The card is measured at the fixed width first, so its DesiredSize height is known
            // before the window is positioned.
            card.Measure(new Size(280,
                double.PositiveInfinity));
            // PointToScreen returns device pixels, while Left and Top take DIPs, so points are
            // converted, e.g. 900 px at 150% becomes 600. Without a presentation source the
            // identity matrix leaves them unchanged.
            var scale =
                PresentationSource.FromVisual(CameraTree)
                    ?.CompositionTarget
                    ?.TransformFromDevice ?? Matrix.Identity;
            var popupTop = scale.Transform(
                CameraTree.PointToScreen(new Point(0, 0)));
            var rowTop = scale.Transform(
                target.PointToScreen(new Point(0, 0)));
            // The height is kept at 1 or more.
            var height = Math.Max(
                1,
                card.DesiredSize.Height);
            // Centres the card on the row, e.g. row top 500, row height 24 and card height 200
            // give 500 + (24 − 200) / 2 = 412.
            var aligned = rowTop.Y +
                          ((target.ActualHeight - height) / 2);
            // Math.Max keeps the upper bound at or above the lower one when the card is taller
            // than the tree, because Math.Clamp throws if min is greater than max.
            var maxTop = Math.Max(
                popupTop.Y + 4,
                popupTop.Y +
                    CameraTree.ActualHeight - height - 4);
            // The 280-wide card ends 8 DIP to the left of the tree's left edge.
            _cameraTreePreviewWindow.Left =
                popupTop.X - 280 - 8;
            // The top stays at least 4 DIP inside the tree's top and, when the card fits, 4 DIP
            // above its bottom.
            _cameraTreePreviewWindow.Top = Math.Clamp(
                aligned,
                popupTop.Y + 4,
                maxTop);

            if (!_cameraTreePreviewWindow.IsVisible)
                _cameraTreePreviewWindow.Show();
        }
        catch (OperationCanceledException)
            when (lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // Preview is an affordance only and must never interrupt the operator workflow.
        }
        finally
        {
            // The field is cleared only if it still holds this load's source, so a newer load
            // started meanwhile keeps its own.
            if (ReferenceEquals(
                    _cameraTreePreviewLifetime,
                    lifetime))
                _cameraTreePreviewLifetime = null;
        }
    }

    private async void CameraTree_MouseDoubleClick(
        object sender,
        MouseButtonEventArgs e)
    {
        // On the hardware wall, a node with a wall input is assigned as that input before its
        // camera is checked.
        if (_hardwareWallActive &&
            CameraTree.SelectedItem is
                CameraTreeNodeViewModel wallNode &&
            wallNode.WallInput is { } input)
        {
            e.Handled = true;
            await HardwareWall.AssignInputAsync(input);
            return;
        }

        if (CameraTree.SelectedItem is CameraTreeNodeViewModel
            {
                Camera: { } treeCamera
            })
        {
            // On the hardware wall a camera is sent as a one-element list; otherwise it goes into
            // the selected cell and the subscriptions are rebuilt.
            if (_hardwareWallActive)
            {
                e.Handled = true;
                await HardwareWall.AssignAsync([treeCamera]);
                return;
            }

            _viewModel.AssignSelected(treeCamera);
            await RebuildSubscriptionsAsync();
        }
    }

    private void VideoWall_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Exactly one cell is flagged as selected, the one matching the wall's selected item, or
        // none if nothing is selected.
        foreach (var cell in _viewModel.Cells)
            cell.IsSelected = ReferenceEquals(
                cell,
                VideoWall.SelectedItem);

        if (VideoWall.SelectedItem is CameraCellViewModel selected)
        {
            _viewModel.SelectedCell = selected;
            SelectTreeCamera(
                selected.Camera,
                _sidebarVisible);
            // Selecting any cell other than the 3D mode cell leaves 3D mode.
            if (_ptz3dModeCell is not null &&
                !ReferenceEquals(_ptz3dModeCell, selected))
                DeactivatePtz3dMode();
        }
        // Audio routing is updated even when the selection becomes empty.
        UpdateAudioRouting();
    }

    private void Ptz3dToggle_Click(
        object sender,
        RoutedEventArgs e)
    {
        // A click while a mode cell is set always turns 3D mode off.
        if (_ptz3dModeCell is not null)
        {
            DeactivatePtz3dMode();
            return;
        }

        var cell = _viewModel.SelectedCell;
        // Without a selected PTZ camera the button is forced back to unchecked, so it never shows
        // a mode that is not active.
        if (cell?.Camera is not { HasPtz: true })
        {
            Ptz3dToggleButton.IsChecked = false;
            return;
        }

        _ptz3dModeCell = cell;
        Ptz3dToggleButton.IsChecked = true;
        UpdatePtz3dCellVisuals();
        _viewModel.FooterStatus =
            "3D PTZ: выделите интересующую область на видео";
    }

    /// <summary>
    /// Clears the drag host and the mode cell, then refreshes visuals; the drag host is nulled
    /// before capture is dropped.
    /// </summary>
    private void DeactivatePtz3dMode()
    {
        var host = _ptz3dDragHost;
        _ptz3dDragHost = null;
        if (host is not null && Mouse.Captured == host)
            Mouse.Capture(null);
        _ptz3dModeCell = null;
        if (Ptz3dToggleButton is not null)
            Ptz3dToggleButton.IsChecked = false;
        UpdatePtz3dCellVisuals();
    }

    /// <summary>
    /// Cells without a generated container are skipped; the selection rectangle is only hidden
    /// here, never shown.
    /// </summary>
    private void UpdatePtz3dCellVisuals()
    {
        if (VideoWall is null)
            return;

        foreach (var cell in _viewModel.Cells)
        {
            if (VideoWall.ItemContainerGenerator
                    .ContainerFromItem(cell)
                    is not DependencyObject container)
                continue;

            var border = FindDescendant<Border>(
                container,
                "CellBorder");
            var badge = FindDescendant<Border>(
                container,
                "Ptz3dModeBadge");
            var selection = FindDescendant<System.Windows.Shapes.Rectangle>(
                container,
                "Ptz3dSelection");
            var active =
                ReferenceEquals(cell, _ptz3dModeCell) &&
                cell.Camera?.HasPtz == true;
            if (border is not null)
                border.Cursor = active ? Cursors.Cross : Cursors.Arrow;
            if (badge is not null)
                badge.Visibility = active
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            if (!active && selection is not null)
                selection.Visibility = Visibility.Collapsed;
        }
    }

    private async void PtzButton_Down(
        object sender,
        MouseButtonEventArgs e)
    {
        if (sender is not Button { Tag: string command } button ||
            _viewModel.SelectedCell?.Camera is not { HasPtz: true } camera)
            return;

        // The command is set before the request is awaited, so a release during the request can
        // still stop it.
        _activePtzCommand = command;
        // Capture keeps the button-up on this button even if the pointer moves off it.
        Mouse.Capture(button);
        e.Handled = true;
        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                command,
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                cancellationToken: _lifetime.Token);
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus = $"PTZ: {exception.Message}";
        }
    }

    private async void PtzButton_Up(
        object sender,
        MouseButtonEventArgs e)
    {
        await StopPtzAsync(sender as Button);
    }

    private async void PtzButton_MouseLeave(
        object sender,
        MouseEventArgs e)
    {
        // Stops only if this button still has capture and the left button is no longer down.
        if (sender is Button button &&
            Mouse.Captured == button &&
            e.LeftButton != MouseButtonState.Pressed)
            await StopPtzAsync(button);
    }

    private async Task StopPtzAsync(Button? button)
    {
        // The exchange takes and clears the command in one step, so when both release and leave
        // fire only one stop is sent.
        var activeCommand = Interlocked.Exchange(
            ref _activePtzCommand,
            null);
        if (button is not null && Mouse.Captured == button)
            Mouse.Capture(null);
        if (activeCommand is null ||
            _viewModel.SelectedCell?.Camera is not { HasPtz: true } camera)
            return;

        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                activeCommand,
                (int)Math.Round(PtzSpeedSlider.Value),
                true,
                cancellationToken: _lifetime.Token);
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus = $"PTZ: {exception.Message}";
        }
    }

    private async void PtzPreset_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The preset comes from the button's DataContext and moves the selected cell's camera at
        // the current slider speed.
        if (sender is not Button button ||
            button.DataContext is not PtzPresetDescriptor preset ||
            _viewModel.SelectedCell?.Camera is not { HasPtz: true } camera)
            return;

        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                "goto_preset",
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                preset.Number,
                cancellationToken: _lifetime.Token);
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus = $"PTZ: {exception.Message}";
        }
    }

    private async void DoorOpen_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button
            { DataContext: DoorDescriptor door })
            return;
        try
        {
            await _connection.OpenDoorAsync(
                door.Id,
                _lifetime.Token);
            // The message uses the open time from the door descriptor, not anything returned by
            // the request.
            _viewModel.FooterStatus =
                $"Доступ: «{door.Name}» открыта на {door.OpenSeconds} сек.";
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus =
                $"Доступ: {exception.Message}";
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
                cancellationToken: _lifetime.Token);
            _viewModel.FooterStatus = $"PTZ: предустановка {preset}";
        }
        catch (Exception ex)
        {
            _viewModel.FooterStatus = "PTZ: " + ex.Message;
        }
    }

    private async void PtzPresetSave_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_viewModel.SelectedCell?.Camera is not { HasPtz: true } camera)
            return;

        // The number must parse and lie in 1..255; "0", "256" or "abc" only set a footer message.
        if (!int.TryParse(PtzPresetNumberBox.Text, out var number) ||
            number is < 1 or > 255)
        {
            _viewModel.FooterStatus =
                "PTZ: номер предустановки должен быть от 1 до 255";
            return;
        }

        // A blank name becomes a name built from the number; any other name is trimmed.
        var name = string.IsNullOrWhiteSpace(PtzPresetNameBox.Text)
            ? $"Предустановка {number}"
            : PtzPresetNameBox.Text.Trim();

        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                "set_preset",
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                number,
                name,
                cancellationToken: _lifetime.Token);
            _viewModel.FooterStatus =
                $"PTZ: предустановка {number} сохранена";
            // The boxes are cleared only on success, so after an error the operator can retry
            // without retyping.
            PtzPresetNumberBox.Clear();
            PtzPresetNameBox.Clear();
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus = $"PTZ: {exception.Message}";
        }
    }

    private async void PtzPresetDelete_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PtzPresetDescriptor preset } ||
            _viewModel.SelectedCell?.Camera is not { HasPtz: true } camera)
            return;

        // Any answer other than Yes cancels without sending a request.
        var confirmed = MessageBox.Show(
            "Удалить PTZ-предустановку «" + preset.Name + "»?",
            "SelraRo",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!confirmed)
            return;

        try
        {
            await _connection.ControlPtzAsync(
                camera.Id,
                "delete_preset",
                (int)Math.Round(PtzSpeedSlider.Value),
                false,
                preset.Number,
                cancellationToken: _lifetime.Token);
            _viewModel.FooterStatus =
                $"PTZ: предустановка {preset.Number} удалена";
        }
        catch (Exception exception)
        {
            _viewModel.FooterStatus = $"PTZ: {exception.Message}";
        }
    }
}
