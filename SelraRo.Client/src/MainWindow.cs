/*
 * Chooses the stream quality and presentation size for each camera cell and turns decoder
 * telemetry into the cell's label. When the server drops, it resets every cell and runs a
 * reconnect loop with backoff over the known endpoints. It also handles the layout menu: with the
 * hardware wall active, grid commands go to the wall; otherwise the local grid changes and live
 * subscriptions or archive mode are rebuilt. The saved-view code saves views, optionally marks
 * them favourite, refreshes the list after reconnects and pushes, and builds context menus that
 * send rename, move, favourite, folder and delete mutations through MutateViewV2Async.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using SelraRo.Client.Controls;
using System.Net.Http;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Win32;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// A manual override wins; otherwise Main is picked only when the cell is wider than the
    /// threshold. The choice then falls back to whichever single stream the camera has. A cell
    /// without a camera gets Sub.
    /// </summary>
    private StreamQuality ResolveDesiredQuality(CameraCellViewModel cell)
    {
        CameraDescriptor? camera = cell.Camera?.Descriptor;
        if (camera is null) return StreamQuality.Sub;
        // Example: threshold 640 and cell width 960 give Main; width 640 gives Sub, because the
        // comparison is strict.
        var quality = cell.ManualQualityOverride ?? (cell.PixelWidth > _settings.MainStreamWidthThresholdPixels ? StreamQuality.Main : StreamQuality.Sub);
        // A camera with only a sub stream is moved to Sub. If both flags are false, the choice is
        // returned unchanged.
        if (quality == StreamQuality.Main && !camera.HasMain && camera.HasSub) return StreamQuality.Sub;
        if (quality != StreamQuality.Main && !camera.HasSub && camera.HasMain) return StreamQuality.Main;
        return quality;
    }

    /// <summary>
    /// Returns a fixed 30 frames per second for every cell.
    /// </summary>
    private static int ResolvePresentationFramesPerSecond(CameraCellViewModel cell) => 30;

    private static void ApplyPresentationSize(LibAvVideoDecoder decoder, CameraCellViewModel cell)
    {
        // In archive mode, 0 is sent for both dimensions unless the decoder uses the relative
        // recorder archive clock. NormalizePresentationDimension also returns 0 for an unknown
        // size.
        decoder.SetPresentationSize(
            cell.IsArchiveMode && !decoder.UsesRelativeRecorderArchiveClock ? 0 : NormalizePresentationDimension(cell.PixelWidth),
            cell.IsArchiveMode && !decoder.UsesRelativeRecorderArchiveClock ? 0 : NormalizePresentationDimension(cell.PixelHeight));
    }

    /// <summary>
    /// A live subscription always gets the normalized cell size, because there is no archive case
    /// here.
    /// </summary>
    private static void ApplyPresentationSize(LiveStreamSubscription subscription, CameraCellViewModel cell)
    {
        subscription.SetPresentationSize(
            NormalizePresentationDimension(cell.PixelWidth),
            NormalizePresentationDimension(cell.PixelHeight));
    }

    private static int NormalizePresentationDimension(double value)
    {
        // NaN, infinity, zero and negative sizes all become 0.
        if (!double.IsFinite(value) || value <= 0) return 0;
        // The value is rounded half away from zero, then clamped to 2..8192. Example: 0.4 rounds
        // to 0 and is clamped to 2; 1279.5 becomes 1280; 10000 becomes 8192.
        return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 2, 8192);
    }

    /// <summary>
    /// Gives cells a first pixel-size estimate from the wall's size. Only cells whose width or
    /// height is still not positive are filled, so sizes that were already set are kept.
    /// </summary>
    private void SetEstimatedCellWidths()
    {
        // Guards the divisions below against an empty grid and against a wall that has not been
        // laid out yet.
        if (_viewModel.Columns <= 0 || _viewModel.Rows <= 0 || VideoWall.ActualWidth <= 0 || VideoWall.ActualHeight <= 0)
            return;
        var dpi = VisualTreeHelper.GetDpi(VideoWall);
        // Two device-independent units per column are subtracted, the rest is split evenly, and
        // the result is scaled to physical pixels. Example: 1924 wide, 2 columns, scale 1.5 gives
        // (1924 - 4) / 2 * 1.5 = 1440. Math.Max keeps a very narrow wall from going negative.
        double estimatedWidth = Math.Max(0, VideoWall.ActualWidth - _viewModel.Columns * 2) / _viewModel.Columns * dpi.DpiScaleX;
        double estimatedHeight = Math.Max(0, VideoWall.ActualHeight - _viewModel.Rows * 2) / _viewModel.Rows * dpi.DpiScaleY;
        foreach (CameraCellViewModel cell in _viewModel.Cells)
        {
            if (cell.PixelWidth <= 0) cell.PixelWidth = estimatedWidth;
            if (cell.PixelHeight <= 0) cell.PixelHeight = estimatedHeight;
        }
    }

    private static string QualityName(StreamQuality quality) => quality == StreamQuality.Main ? "MAIN" : "SUB";

    private static void ApplyTelemetry(CameraCellViewModel cell, VideoTelemetry telemetry)
    {
        // If bitrate, frame rate or codec is missing, the label is cleared instead of showing
        // partial stats.
        if (telemetry.BitsPerSecond <= 0 || telemetry.FramesPerSecond <= 0 || string.IsNullOrWhiteSpace(telemetry.Codec))
        {
            cell.TelemetryLabel = string.Empty;
            return;
        }
        // Values of at least 1,000,000 are shown in megabits with two decimals, and smaller ones
        // in kilobits with none.
        string bitrate = telemetry.BitsPerSecond >= 1_000_000
            ? $"{telemetry.BitsPerSecond / 1_000_000:0.00} мб/с"
            : $"{telemetry.BitsPerSecond / 1_000:0} кб/с";
        // A dash stands in when either dimension is unknown.
        string resolution = telemetry.Width > 0 && telemetry.Height > 0
            ? $"{telemetry.Width}x{telemetry.Height}"
            : "—";
        cell.TelemetryLabel = $"{telemetry.Codec} {resolution}\n{bitrate} FPS: {telemetry.FramesPerSecond:0.0}";
    }

    private async Task HandleDisconnectedAsync()
    {
        // Nothing is reset while the window is closing.
        if (_closing) return;
        CloseAccessWorkspace();
        AccessWorkspace.ClearSelection();
        _viewModel.CanUseAccessControl = false;
        AccessControlToggleButton.Visibility = Visibility.Collapsed;
        _recordingStates.Clear();
        _viewModel.SetConnected(false);
        foreach (CameraCellViewModel cell in _viewModel.Cells)
        {
            cell.IsPlaying = false;
            cell.IsQualityTransitioning = false;
            ScheduleCellConnectionLost(cell);
            cell.StatusLabel = "Нет подключения";
            // A cell with no camera reports camera id 0 in its synthetic disconnected recording
            // state.
            cell.SetRecordingState(new RecordingStateMessage("recording_state", cell.Camera?.Id ?? 0, false, false, "disconnected", DateTimeOffset.UtcNow, null));
        }
        await StopPlaybackAsync(false);
        // Every caller resets the UI above, but only the caller that _monitorCoordinator lets own
        // the reconnect runs the loop; the others return here.
        if (!_monitorCoordinator.TryOwnReconnect()) return;
        // The finally block releases ownership even when the loop throws. Any earlier reconnect
        // token is cancelled and disposed, and the new one is linked to the window lifetime so
        // closing also stops the loop.
        try
        {
            _reconnectLifetime?.Cancel();
            _reconnectLifetime?.Dispose();
            _reconnectLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            await ReconnectLoopAsync(_reconnectLifetime.Token);
        }
        finally { _monitorCoordinator.ReleaseReconnect(); }
    }

    private async Task ReconnectLoopAsync(CancellationToken cancellationToken)
    {
        // attempt grows on every round, successful or not, and sets both the footer text and the
        // delay.
        int attempt = 0;
        while (!_closing && !cancellationToken.IsCancellationRequested)
        {
            attempt++;
            try
            {
                _viewModel.FooterStatus = $"Сервер недоступен · повторное подключение, попытка {attempt}";
                // Delay before each round: attempt 1 waits 1 s, 2 waits 2 s, 3 waits 4 s, 4 waits
                // 8 s, 5 waits 16 s. From 6 on, the shift stays at 1 << 5 = 32, which is capped to
                // 30 s.
                await Task.Delay(TimeSpan.FromSeconds(attempt <= 1 ? 1 : Math.Min(30, 1 << Math.Min(5, attempt - 1))), cancellationToken);
                // The last working endpoint comes first, followed by the cached ones.
                // Case-insensitive Distinct keeps the same server from being tried twice in one
                // round.
                var endpoints = new[] { _lastEndpoint }
                    .Concat(_settings.CachedServerEndpoints)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (string endpoint in endpoints)
                {
                    try
                    {
                        // Each endpoint gets 20 s. When only this timeout fires, the filtered
                        // catch below moves on to the next endpoint. When the loop token itself is
                        // cancelled, the exception escapes to the outer handler and ends the loop.
                        using var endpointTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        endpointTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                        await _connection.ConnectAsync(endpoint, _lastUsername, _lastPassword, endpointTimeout.Token);
                        // Remembering the endpoint that worked puts it first in the list after the
                        // next disconnect.
                        _lastEndpoint = endpoint;
                        _monitorCoordinator.NotifyConnected();
                        // A failed saved-view refresh is only logged; the connection stays up and
                        // the loop still returns.
                        try { await RefreshSavedViewsV2Async(cancellationToken); }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        { ClientDiagnostics.Write("saved-views-reconnect", ex); }
                        return;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Rejected credentials would be rejected by every endpoint, so they leave
                        // the endpoint loop at once and go to the outer handler.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with its endpoint, and the next candidate is
                        // tried.
                        ClientDiagnostics.Write("control-reconnect-candidate-failed", $"endpoint={endpoint}; {ex}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the loop token, whether during the delay or a connect, ends
                // reconnection without returning to login.
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                // The server's message is shown on the login screen and the loop stops.
                _viewModel.LoginError = ex.Message;
                ReturnToLogin();
                break;
            }
            catch
            {
            }
        }
    }

    private async void LayoutPresetV2_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string layout }) return;
        var parts = layout.Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out int rows) || !int.TryParse(parts[1], out int columns)) return;
        // ApplyLayoutV2Async handles the hardware wall case and clamps the sizes itself.
        await ApplyLayoutV2Async(rows, columns);
    }

    private async void SpecialLayoutPresetV2_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string mode }) return;
        if (_hardwareWallActive)
        {
            LayoutMenuButton.IsChecked = false;
            // For the wall, the tag is read as a cell count and sent with the selected screen and
            // window.
            await HardwareWall.CommandAsync("layout", new { composite = HardwareWall.SelectedScreen, window = HardwareWall.SelectedWindow, cells = int.Parse(mode) });
            return;
        }
        // Archive state is read before the layout changes, so the new cells can re-enter archive
        // mode instead of getting live subscriptions.
        bool archiveWasActive = GlobalArchiveToggle.IsChecked == true;
        _layoutBeforeFullscreen = null;
        _viewModel.SetSpecialLayout(mode);
        LayoutMenuButton.IsChecked = false;
        if (archiveWasActive) await EnterArchiveModeV2Async();
        else await RebuildSubscriptionsAsync();
    }

    private void OpenCustomLayoutV2_Click(object sender, RoutedEventArgs e)
    {
        LayoutMenuButton.IsChecked = false;
        CustomLayoutPopup.IsOpen = true;
    }

    /// <summary>
    /// The tag is "axis:delta", for example "columns:-1", which takes 3 columns to 2. TryParse
    /// accepts the leading sign, and each axis is clamped to 1..8.
    /// </summary>
    private async void CustomLayoutAdjustV2_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string adjustment }) return;
        var parts = adjustment.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int delta)
            || !int.TryParse(CustomLayoutRowsText.Text, out int rows)
            || !int.TryParse(CustomLayoutColumnsText.Text, out int columns))
            return;
        if (parts[0] == "rows") rows = Math.Clamp(rows + delta, 1, 8);
        else if (parts[0] == "columns") columns = Math.Clamp(columns + delta, 1, 8);
        if (rows * columns > 64) return;
        // The text boxes are updated before the grid is applied, so they show the clamped values.
        CustomLayoutRowsText.Text = rows.ToString();
        CustomLayoutColumnsText.Text = columns.ToString();
        await ApplyLayoutV2Async(rows, columns);
    }

    private async void ApplyCustomLayoutV2_Click(object sender, RoutedEventArgs e)
    {
        // Typed values go through unchanged; ApplyLayoutV2Async does the clamping.
        if (!int.TryParse(CustomLayoutRowsText.Text, out int rows)
            || !int.TryParse(CustomLayoutColumnsText.Text, out int columns))
            return;
        await ApplyLayoutV2Async(rows, columns);
    }

    private async Task ApplyLayoutV2Async(int rows, int columns)
    {
        // The wall receives the unclamped values; local sizes are clamped on the next lines, so
        // 12x3 becomes 8x3.
        if (_hardwareWallActive) { LayoutMenuButton.IsChecked = false; await HardwareWall.SetGridAsync(rows, columns); return; }
        rows = Math.Clamp(rows, 1, 8);
        columns = Math.Clamp(columns, 1, 8);
        if (rows * columns > 64) return;
        bool archiveWasActive = GlobalArchiveToggle.IsChecked == true;
        _layoutBeforeFullscreen = null;
        _viewModel.SetLayout(rows, columns);
        LayoutMenuButton.IsChecked = false;
        if (archiveWasActive) await EnterArchiveModeV2Async();
        else await RebuildSubscriptionsAsync();
        // The archive toggle is refreshed only after the subscriptions or archive mode have been
        // rebuilt for the new cells.
        UpdateGlobalArchiveToggleStateV2();
    }

    private async void OpenSaveViewV2_Click(object sender, RoutedEventArgs e)
    {
        // With the wall active, a scene is saved on the wall instead of a view.
        if (_hardwareWallActive) { LayoutMenuButton.IsChecked = false; await HardwareWall.SaveSceneAsync(); return; }
        if (!EnsureCanCreateViews()) return;
        LayoutMenuButton.IsChecked = false;
        SaveViewNameBox.Text = string.Empty;
        SaveViewFavoriteCheckBox.IsChecked = false;
        // Confirm stays disabled until a non-blank name is typed; see SaveViewNameBox_TextChanged.
        SaveViewConfirmButton.IsEnabled = false;
        SaveViewPopup.IsOpen = true;
        // Focus is queued at Input priority, so it runs after the popup has opened instead of
        // while it is being shown.
        Dispatcher.BeginInvoke(() => SaveViewNameBox.Focus(), DispatcherPriority.Input);
    }

    private void SaveViewNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers TextChanged firing while the window is still being built, before
        // the button field is set. Saving needs both a name and a live connection.
        if (SaveViewConfirmButton is not null)
            SaveViewConfirmButton.IsEnabled = !string.IsNullOrWhiteSpace(SaveViewNameBox.Text) && _connection.IsConnected;
    }

    private async void SaveViewNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter follows the same rule as the button, because it submits only when the button is
        // enabled.
        if (e.Key != Key.Enter || !SaveViewConfirmButton.IsEnabled) return;
        e.Handled = true;
        await SaveCurrentViewV2Async();
    }

    private async void SaveViewConfirmButton_Click(object sender, RoutedEventArgs e) => await SaveCurrentViewV2Async();

    private async Task SaveCurrentViewV2Async()
    {
        // Permission and connection are checked again because either may have changed since the
        // popup opened.
        if (!EnsureCanCreateViews()) return;
        string name = SaveViewNameBox.Text.Trim();
        if (name.Length == 0 || !_connection.IsConnected) return;
        // Disabling the button blocks a second submit while the request is running. It is enabled
        // again only on failure, because success closes the popup.
        SaveViewConfirmButton.IsEnabled = false;
        try
        {
            // Cells are stored in grid order as camera ids, with null for empty cells.
            var request = new SaveViewRequest(
                name,
                _viewModel.LayoutMode,
                _viewModel.Rows,
                _viewModel.Columns,
                _viewModel.Cells.Select(x => x.Camera?.Id).ToArray());
            await SaveViewWithFavoriteAsync(request, SaveViewFavoriteCheckBox.IsChecked == true);
            SaveViewPopup.IsOpen = false;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            SaveViewConfirmButton.IsEnabled = true;
            _viewModel.FooterStatus = "Не удалось сохранить вид";
        }
    }

    private async Task SaveViewWithFavoriteAsync(SaveViewRequest request, bool addFavorite)
    {
        // The saved list is shown at once. The favourite step then runs by view name, so a failure
        // there still leaves the view visible.
        SavedViewsResponse saved = await _connection.SaveViewAsync(request, _lifetime.Token);
        SetSavedViewsV2(saved);
        var (response, favoriteFailed) = await SavedViewFavorite.ApplyAsync(
            saved,
            request.Name,
            addFavorite,
            id => _connection.MutateViewAsync("set_favorite", id, null, null, null, true, _lifetime.Token, null));
        // A second render happens only when the favourite helper returned a different response
        // object.
        if (!ReferenceEquals(response, saved))
            SetSavedViewsV2(response);
        _viewModel.FooterStatus = favoriteFailed
            ? $"Вид «{request.Name}» сохранён, но добавить в избранное не удалось. Можно добавить звёздочкой в списке видов."
            : $"Вид «{request.Name}» сохранён";
    }

    private async Task RefreshSavedViewsV2Async(CancellationToken cancellationToken = default)
    {
        // Offline refreshes are skipped. All errors are swallowed, so the list keeps its last
        // content.
        if (!_connection.IsConnected) return;
        try { SetSavedViewsV2(await _connection.GetViewsAsync(cancellationToken)); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch { }
    }

    /// <summary>
    /// SetSavedViewsV2 touches UI elements, so received lists are queued to the window's
    /// dispatcher.
    /// </summary>
    private void Connection_SavedViewsReceived(SavedViewsResponse response) => Dispatcher.BeginInvoke(() => SetSavedViewsV2(response));

    private void SetSavedViewsV2(SavedViewsResponse response)
    {
        // The tree's scroll anchor is taken before the items are replaced, and it is restored only
        // when SetSavedViews reports true.
        TreeViewportAnchor? anchor = TreeViewportAnchor.Capture(SharedViewsTree);
        // The flag stays raised for the whole update, and the finally block clears it even if the
        // update throws.
        _suppressFavoriteViewSelection = true;
        try
        {
            if (_viewModel.SetSavedViews(response, _settings.FavoriteViewOrder))
            {
                anchor?.Restore();
            }
            // The stored favourite order is rewritten from what the view model now lists, so added
            // or removed favourites are kept on the next call.
            _settings.FavoriteViewOrder = [.. _viewModel.FavoriteViews.Select(x => x.Id)];
            // The received flag is set before SynchronizeRestoredViewSelection runs.
            _savedViewsReceived = true;
            SynchronizeRestoredViewSelection();
        }
        finally { _suppressFavoriteViewSelection = false; }
    }

    private void SidebarTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only the tab
        // control's own changes are handled.
        if (e.Source != SidebarTabs) return;
        PlacePtzPanelForSelectedSidebarTab();
        PersistWorkspaceNow();
    }

    private void PlacePtzPanelForSelectedSidebarTab()
    {
        if (PtzControlPanel is null || ChannelsTabGrid is null || ViewsPtzPanelHost is null) return;
        // Index 1 is the views tab. There the PTZ panel goes to row 0 of the views host; otherwise
        // it goes to row 3 of the channels grid.
        bool viewsTabSelected = SidebarTabs.SelectedIndex == 1;
        Panel targetPanel = viewsTabSelected ? ViewsPtzPanelHost : ChannelsTabGrid;
        // Nothing is moved when the panel is already in the target panel.
        if (ReferenceEquals(PtzControlPanel.Parent, targetPanel)) return;

        // An element can belong to only one panel, so detach it from the old one first.
        if (PtzControlPanel.Parent is Panel previousPanel)
            previousPanel.Children.Remove(PtzControlPanel);
        targetPanel.Children.Add(PtzControlPanel);
        Grid.SetRow(PtzControlPanel, viewsTabSelected ? 0 : 3);
    }

    private void ViewsScopeTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, ViewsScopeTabs)) return;
        PersistWorkspaceNow();
    }

    private void SharedViewTreeItem_ExpansionChanged(object sender, RoutedEventArgs e)
    {
        // Expansion events bubble up from nested items. Persist only this item's own changes.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        PersistWorkspaceNow();
    }

    private void SharedViewCollapseAll_Click(object sender, RoutedEventArgs e)
    {
        // The collapsed state is saved right away, like the other tree and tab changes.
        _viewModel.CollapseSharedViewTree();
        PersistWorkspaceNow();
    }

    private async void SharedViewCreateFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanCreateViews()) return;
        // The new folder goes under the selected folder. When a view or nothing is selected, the
        // parent is null.
        long? parentFolderId = (SharedViewsTree.SelectedItem as SavedViewTreeNodeViewModel)?.Folder?.Id;
        string? name = PromptForText("Новая папка общих видов", "Название папки", string.Empty);
        // A cancelled prompt returns null and sends nothing.
        if (name is null) return;
        await MutateViewV2Async("create_folder", null, null, parentFolderId, name, null);
    }

    private void PersonalViews_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Setting Handled when the action is refused or no view is under the pointer stops any
        // default menu from opening.
        if (!EnsureCanCreateViews()) { e.Handled = true; return; }
        ListBoxItem? item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not SavedViewDescriptor view) { e.Handled = true; return; }
        // Selecting the item highlights the row the menu acts on.
        item.IsSelected = true;
        var menu = new ContextMenu { PlacementTarget = item };
        // The menu is rebuilt on every opening, and its handlers capture the view as it was at
        // that moment, including IsFavorite for the favourite toggle.
        menu.Items.Add(CreateMenuItem("Перенести в общие", async () => await MutateViewV2Async("move_to_shared", view.Id)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Переименовать", async () =>
        {
            string? name = PromptForText("Переименовать вид", "Название вида", view.Name);
            if (name is not null) await MutateViewV2Async("rename_view", view.Id, null, null, name, null);
        }));
        menu.Items.Add(CreateMenuItem(view.IsFavorite ? "Убрать из избранного" : "Добавить в избранное",
            async () => await MutateViewV2Async("set_favorite", view.Id, null, null, null, !view.IsFavorite)));
        menu.Items.Add(CreateMenuItem("Удалить", async () =>
        {
            if (ConfirmAction("Удаление вида", $"Удалить вид «{view.Name}»?"))
                await MutateViewV2Async("delete_view", view.Id);
        }, "#F08C8C"));
        e.Handled = true;
        menu.IsOpen = true;
    }

    private async void FavoriteViewButton_Click(object sender, RoutedEventArgs e)
    {
        // The click is marked handled first, so it does not bubble on to the containing list or
        // tree item.
        e.Handled = true;
        if (!EnsureCanCreateViews()) return;
        object? context = (sender as FrameworkElement)?.DataContext;
        // The button can sit in a personal-list row or a shared-tree node. Folder nodes have no
        // View, so nothing happens for them.
        SavedViewDescriptor? view = context as SavedViewDescriptor ?? (context as SavedViewTreeNodeViewModel)?.View;
        if (view is null)
            return;
        await MutateViewV2Async("set_favorite", view.Id, null, null, null, !view.IsFavorite);
    }

    private void SharedViews_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (!EnsureCanCreateViews()) { e.Handled = true; return; }
        TreeViewItem? item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // Each node is either a folder or a view; the rename and delete handlers pick the matching
        // mutation from it.
        if (item?.DataContext is not SavedViewTreeNodeViewModel node) { e.Handled = true; return; }
        item.IsSelected = true;
        var menu = new ContextMenu { PlacementTarget = item };
        menu.Items.Add(CreateMenuItem("Переименовать", async () =>
        {
            string? name = PromptForText(node.IsFolder ? "Переименовать папку" : "Переименовать вид", node.IsFolder ? "Название папки" : "Название вида", node.Name);
            if (name is null) return;
            if (node.Folder is not null)
                await MutateViewV2Async("rename_folder", null, node.Folder.Id, null, name, null);
            else if (node.View is not null)
                await MutateViewV2Async("rename_view", node.View.Id, null, null, name, null);
        }));
        // Only view nodes get the favourite item; folders get rename and delete only.
        SavedViewDescriptor? view = node.View;
        if (view is not null)
            menu.Items.Add(CreateMenuItem(
                view.IsFavorite ? "Убрать из избранного" : "Добавить в избранное",
                async () => await MutateViewV2Async("set_favorite", view.Id, null, null, null, !view.IsFavorite)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Удалить", async () =>
        {
            string action = node.IsFolder
                ? $"Удалить папку «{node.Name}»?\nВложенные папки и виды будут перенесены на уровень выше."
                : $"Удалить вид «{node.Name}»?";
            if (!ConfirmAction("Удаление", action)) return;
            // Folder deletes send the folder id with a null view id, and view deletes send only
            // the view id.
            if (node.Folder is not null)
                await MutateViewV2Async("delete_folder", null, node.Folder.Id);
            else if (node.View is not null)
                await MutateViewV2Async("delete_view", node.View.Id);
        }, "#F08C8C"));
        e.Handled = true;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Sends one change of the saved views and shows the server's answer. Nothing is sent without
    /// the right to change views; a failure goes to the footer and leaves the lists as they were.
    /// </summary>
    private async Task MutateViewV2Async(string action, long? viewId, long? folderId = null,
        long? targetFolderId = null, string? name = null, bool? favorite = null)
    {
        if (!EnsureCanCreateViews()) return;
        try
        {
            SetSavedViewsV2(await _connection.MutateViewAsync(action, viewId, folderId, targetFolderId,
                name, favorite, _lifetime.Token, null));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error) { _viewModel.FooterStatus = "Не удалось изменить виды: " + error.Message; }
    }

    /// <summary>
    /// Views change only with the server's right to create them and a live connection; otherwise
    /// the footer says which is missing.
    /// </summary>
    private bool EnsureCanCreateViews()
    {
        if (_connection.CanCreateViews && _connection.IsConnected) return true;
        _viewModel.FooterStatus = _connection.CanCreateViews
            ? "Нет подключения к серверу"
            : "Недостаточно прав для изменения видов";
        return false;
    }

    /// <summary>
    /// Returns the trimmed text, or null when the prompt is cancelled or left blank.
    /// </summary>
    private string? PromptForText(string title, string prompt, string initialText)
    {
        var window = new TextPromptWindow(title, prompt, initialText, false) { Owner = this };
        if (window.ShowDialog() != true) return null;
        var text = window.ResultText?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private bool ConfirmAction(string title, string message)
        => new ConfirmDialogWindow(title, message, "УДАЛИТЬ") { Owner = this }.ShowDialog() == true;

    /// <summary>
    /// The action runs on click, and an error it throws goes to the footer instead of escaping the
    /// click handler. A colour such as "#F08C8C" marks a destructive item.
    /// </summary>
    private MenuItem CreateMenuItem(string header, Func<Task> action, string? foreground = null)
    {
        var item = new MenuItem { Header = header };
        if (foreground is not null)
            item.Foreground = (Brush)new BrushConverter().ConvertFromString(foreground)!;
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { _viewModel.FooterStatus = error.Message; }
        };
        return item;
    }

    /// <summary>
    /// Opens a saved view picked in the personal list, the shared tree or the favourites bar. An
    /// open operator zone keeps its grid and is left first, so the view lands in the resting state
    /// outside every zone.
    /// </summary>
    private async Task OpenSavedViewAsync(SavedViewDescriptor view)
    {
        if (_operatorWorkspaceSwitching || _applyingSavedView) return;
        if (_operatorWorkspaces.Active is not null)
        {
            RememberOperatorWorkspace();
            _operatorWorkspaces.Active = null;
        }
        await ApplySavedViewV2Async(view);
    }

    private async void SavedView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click on empty list space opens nothing.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is not SavedViewDescriptor view) return;
        e.Handled = true;
        await OpenSavedViewAsync(view);
    }

    private async void SharedViewsTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A folder keeps the tree's own double click, which expands or collapses it.
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not
            SavedViewTreeNodeViewModel { View: { } view }) return;
        e.Handled = true;
        await OpenSavedViewAsync(view);
    }
}
