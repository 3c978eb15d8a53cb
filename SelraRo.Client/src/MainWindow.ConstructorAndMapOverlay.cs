/*
 * Runs the operator's main window: it joins the server connection, a set of dispatcher timers and
 * an embedded WebView2 map around one `MainViewModel`. The constructor builds the view model,
 * subscribes to connection events and starts two timers. One draws decoded frames about thirty
 * times a second; the other advances the archive clock every 50 ms. Server events are marshalled
 * onto the window's dispatcher, so the dictionaries and sets below are only touched from the UI
 * thread, except the map asset dictionary, which is concurrent. The map is built lazily on first
 * toggle; after navigation it polls until the page's bridge functions exist, then pushes data to
 * it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using Win32 = Microsoft.Win32;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfPoint = System.Windows.Point;
using WpfImage = System.Windows.Controls.Image;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using System.Windows.Shapes;
using Path = System.IO.Path;
using WpfVisibility = System.Windows.Visibility;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds at most one tuple per cell, since a later write for the same cell replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<CameraCellViewModel, (int CameraId, string SourceKey, DateTimeOffset Cursor, ArchiveFrameHistory History)>
        _steppedArchiveFrames = new();

    private readonly HashSet<CameraCellViewModel> _snapshotRequests = new();
    private readonly OperatorWorkspaceSession _operatorWorkspaces = new();
    private readonly ObservableCollection<HardwareWallWorkspace.Choice> _wallScenes = new();
    /// <summary>
    /// The decoder render tick walks a copy of these values, so entries may be added or removed
    /// while frames are being drawn.
    /// </summary>
    private readonly Dictionary<int, PlaybackSlot> _playbackSessions = new();
    private readonly Dictionary<CameraCellViewModel, PendingArchiveCursorRequest>
        _archiveCursorRequests = new();
    private readonly HashSet<int> _legacyRecorderArchiveCameras = new();
    private readonly HashSet<int> _v2RecorderArchiveCameras = new();
    private readonly HashSet<int> _cadenceRecorderArchiveCameras = new();

    private readonly Dictionary<int, Task> _bufferedArchiveRetirements = new();
    private readonly Dictionary<int, MotionStateMessage> _motionStates = new();
    private readonly Dictionary<int, RecordingStateMessage> _recordingStates = new();
    /// <summary>
    /// Keyed by both camera and quality, so one camera's frames at different stream qualities are
    /// kept apart.
    /// </summary>
    private readonly Dictionary<(int CameraId, StreamQuality Quality), BitmapSource>
        _lastFrames = new();
    private readonly Dictionary<CameraCellViewModel, CancellationTokenSource> _cellPreviewRequests = new();
    private readonly Dictionary<CameraCellViewModel, CancellationTokenSource> _connectionLostIndicators = new();
    /// <summary>
    /// A single permit, so at most one caller holds this gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _playbackGate = new(1, 1);
    private readonly PcmAudioOutput _audioOutput = new();
    /// <summary>
    /// Its token ends the map bridge polling and is passed to the access-control subscription
    /// request.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private string _lastEndpoint = "";
    private string _lastUsername = "";
    private string _lastPassword = "";
    private bool _sidebarVisible = true;
    private bool _topBarVisible = true;

    public bool IsMonitorEnabled { get; private set; } = true;
    private readonly HashSet<int> _treeMultiSelectionIds = new();
    /// <summary>
    /// Starts five seconds before the moment the window was constructed.
    /// </summary>
    private DateTimeOffset _archiveCursorUtc = DateTimeOffset.UtcNow.AddSeconds(-5);
    private int _archiveDirection = 1;
    private double _archiveSpeed = 1.0;
    private int _archiveSpeedIndex = 1;
    private TimeSpan _archiveViewDuration = TimeSpan.FromDays(1);
    private readonly Dictionary<(int Camera, long Frame), ArchivePreviewCacheItem> _archivePreviewCache = new();
    /// <summary>
    /// Records preview cache keys in the order they were added, beside the dictionary that holds
    /// the items.
    /// </summary>
    private readonly Queue<(int Camera, long Frame)> _archivePreviewCacheOrder = new();

    private readonly Dictionary<ArchiveTimelineControl, CancellationTokenSource>
        _archivePreviewRequests = new();
    /// <summary>
    /// Four permits, so at most four callers hold the decode gate at once.
    /// </summary>
    private readonly SemaphoreSlim _archivePreviewDecodeGate = new(4, 4);
    /// <summary>
    /// MinValue makes the first check succeed at once, because now minus MinValue is far more than
    /// the 10-second interval.
    /// </summary>
    private DateTimeOffset _lastArchiveTailRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastArchiveHealthCheckUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Holds the local, not UTC, date, and is compared on each archive clock tick to catch the
    /// change at local midnight.
    /// </summary>
    private DateOnly _archiveWatermarkDate = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Starts empty, so the map bridge diagnostics report zero schemes until a configuration
    /// arrives.
    /// </summary>
    private MapConfigurationDescriptor _mapConfiguration = new([], [], []);
    private IReadOnlyList<AccessControlDeviceDescriptor> _accessControlDevices = [];
    private readonly Dictionary<long, AccessControlPointStateMessage> _accessControlStates = new();
    private readonly SemaphoreSlim _mapConfigurationPushGate = new(1, 1);
    /// <summary>
    /// A `ConcurrentDictionary`, so it can be read and written from more than one thread without
    /// taking a lock.
    /// </summary>
    private readonly ConcurrentDictionary<long, (string Version, string BaseUrl)> _readyMapAssets = new();
    private readonly object _mapPackagePrefetchSync = new();
    private string _mapPackagePrefetchFingerprint = string.Empty;

    public MainWindow(ClientSettings settings, ServerConnection connection,
                      string endpoint, string username, string password,
                      ScreenWorkArea targetWorkArea, string monitorKey, MultiMonitorCoordinator monitorCoordinator)
    {
        _settings = settings;
        _connection = connection; _monitorCoordinator = monitorCoordinator; MonitorKey = monitorKey;
        _lastEndpoint = endpoint; _lastUsername = username; _lastPassword = password;
        _operatorWorkArea = targetWorkArea;
        // Must run before any named element such as `ClientVersionText` is touched, because
        // `InitializeComponent` creates those elements.
        InitializeComponent();
        ClientVersionText.Text = ClientProductInfo.Version;
        CurrentUsernameText.Text = username;
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        // The view model is set up fully before it becomes the `DataContext`, so bindings first
        // see it with the login hidden.
        _viewModel = new MainViewModel(_settings); InitializeViewReordering(); _viewModel.IsLoginVisible = false; DataContext = _viewModel;
        InitializeOperatorWorkspaces();
        PlacePtzPanelForSelectedSidebarTab();
        _monitorCoordinator.SystemMetrics.Updated += SystemMetrics_Updated;
        // Each tick stops the timer before saving, so a start leads to exactly one save 600 ms
        // later.
        _workspaceSaveTimer = new(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(600) };
        _workspaceSaveTimer.Tick += (_, _) =>
        {
            _workspaceSaveTimer.Stop();
            PersistWorkspaceNow();
        };
        // The tree preview appears after 320 ms and hides after 240 ms. The hide timer runs at
        // Input priority, ahead of the Background-priority show timer.
        _cameraTreePreviewTimer = new(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(320) };
        _cameraTreePreviewTimer.Tick += async (_, _) =>
        {
            _cameraTreePreviewTimer.Stop();
            await ShowCameraTreePreviewAsync();
        };
        _cameraTreePreviewHideTimer = new(DispatcherPriority.Input, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(240) };
        _cameraTreePreviewHideTimer.Tick += (_, _) =>
        {
            _cameraTreePreviewHideTimer.Stop();
            HideCameraTreePreview();
        };
        // Layout changes fork the operator workspace only when a user made them. While a saved
        // view is being applied or fullscreen is changing, they are saved but not forked, and the
        // return skips the selection handling below.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.Rows)
                or nameof(MainViewModel.Columns)
                or nameof(MainViewModel.LayoutMode))
            {
                if (!_applyingSavedView && !_fullscreenPresentationTransition) ForkOperatorWorkspaceForEdit();
                ScheduleWorkspaceSave();
                return;
            }
            // Syncing the tree to the selected cell is skipped while a configuration is being
            // applied, so applying one doesn't move the tree selection.
            if (args.PropertyName == nameof(MainViewModel.SelectedCell)
                && !_isApplyingConfiguration)
            {
                SelectTreeCamera(_viewModel.SelectedCell?.Camera, _sidebarVisible);
                UpdateAudioRouting();
            }
        };
        _viewModel.Cells.CollectionChanged += (_, args) =>
        {
            // `NewItems` is null for some collection actions, such as Reset, so the check avoids
            // iterating null.
            if (args.NewItems != null)
                foreach (CameraCellViewModel cell in args.NewItems) AttachWorkspaceCell(cell);
            ScheduleWorkspaceSave();
        };
        // `CollectionChanged` only reports later additions, so cells that already exist are
        // attached here once.
        foreach (CameraCellViewModel cell in _viewModel.Cells) AttachWorkspaceCell(cell);
        SourceInitialized += (_, _) =>
        {
            // The window handle only exists after `SourceInitialized`, which is why the message
            // hook is added here and not in the constructor.
            _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowSource?.AddHook(WindowMessageHook);
            EnforceOperatorWorkArea();
        };
        // The work area is enforced again after every move, resize and state change, so the window
        // is pulled back each time it leaves its assigned area.
        LocationChanged += (_, _) => EnforceOperatorWorkArea();
        SizeChanged += (_, _) => EnforceOperatorWorkArea();
        StateChanged += (_, _) => EnforceOperatorWorkArea();
        Activated += (_, _) => UpdateAudioRouting();
        Deactivated += (_, _) => UpdateAudioRouting();
        // Out-of-range saved values are corrected in place: for example, a threshold of 50 becomes
        // 100 and a buffer of 2000 ms becomes 1500 ms.
        _settings.MainStreamWidthThresholdPixels =
            Math.Clamp(_settings.MainStreamWidthThresholdPixels, 100, 8_000);
        _settings.ManualLiveBufferMilliseconds =
            Math.Clamp(_settings.ManualLiveBufferMilliseconds, 0, 1500);
        _qualityEvaluationTimer = new(
            DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(180) };
        // The timer stops itself first, so the subscriptions are rebuilt once per start, 180 ms
        // after it.
        _qualityEvaluationTimer.Tick += async (_, _) =>
        { _qualityEvaluationTimer.Stop(); await RebuildSubscriptionsAsync(false); };
        // 333,333 ticks is 33.3 ms, which gives about 30 render ticks a second.
        _decoderRenderTimer = new(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromTicks(333_333)
        };
        _decoderRenderTimer.Tick += (_, _) =>
        {
            var now = Environment.TickCount64;
            // `TickCount64` limits meter updates to one every 80 ms or more. Every audio-enabled
            // cell shows the same shared output level, and other cells show 0.
            if (now - _lastAudioMeterUpdate >= 80)
            {
                _lastAudioMeterUpdate = now;
                foreach (CameraCellViewModel cell in _viewModel.Cells)
                    cell.AudioLevel = cell.IsAudioEnabled ? _audioOutput.Level : 0;
            }
            // Both the slots and each slot's sessions are copied with `ToArray`, so a change to
            // either during rendering does not break the enumeration.
            foreach (PlaybackSlot cell in _playbackSessions.Values.ToArray())
            {
                foreach (var session in cell.AllSessions().ToArray()) RenderDecoderFrame(cell, session);
            }
        };
        _decoderRenderTimer.Start();

        _archiveClockTimer = new(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _archiveClockTimer.Tick += (_, _) =>
        {
            // The whole tick is skipped while operator workspaces are switching.
            if (_operatorWorkspaceSwitching) return;
            var now = DateTimeOffset.UtcNow;
            var watermarkDate = DateOnly.FromDateTime(DateTime.Now);
            if (watermarkDate != _archiveWatermarkDate)
            {
                _archiveWatermarkDate = watermarkDate;
                foreach (CameraCellViewModel cell in _viewModel.Cells)
                    cell.RefreshArchiveWatermarkDate();
            }
            // Tails are refreshed at most once every 10 seconds, and only while some cell is in
            // archive mode. The task is not awaited, so a slow refresh never blocks the clock.
            if (now - _lastArchiveTailRefreshUtc >= TimeSpan.FromSeconds(10) &&
                _viewModel.Cells.Any(cell => cell.IsArchiveMode))
            {
                _lastArchiveTailRefreshUtc = now;
                _ = RefreshOpenArchiveTailsV2Async();
            }
            // Everything below runs only during archive playback. The health check is throttled to
            // once a second, the same way as the tail refresh.
            if (!_archivePlaying) return;
            if (now - _lastArchiveHealthCheckUtc >= TimeSpan.FromSeconds(1))
            {
                _lastArchiveHealthCheckUtc = now;
                _ = EnsureArchivePlaybackHealthAsync();
            }
            // The cursor moves only once the clock is primed or the archive wall is on.
            if (!_archiveClockPrimed && !_archiveWallEnabled) return;
            UpdateArchiveCursorForPlaybackTickV2(now);
            EnsureArchiveSegmentPrefetch();
            PromoteReadyArchivePrefetchesAtBoundary();
            var reconnect = false;
            foreach (CameraCellViewModel cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
                reconnect |= ReconcileArchiveClockCellV2(cell);
            if (reconnect) _ = RebuildSubscriptionsAsync(false);
            CameraCellViewModel[] visiblePlaybackCells = _viewModel.Cells
                .Where(x => x.IsArchiveMode && x.IsVisibleInWall)
                .ToArray();
            // The wall is exhausted in one of two ways. In wall mode, every visible cell sits in a
            // known gap and no later wall record exists. Otherwise, no visible cell has a buffered
            // player that is not waiting for a record.
            var wallExhausted = _archiveWallEnabled
                ? visiblePlaybackCells.All(cell => IsKnownWallGap(cell, _archiveCursorUtc)) &&
                  NextArchiveWallRecord(_archiveCursorUtc) is null
                : !visiblePlaybackCells.Any(cell => HasBufferedArchivePlayerV2(cell) && !cell.IsArchiveWaitingForRecord);
            // `All` is true for an empty array, so the length check keeps an empty wall from
            // jumping. The jump to the nearest record happens only when no visible cell has a
            // record at the cursor.
            if (wallExhausted &&
                visiblePlaybackCells.Length != 0 &&
                visiblePlaybackCells.All(x => !x.HasRecordAt(_archiveCursorUtc)))
            {
                _ = MoveArchiveCursorToNearestRecordV2Async(true);
            }
        };
        // The clock is restarted before its timer starts, so the first tick uses the restarted
        // state.
        RestartArchiveClock(); _archiveClockTimer.Start();
        // Connection events are re-posted with `BeginInvoke`, so their handlers run on this
        // window's dispatcher thread. Saved views and access-control states are instead handled by
        // methods that are subscribed directly.
        _connection.ConfigurationReceived += x => Dispatcher.BeginInvoke(() => ApplyConfigurationAsync(x));
        _connection.StreamStateReceived += x => Dispatcher.BeginInvoke(() => ApplyStreamState(x));
        _connection.MotionStateReceived += x => Dispatcher.BeginInvoke(() => ApplyMotionState(x));
        _connection.RecordingStateReceived += x => Dispatcher.BeginInvoke(() => ApplyRecordingState(x));
        _connection.DeviceHealthReceived += x => Dispatcher.BeginInvoke(() => _viewModel.ApplyDeviceHealth(x.Devices));
        _connection.TopologyReceived += x => Dispatcher.BeginInvoke(() => _viewModel.ApplyClusterTopology(x));
        _connection.SavedViewsReceived += Connection_SavedViewsReceived;
        _connection.AccessControlStateReceived += Connection_AccessControlStateReceived;
        // The disconnect error argument is not passed on.
        _connection.Disconnected += error => Dispatcher.BeginInvoke(() => HandleDisconnectedAsync());
        _monitorCoordinator.MonitorsChanged += RefreshMonitorMenu;
        // This replays the connection's latest topology, configuration and device health, so a
        // window created after those arrived still shows them. Saved views are requested only
        // while connected.
        Loaded += async (_, _) =>
        {
            EnforceOperatorWorkArea();
            TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
            _viewModel.SetConnected(_connection.IsConnected);
            if (_connection.LatestTopology is { } topology) _viewModel.ApplyClusterTopology(topology);
            RefreshMonitorMenu();
            if (_connection.LatestConfiguration is { } config)
                await ApplyConfigurationAsync(config);
            _viewModel.ApplyDeviceHealth(_connection.LatestDeviceHealth);
            if (_connection.IsConnected)
                await RefreshSavedViewsV2Async();
        };
    }

    /// <summary>
    /// The access workspace and the hardware wall are closed before the overlay's visibility
    /// follows the toggle state. If the access-control subscription fails, the map still opens.
    /// </summary>
    private async void MapToggleButton_Click(object sender, RoutedEventArgs e)
    {
        CloseAccessWorkspace();
        if (_hardwareWallActive) await CloseHardwareWallAsync();
        var isOpen = MapToggleButton.IsChecked == true;
        MapOverlay.Visibility = isOpen ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        if (!isOpen) return;
        try { await _connection.SetAccessControlSubscriptionAsync(true, _lifetime.Token); } catch { /* access control updates are optional */ }
        // Once initialized, reopening only resizes the map. The `_mapInitializing` flag stops a
        // second click from starting a parallel initialization while the first is still awaiting.
        if (_mapInitialized)
        {
            await ResizeMapAsync(false);
            return;
        }
        if (_mapInitializing) return;
        _mapInitializing = true;
        MapLoadingPanel.Visibility = WpfVisibility.Visible;
        MapLoadingText.Text = "Загрузка карты…";
        try
        {
            var mapDirectory = Path.Combine(AppContext.BaseDirectory, "MapAssets");
            var mapIndex = Path.Combine(mapDirectory, "index.html");
            // A missing index file becomes an exception. The catch below turns it into the text on
            // the loading panel, and `_mapInitialized` stays false, so the next toggle tries
            // again.
            if (!File.Exists(mapIndex)) throw new FileNotFoundException("Файлы карты не найдены.", mapIndex);
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "SelraRo", "WebView2");
            // `CreateDirectory` does nothing if the folder already exists, so this is repeatable.
            Directory.CreateDirectory(userDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await MapWebView.EnsureCoreWebView2Async(environment);
            // Unsubscribing first ensures the handler is attached only once when initialization
            // runs again after an earlier failure.
            MapWebView.CoreWebView2.WebMessageReceived -= MapWebView_WebMessageReceived;
            MapWebView.CoreWebView2.WebMessageReceived += MapWebView_WebMessageReceived;
            // App map files are served with cross-origin access denied, while the per-user maps
            // folder on the second host allows it.
            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "flightmap.local", mapDirectory, CoreWebView2HostResourceAccessKind.DenyCors);
            var mediaDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "SelraRo", "maps");
            Directory.CreateDirectory(mediaDirectory);
            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "flightmap-data.local", mediaDirectory, CoreWebView2HostResourceAccessKind.Allow);
            // The version query string gives each client version a distinct URL for the index
            // page.
            MapWebView.Source = new Uri("https://flightmap.local/index.html?v=" + Uri.EscapeDataString(ClientProductInfo.Version));
            _mapInitialized = true;
        }
        catch (Exception error)
        {
            MapLoadingText.Text = "Карта недоступна\n" + error.Message;
        }
        finally
        {
            // Runs on both success and failure, so a failed attempt never leaves later clicks
            // blocked.
            _mapInitializing = false;
        }
    }

    private void MapWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // On success, bridge setup is queued at Loaded priority rather than run inline. On
        // failure, Hidden keeps the WebView's layout slot while the status is shown.
        if (e.IsSuccess)
        {
            MapWebView.Visibility = WpfVisibility.Visible;
            MapLoadingPanel.Visibility = WpfVisibility.Collapsed;
            _ = Dispatcher.BeginInvoke(InitializeMapBridgeAsync, DispatcherPriority.Loaded);
        }
        else
        {
            MapWebView.Visibility = WpfVisibility.Hidden;
            MapLoadingPanel.Visibility = WpfVisibility.Visible;
            MapLoadingText.Text = $"Не удалось открыть карту\n{e.WebErrorStatus}";
        }
    }

    /// <summary>
    /// Does nothing before initialization. The bool is lowercased into a JavaScript literal, and
    /// the optional call means a page without the resize function does nothing. Script errors are
    /// swallowed.
    /// </summary>
    private async Task ResizeMapAsync(bool refit)
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 == null) return;
        try { await MapWebView.ExecuteScriptAsync("window.flightMapResize?.(" + refit.ToString().ToLowerInvariant() + ");"); }
        catch { /* map is not ready yet */ }
    }

    private async Task InitializeMapBridgeAsync()
    {
        try
        {
            // Polls at most 30 times with 100 ms apart, which is about three seconds, and stops
            // early when the window lifetime is cancelled.
            for (var attempt = 0; attempt < 30 && !_lifetime.IsCancellationRequested; attempt++)
            {
                var capability = await MapWebView.ExecuteScriptAsync(
                    "typeof window.flightMapSetConfiguration === 'function' && typeof window.flightMapSetCameras === 'function'");
                // `ExecuteScriptAsync` returns its result as JSON, so a true boolean comes back as
                // the text "true".
                if (string.Equals(capability, "true", StringComparison.OrdinalIgnoreCase))
                {
                    ClientDiagnostics.Write("map-bridge", $"ready attempt={attempt + 1} schemes={_mapConfiguration.Schemes.Count} " +
                                                          $"cameras={_viewModel.Cameras.Count}");
                    // Data is pushed first, then the map is resized with refit set to true.
                    await PushMapReadyPayloadAsync();
                    await ResizeMapAsync(true);
                    return;
                }
                // The delay throws when `_lifetime` is cancelled. The filtered catch below then
                // ends the method without logging.
                await Task.Delay(100, _lifetime.Token);
            }
            ClientDiagnostics.Write("map-bridge", "embedded map did not become ready in 3 seconds");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            ClientDiagnostics.Write("map-bridge", error.ToString());
        }
    }
}
