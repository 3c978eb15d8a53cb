/*
 * Finishes the map package pipeline with single-scheme fetches and their publication, and opens
 * cameras chosen on the map into the grid. It also keeps the window pinned to its monitor's work
 * area when Windows reports display changes, and drives monitor enabling and the monitor menu. It
 * applies configuration snapshots, restoring workspace, tree selection and map state. Per-cell
 * preview loads and connection-lost indicators are each tracked in a dictionary of linked
 * CancellationTokenSources keyed by cell, and a finished task removes its entry only if it is
 * still the current one. Workspaces are saved per MonitorKey through a debounce timer or
 * immediately.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfPanel = System.Windows.Controls.Panel;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfPoint = System.Windows.Point;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
   /// <summary>
   /// Window message ids for system setting, display and DPI changes, all handled by
   /// WindowMessageHook.
   /// </summary>
   private const int WmSettingChange = 0x001A;
   private const int WmDisplayChange = 0x007E;
   private const int WmDpiChanged = 0x02E0;

   /// <summary>
   /// Returns true when the exact scheme version is available locally, either freshly ensured or
   /// found in the cache. Cancellation is rethrown only when this token requested it. The check
   /// after EnsureMapPackageAsync stops a cancelled run from marking the scheme ready.
   /// </summary>
   private async Task<bool> PrefetchMapPackageAsync(MapSchemeDescriptor scheme, CancellationToken cancellationToken)
   {
    try
    {
     await _connection.EnsureMapPackageAsync(scheme, cancellationToken);
     cancellationToken.ThrowIfCancellationRequested();
     _readyMapAssets[scheme.Id] = (scheme.AssetVersion,
      $"https://flightmap-data.local/{scheme.Id}/{Uri.EscapeDataString(scheme.AssetVersion)}");
     ClientDiagnostics.Write("map-prefetch", $"ready map={scheme.Id} root={scheme.IsRoot} version={scheme.AssetVersion}");
     return true;
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
     throw;
    }
    catch (Exception ex)
    {
     // Offline operation can still use an exact cached copy.
     ClientDiagnostics.Write("map-prefetch", $"failed map={scheme.Id} root={scheme.IsRoot} version={scheme.AssetVersion} {ex.Message}");
     // Only a cached copy with exactly the requested version counts here, unlike the acquire path
     // of PushMapConfigurationAsync, which accepts any cached version.
     var cached = await _connection.FindLatestCachedMapPackageAsync(scheme.Id, cancellationToken);
     if (cached is not { } value
      || !string.Equals(value.Version, scheme.AssetVersion, StringComparison.Ordinal))
     {
      return false;
     }

     _readyMapAssets[scheme.Id] = (value.Version,
      $"https://flightmap-data.local/{scheme.Id}/{Uri.EscapeDataString(value.Version)}");
     return true;
    }
   }

   /// <summary>
   /// Does nothing before the map is initialized. Unwrap makes the caller wait for the inner
   /// configuration push to finish, not just for it to be queued.
   /// </summary>
   private async Task PublishPrefetchedMapAssetsAsync(CancellationToken cancellationToken)
   {
    if (!_mapInitialized)
    {
     return;
    }

    // Marshal through the standard configuration path on the UI thread: the prefetch runs on the
    // thread pool, and the WebView2 control may be read only on its own thread.
    await Dispatcher.InvokeAsync(async () =>
    {
     if (!cancellationToken.IsCancellationRequested && MapWebView.CoreWebView2 is not null)
     {
      await PushMapConfigurationAsync();
     }
    }, DispatcherPriority.Background).Task.Unwrap();
   }

   /// <summary>
   /// Ids are resolved in the given order, unknown ids are dropped, duplicates removed and at most
   /// 64 cameras kept. The map overlay is closed before the cameras are shown.
   /// </summary>
   private async Task OpenMapCamerasAsync(IReadOnlyList<int> cameraIds)
   {
    var cameras = cameraIds
     .Select(id => _viewModel.Cameras.FirstOrDefault(camera => camera.Id == id))
     .Where(camera => camera is not null)
     .Cast<CameraItemViewModel>()
     .DistinctBy(camera => camera.Id)
     .Take(64)
     .ToArray();
    if (cameras.Length == 0)
    {
     return;
    }

    MapToggleButton.IsChecked = false;
    MapOverlay.Visibility = Visibility.Collapsed;
    // A single camera goes into the selected cell and is highlighted in the tree, then
    // subscriptions are rebuilt for it.
    if (cameras.Length == 1)
    {
     _viewModel.AssignSelected(cameras[0]);
     SelectTreeCamera(cameras[0], _sidebarVisible);
     await RebuildSubscriptionsAsync();
     return;
    }

    var (rows, columns) = MapSelectionLayout.ForCount(cameras.Length);
    _viewModel.SetLayout(rows, columns);
    // The layout is chosen from the camera count, and any cameras beyond the layout's capacity are
    // not shown.
    await ShowCameraPageAsync(cameras.Take(CurrentLayoutCapacity).ToArray(), CurrentLayoutCapacity);
   }

   /// <summary>
   /// _enforcingWorkArea blocks re-entrant calls while the window state and bounds are being
   /// changed. Minimized windows are skipped, and a maximized window is restored to Normal so the
   /// work-area bounds can take effect. refreshMonitor recomputes the area from the monitor the
   /// window is on.
   /// </summary>
   private void EnforceOperatorWorkArea(bool refreshMonitor = false)
   {
    if (_closing || _enforcingWorkArea || WindowState == WindowState.Minimized)
    {
     return;
    }

    _enforcingWorkArea = true;
    try
    {
     if (WindowState != WindowState.Normal)
     {
      WindowState = WindowState.Normal;
     }
     if (refreshMonitor)
     {
      _operatorWorkArea = ScreenWorkArea.FromWindow(this);
     }
     _operatorWorkArea.Apply(this);
    }
    finally
    {
     _enforcingWorkArea = false;
    }
   }

   /// <summary>
   /// The hook never sets handled and returns zero, so the messages still reach normal processing.
   /// </summary>
   private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
   {
    switch (message)
    {
     case WmSettingChange:
     case WmDisplayChange:
     case WmDpiChanged:
      QueueDisplayResize();
     break;
    }

    return IntPtr.Zero;
   }

   /// <summary>
   /// The flag coalesces a burst of messages into one queued refresh. It is cleared when the action
   /// runs, so messages arriving after that queue another. Displays are refreshed first so the work
   /// area is recomputed against current monitors.
   /// </summary>
   private void QueueDisplayResize()
   {
    if (Interlocked.Exchange(ref _displayResizePending, 1) != 0)
    {
     return;
    }

    Dispatcher.BeginInvoke(new Action(() =>
    {
     Interlocked.Exchange(ref _displayResizePending, 0);
     _monitorCoordinator.RefreshDisplays();
     EnforceOperatorWorkArea(refreshMonitor: true);
    }), DispatcherPriority.ContextIdle);
   }

   /// <summary>
   /// The new area is always stored but applied only while this monitor is enabled.
   /// </summary>
   internal void UpdateMonitorWorkArea(ScreenWorkArea workArea)
   {
    _operatorWorkArea = workArea;
    if (IsMonitorEnabled)
    {
     EnforceOperatorWorkArea();
    }
   }

   /// <summary>
   /// Calls that do not change the state are ignored. On disable the workspace is saved before the
   /// window hides and playback stops. On enable the window is shown and positioned before
   /// subscriptions are rebuilt. The menu is refreshed in both cases.
   /// </summary>
   internal async void SetMonitorEnabled(bool enabled)
   {
    if (IsMonitorEnabled == enabled)
    {
     return;
    }

    IsMonitorEnabled = enabled;
    if (!enabled)
    {
     PersistWorkspaceNow();
     Hide();
     await StopPlaybackAsync(true);
    }
    else
    {
     Show();
     Activate();
     EnforceOperatorWorkArea();
     await RebuildSubscriptionsAsync();
    }

    RefreshMonitorMenu();
   }

   /// <summary>
   /// The rebuild runs without being awaited, and only while this monitor is enabled.
   /// </summary>
   internal void SetSharedConnectionState(bool connected)
   {
    _viewModel.SetConnected(connected);
    if (connected && IsMonitorEnabled)
    {
     _ = RebuildSubscriptionsAsync();
    }
   }

   /// <summary>
   /// Holding _playbackGate keeps the stop from overlapping other playback operations that use the
   /// same gate.
   /// </summary>
   internal async Task StopPlaybackForRouteChangeAsync()
   {
    await _playbackGate.WaitAsync();
    try
    {
     await StopPlaybackCoreAsync(false);
    }
    finally
    {
     _playbackGate.Release();
    }
   }

   internal Task RebuildPlaybackForRouteChangeAsync() => RebuildSubscriptionsAsync();

   /// <summary>
   /// The flag is set before Close() so it is already true while the window closes.
   /// </summary>
   internal void CloseFromCoordinator()
   {
    _closingFromCoordinator = true;
    Close();
   }

   /// <summary>
   /// Marshals itself onto the UI thread when needed. The menu is rebuilt from scratch on every
   /// call and hidden, and unchecked, when there is at most one monitor.
   /// </summary>
   private void RefreshMonitorMenu()
   {
    if (!Dispatcher.CheckAccess())
    {
     Dispatcher.BeginInvoke(new Action(RefreshMonitorMenu));
     return;
    }

    var monitors = _monitorCoordinator.Monitors;
    MonitorMenuButton.Visibility = monitors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    if (monitors.Count <= 1)
    {
     MonitorMenuButton.IsChecked = false;
    }
    MonitorMenuItems.Children.Clear();
    foreach (var monitor in monitors)
    {
     // The current monitor is matched by key case-insensitively and marked with an extra label in
     // the third column.
     var active = _monitorCoordinator.IsActive(monitor.Key);
     var isCurrent = monitor.Key.Equals(MonitorKey, StringComparison.OrdinalIgnoreCase);
     var grid = new Grid();
     grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
     grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
     grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
     grid.Children.Add(new Ellipse
     {
      Width = 7,
      Height = 7,
      VerticalAlignment = VerticalAlignment.Center,
      Fill = active
       ? Brushes.LimeGreen
       : new SolidColorBrush(Color.FromRgb(76, 88, 95))
     });
     var label = new TextBlock
     {
      Text = $"Монитор {monitor.Number}",
      FontSize = 11,
      FontWeight = FontWeights.SemiBold,
      Foreground = Brushes.White,
      VerticalAlignment = VerticalAlignment.Center
     };
     Grid.SetColumn(label, 1);
     grid.Children.Add(label);
     if (isCurrent)
     {
      var marker = new TextBlock
      {
       Text = "ЭТОТ",
       FontSize = 8,
       FontWeight = FontWeights.Bold,
       Foreground = new SolidColorBrush(Color.FromRgb(104, 210, 248)),
       VerticalAlignment = VerticalAlignment.Center
      };
      Grid.SetColumn(marker, 2);
      grid.Children.Add(marker);
     }
     // An active item is disabled when it is the only active monitor, so the last one cannot be
     // switched off. Example: with ActiveCount 1, the active item gets IsEnabled false.
     var item = new ToggleButton
     {
      Tag = monitor.Key,
      Content = grid,
      IsChecked = active,
      IsEnabled = !active || _monitorCoordinator.ActiveCount > 1,
      Style = (Style)FindResource("MonitorChoiceToggleStyle")
     };
     item.Click += MonitorChoice_Click;
     MonitorMenuItems.Children.Add(item);
    }
   }

   private void MonitorChoice_Click(object sender, RoutedEventArgs e)
   {
    if (sender is ToggleButton { Tag: string key })
    {
     _monitorCoordinator.Toggle(key);
    }
   }

   /// <summary>
   /// Selection key and tree scroll are captured before the tree is rebuilt so they can be restored
   /// afterwards. _isApplyingConfiguration suppresses the saved-view reset and tree sync that
   /// camera changes would otherwise trigger in cell handlers. UI permissions, hardware wall and
   /// map updates follow. Wall restore and subscriptions happen only while connected.
   /// </summary>
   private async Task ApplyConfigurationAsync(ConfigurationSnapshotMessage snapshot)
   {
    var selectedStableKey = _selectedTreeNode?.StableKey;
    var treeScroll = TreeViewportAnchor.Capture(CameraTree);
    _isApplyingConfiguration = true;
    try
    {
     // A snapshot without maps becomes an empty configuration, which makes the prefetch clear all
     // ready map assets and stop.
     _mapConfiguration = snapshot.Maps ?? new MapConfigurationDescriptor(
      Array.Empty<MapSchemeDescriptor>(),
      Array.Empty<MapPortalDescriptor>(),
      Array.Empty<MapLabelDescriptor>());
     ScheduleMapPackagePrefetch();
     _accessControlDevices = snapshot.AccessControlDevices ?? Array.Empty<AccessControlDeviceDescriptor>();
     _viewModel.SetConfiguration(snapshot);
     // The watermark is the username alone, or the username and client IP separated by a middle
     // dot.
     var watermarkIdentity = string.IsNullOrWhiteSpace(_connection.ClientIpAddress)
      ? _lastUsername
      : _lastUsername + "  ·  " + _connection.ClientIpAddress;
     _viewModel.ArchiveWatermarkIdentity = watermarkIdentity;
     // Seed the recording states already known to the connection.
     foreach (var state in _connection.LatestRecordingStates)
     {
      _recordingStates[state.CameraId] = state;
     }
     // Each cell leaves archive mode if archive viewing is no longer allowed, and has its cached
     // motion and recording states reapplied.
     foreach (var cell in _viewModel.Cells)
     {
      // Leave archive mode where archive viewing is no longer allowed.
      if (cell.IsArchiveMode && !cell.CanViewArchive)
      {
       ClearArchiveModeV2(cell);
      }
      ApplyCachedMotionState(cell);
      ApplyCachedRecordingState(cell);
     }
     ArchiveExportButton.Visibility = snapshot.Cameras.Any(camera => camera.CanExportArchive)
      ? Visibility.Visible
      : Visibility.Collapsed;
     if (!_workspaceRestored)
     {
      RestoreWorkspace();
     }
     if (_viewModel.RebuildCameraTree(CameraSearchBox.Text))
     {
      // Multi-selection is pruned of cameras the new configuration no longer contains, before the
      // previous tree node is looked up again by its stable key.
      _treeMultiSelectionIds.RemoveWhere(id => !_viewModel.Cameras.Any(camera => camera.Id == id));
      ApplyTreeMultiSelection();
      _selectedTreeNode = FindTreeNode(_viewModel.CameraTree, selectedStableKey);
      if (_selectedTreeNode is not null)
      {
       _selectedTreeNode.IsSelected = true;
      }
      treeScroll?.Restore();
     }
    }
    finally
    {
     _isApplyingConfiguration = false;
    }

    UpdateTreeSortControls();
    HardwareWallMenuButton.Visibility = snapshot.CanControlVideoWalls ? Visibility.Visible : Visibility.Collapsed;
    _viewModel.CanUseAccessControl = _connection.CanUseAccessControl;
    if (!snapshot.CanControlVideoWalls && _hardwareWallActive)
    {
     await CloseHardwareWallAsync();
    }
    if (_mapInitialized)
    {
     await PushMapConfigurationAsync();
     await PushMapCamerasAsync();
     if (MapOverlay.Visibility == Visibility.Visible)
     {
      // Re-subscribing to access-control states is best effort and failures are ignored.
      try { await _connection.SetAccessControlSubscriptionAsync(true, _lifetime.Token); } catch { }
     }
    }

    if (!_connection.IsConnected)
    {
     return;
    }

    // The wall remembered in the restored workspace is reopened once, after which the flag is
    // cleared.
    if (_restoreHardwareWall)
    {
     _restoreHardwareWall = false;
     await OpenHardwareWallAsync();
    }

    await RebuildSubscriptionsAsync();
    UpdateGlobalArchiveToggleStateV2();
   }

   /// <summary>
   /// The state is cached and pushed on the dispatcher thread, so the map receives states in
   /// arrival order.
   /// </summary>
   private void Connection_AccessControlStateReceived(AccessControlPointStateMessage state)
   {
    _ = Dispatcher.BeginInvoke(new Action(() =>
    {
     _accessControlStates[state.PointId] = state;
     _ = ApplyAccessControlStateToMapAsync(state);
    }));
   }

   /// <summary>
   /// Does nothing before the map is initialized, and script failures are swallowed.
   /// </summary>
   private async Task ApplyAccessControlStateToMapAsync(AccessControlPointStateMessage state)
   {
    if (!_mapInitialized || MapWebView.CoreWebView2 is null) return;
    try
    {
     var json = JsonSerializer.Serialize(state, FlightProtocol.Json);
     await MapWebView.ExecuteScriptAsync("window.flightMapAccessControlState?.(" + json + ");");
    }
    catch
    {
     // The viewport may be torn down between queue and JavaScript dispatch.
    }
   }

   /// <summary>
   /// Only Camera changes are handled. Outside view, configuration or fullscreen transitions, a
   /// manual change clears the saved-view selection. Cached motion and recording states are
   /// reapplied at DataBind priority so they land after the new binding settles. A cell that
   /// already has a camera starts its preview at once.
   /// </summary>
   private void AttachWorkspaceCell(CameraCellViewModel cell)
   {
    cell.PropertyChanged += (_, args) =>
    {
     if (args.PropertyName != nameof(CameraCellViewModel.Camera))
     {
      return;
     }
     BeginCellPreviewLoad(cell);
     if (!_applyingSavedView && !_isApplyingConfiguration && !_fullscreenPresentationTransition)
     {
      _viewModel.SelectedFavoriteView = null;
      _activeWorkstationViewId = null;
     }
     ScheduleWorkspaceSave();
     _ = Dispatcher.BeginInvoke(new Action(() =>
     {
      ApplyCachedMotionState(cell);
      ApplyCachedRecordingState(cell);
     }), DispatcherPriority.DataBind);
     if (!_isApplyingConfiguration && ReferenceEquals(cell, _viewModel.SelectedCell))
     {
      SelectTreeCamera(cell.Camera, _sidebarVisible);
     }
    };
    if (cell.Camera is not null)
    {
     BeginCellPreviewLoad(cell);
    }
   }

   /// <summary>
   /// Restarting clears any connection-lost indicator and cancels the previous request for this
   /// cell. A cached last frame, sub stream preferred over main, is shown immediately while a fresh
   /// preview is fetched under a lifetime tracked per cell.
   /// </summary>
   private void BeginCellPreviewLoad(CameraCellViewModel cell)
   {
    MarkCellConnectionRestored(cell);
    if (_cellPreviewRequests.Remove(cell, out var previous))
    {
     previous.Cancel();
     previous.Dispose();
    }

    cell.IsPreviewFrame = false;
    if (cell.Camera is null || cell.IsArchiveMode || _closing)
    {
     return;
    }

    var cameraId = cell.Camera.Id;
    if (_lastFrames.TryGetValue((cameraId, StreamQuality.Sub), out var firstPreview)
     || _lastFrames.TryGetValue((cameraId, StreamQuality.Main), out firstPreview))
    {
     cell.Frame = firstPreview;
     cell.IsPreviewFrame = true;
    }

    var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    _cellPreviewRequests[cell] = lifetime;
    _ = LoadCellPreviewAsync(cell, cameraId, lifetime);
   }

   private void MarkCellConnectionRestored(CameraCellViewModel cell)
   {
    if (_connectionLostIndicators.Remove(cell, out var pending))
    {
     pending.Cancel();
    }
    cell.IsConnectionLost = false;
   }

   /// <summary>
   /// At most one indicator is pending per cell. The delay is 5 seconds when a live frame is
   /// showing and 12 seconds when only a preview or nothing is showing.
   /// </summary>
   private void ScheduleCellConnectionLost(CameraCellViewModel cell)
   {
    if (cell.Camera is null || cell.IsArchiveMode || _closing || _connectionLostIndicators.ContainsKey(cell))
    {
     return;
    }

    var delay = cell.Frame is not null && !cell.IsPreviewFrame
     ? TimeSpan.FromSeconds(5)
     : TimeSpan.FromSeconds(12);
    var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    _connectionLostIndicators[cell] = lifetime;
    _ = ShowConnectionLostAfterDelayAsync(cell, lifetime, delay);
   }

   /// <summary>
   /// After the delay the indicator is set on the UI thread unless the request was cancelled, the
   /// cell is empty or in archive mode, or it is playing. The finally removes the entry only if a
   /// newer request has not replaced it, and always disposes this source.
   /// </summary>
   private async Task ShowConnectionLostAfterDelayAsync(
    CameraCellViewModel cell,
    CancellationTokenSource lifetime,
    TimeSpan delay)
   {
    try
    {
     await Task.Delay(delay, lifetime.Token);
     await Dispatcher.InvokeAsync(() =>
     {
      if (lifetime.IsCancellationRequested || cell.Camera is null || cell.IsArchiveMode || cell.IsPlaying)
      {
       return;
      }

      cell.IsConnectionLost = true;
     }, DispatcherPriority.Background, lifetime.Token);
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
     await Dispatcher.InvokeAsync(() =>
     {
      if (_connectionLostIndicators.TryGetValue(cell, out var current) && ReferenceEquals(current, lifetime))
      {
       _connectionLostIndicators.Remove(cell);
      }
      lifetime.Dispose();
     });
    }
   }

   /// <summary>
   /// The JPEG is decoded to 640 pixels wide. OnLoad reads it fully before the stream is disposed,
   /// and Freeze makes the bitmap usable across threads. Any failure leaves the cell unchanged.
   /// Cleanup follows the same replacement-safe pattern as the connection-lost indicator.
   /// </summary>
   private async Task LoadCellPreviewAsync(CameraCellViewModel cell, int cameraId, CancellationTokenSource lifetime)
   {
    try
    {
     var fetched = await _connection.GetCameraPreviewAsync(cameraId, lifetime.Token);
     if (fetched is not { } preview || lifetime.IsCancellationRequested)
     {
      return;
     }

     using var stream = new MemoryStream(preview.Jpeg, writable: false);
     var bitmap = new BitmapImage();
     bitmap.BeginInit();
     bitmap.CacheOption = BitmapCacheOption.OnLoad;
     bitmap.DecodePixelWidth = 640;
     bitmap.StreamSource = stream;
     bitmap.EndInit();
     bitmap.Freeze();
     await Dispatcher.InvokeAsync(() =>
     {
      if (!lifetime.IsCancellationRequested)
      {
       cell.Frame = bitmap;
       cell.IsPreviewFrame = true;
      }
     }, DispatcherPriority.Background, lifetime.Token);
    }
    catch (OperationCanceledException)
    {
    }
    catch
    {
    }
    finally
    {
     await Dispatcher.InvokeAsync(() =>
     {
      if (_cellPreviewRequests.TryGetValue(cell, out var current) && ReferenceEquals(current, lifetime))
      {
       _cellPreviewRequests.Remove(cell);
      }
      lifetime.Dispose();
     });
    }
   }

   /// <summary>
   /// The restored flag is set first, so saving is enabled even when this monitor has no saved
   /// workspace. Modes "6", "8" and "13" are special layouts. Otherwise rows and columns are
   /// clamped to 1–8, for example Rows 12 becomes 8.
   /// </summary>
   private void RestoreWorkspace()
   {
    _workspaceRestored = true;
    if (!_settings.MonitorWorkspaces.TryGetValue(MonitorKey, out var workspace))
    {
     return;
    }

    _pendingRestoredViewSelection = workspace;
    _restoreHardwareWall = workspace.HardwareWallOpen;
    _rememberedHardwareWallId = workspace.HardwareWallId;
    if (workspace.LayoutMode == "6" || workspace.LayoutMode == "8" || workspace.LayoutMode == "13")
    {
     _viewModel.SetSpecialLayout(workspace.LayoutMode);
    }
    else
    {
     _viewModel.SetLayout(Math.Clamp(workspace.Rows, 1, 8), Math.Clamp(workspace.Columns, 1, 8));
    }
    foreach (var cell in _viewModel.Cells)
    {
     cell.Camera = null;
    }

    // Cameras are assigned by index up to the smaller of the saved list and the cell count. Null
    // ids and unknown ids leave the cell empty.
    for (var index = 0; index < Math.Min(workspace.CameraIds.Count, _viewModel.Cells.Count); index++)
    {
     var id = workspace.CameraIds[index];
     if (id.HasValue)
     {
      var cameraId = id.Value;
      _viewModel.Cells[index].Camera = _viewModel.Cameras.FirstOrDefault(x => x.Id == cameraId);
     }
    }

    _viewModel.SelectedCell = _viewModel.Cells.FirstOrDefault();
    _viewModel.RefreshLayoutMembership();
    _viewModel.RefreshActiveStreams();
    _sidebarVisible = workspace.IsSidebarVisible;
    SidebarColumn.Width = _sidebarVisible ? new GridLength(350) : new GridLength(0);
    SidebarColumn.MinWidth = _sidebarVisible ? 280 : 0;
    SidebarTabs.SelectedIndex = workspace.SidebarTab == "views" ? 1 : 0;
    ViewsScopeTabs.SelectedIndex = workspace.ViewsSection == "shared" ? 1 : 0;
    _viewModel.SetSharedViewExpansionState(workspace.ExpandedSharedViewFolderIds);
    SynchronizeRestoredViewSelection();
   }

   /// <summary>
   /// Restarting the timer debounces saves, so a burst of changes produces one write.
   /// </summary>
   private void ScheduleWorkspaceSave()
   {
    if (!_workspaceRestored || _closing)
    {
     return;
    }

    _workspaceSaveTimer.Stop();
    _workspaceSaveTimer.Start();
   }

   /// <summary>
   /// The pending debounced save is cancelled because the state is written now. When full screen is
   /// active, the layout captured before it is stored. Settings are then saved and the workstation
   /// state reported.
   /// </summary>
   internal void PersistWorkspaceNow()
   {
    if (!_workspaceRestored)
    {
     return;
    }

    _workspaceSaveTimer.Stop();
    // Full screen is a transient presentation mode; persist the layout from before it.
    var layout = _layoutBeforeFullscreen;
    _settings.MonitorWorkspaces[MonitorKey] = new MonitorWorkspaceSettings
    {
     LayoutMode = layout?.LayoutMode ?? _viewModel.LayoutMode,
     Rows = layout?.Rows ?? _viewModel.Rows,
     Columns = layout?.Columns ?? _viewModel.Columns,
     CameraIds = (layout?.CameraIds ?? _viewModel.Cells.Select(x => x.Camera?.Id)).ToList(),
     IsSidebarVisible = _sidebarVisible,
     HardwareWallOpen = _hardwareWallActive || _restoreHardwareWall,
     HardwareWallId = _rememberedHardwareWallId,
     SidebarTab = SidebarTabs.SelectedIndex == 1 ? "views" : "channels",
     ViewsSection = ViewsScopeTabs.SelectedIndex == 1 ? "shared" : "personal",
     ExpandedSharedViewFolderIds = _viewModel.GetExpandedSharedViewFolderIds().ToList(),
     SavedViewId = _activeWorkstationViewId,
     ViewSelectionPersisted = true
    };
    _monitorCoordinator.SaveClientSettings();
    _monitorCoordinator.ReportWorkstationState();
   }

   internal WorkstationMonitorDescriptor GetWorkstationMonitorDescriptor(string name, bool active = true)
   {
    return new WorkstationMonitorDescriptor(
     MonitorKey,
     name,
     _viewModel.Rows,
     _viewModel.Columns,
     _viewModel.LayoutMode,
     _activeWorkstationViewId,
     active);
   }

   /// <summary>
   /// Distinct camera ids of occupied cells, in cell order.
   /// </summary>
   internal IReadOnlyList<int> GetWorkstationCameraIds()
   {
    return _viewModel.Cells
     .Where(cell => cell.Camera is not null)
     .Select(cell => cell.Camera!.Id)
     .Distinct()
     .ToArray();
   }

   internal Task ApplyRemoteViewAsync(SavedViewDescriptor view) => ApplySavedViewV2Async(view);

}
