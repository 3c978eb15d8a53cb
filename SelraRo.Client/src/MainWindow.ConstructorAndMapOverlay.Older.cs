/*
 * Sets up the main operator window and the lazily loaded map overlay. The constructor stores the
 * connection and credentials, builds the view model, and creates several DispatcherTimers:
 * one-shot debouncers for workspace saves, tree previews and subscription rebuilds, plus repeating
 * timers for decoder rendering and the archive playback clock. Server connection events are
 * marshalled onto the UI dispatcher, and the Loaded handler replays the connection's cached
 * topology, configuration and health. The map overlay creates a WebView2 environment the first
 * time it is shown, maps local folders to virtual HTTPS hosts and loads the bundled page. After
 * navigation succeeds, the page is polled until its bridge functions exist, and only then is map
 * data pushed to it.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using SelraRo.Client.Controls;
using SelraRo.Contracts;
using CameraMediaInfoResponse = SelraRo.Client.Services.CameraMediaInfoResponse;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<HardwareWallWorkspace.Choice> _wallScenes = [];
    private readonly Dictionary<int, PlaybackSlot> _playbackSessions = [];
    private readonly Dictionary<int, MotionStateMessage> _motionStates = [];
    private readonly Dictionary<int, RecordingStateMessage> _recordingStates = [];
    /// <summary>
    /// Last decoded bitmap per playback slot, kept separately for each stream quality of that slot.
    /// </summary>
    private readonly Dictionary<(int SlotIndex, StreamQuality Quality), BitmapSource> _lastFrames = [];
    private readonly Dictionary<CameraCellViewModel, System.Threading.CancellationTokenSource> _cellPreviewRequests = [];
    private readonly Dictionary<CameraCellViewModel, System.Threading.CancellationTokenSource> _connectionLostIndicators = [];
    /// <summary>
    /// Created with a count of one, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _playbackGate = new(1, 1);
    private readonly PcmAudioOutput _audioOutput = new();
    /// <summary>
    /// Not readonly, so the lifetime token source can be replaced; the map code reads its token for
    /// cancellation and retry loops.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private string _lastEndpoint = "";
    private string _lastUsername = "";
    private string _lastPassword = "";
    private bool _sidebarVisible = true;
    private bool _topBarVisible = true;
    private readonly HashSet<int> _treeMultiSelectionIds = [];
    /// <summary>
    /// The archive cursor starts five seconds behind the current UTC time.
    /// </summary>
    private DateTimeOffset _archiveCursorUtc = DateTimeOffset.UtcNow.AddSeconds(-5);
    /// <summary>
    /// Multiplies elapsed playback time in the archive clock tick: 1 moves the cursor forward, -1
    /// moves it backward.
    /// </summary>
    private int _archiveDirection = 1;
    private double _archiveSpeed = 1;
    private TimeSpan _archiveViewDuration = TimeSpan.FromDays(1);
    private readonly Dictionary<(int CameraId, long SegmentId), ArchivePreviewCacheItem> _archivePreviewCache = [];
    /// <summary>
    /// Holds the same (camera, segment) keys as the preview cache, in insertion order.
    /// </summary>
    private readonly Queue<(int CameraId, long SegmentId)> _archivePreviewCacheOrder = new();
    private readonly Dictionary<ArchiveTimelineControl, System.Threading.CancellationTokenSource> _archivePreviewRequests = [];
    /// <summary>
    /// Allows up to four concurrent holders for archive preview decoding.
    /// </summary>
    private readonly SemaphoreSlim _archivePreviewDecodeGate = new(4, 4);
    private DateTimeOffset _lastArchiveTailRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastArchiveHealthCheckUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Stores the local calendar date; each archive clock tick compares it with today to detect
    /// midnight.
    /// </summary>
    private DateOnly _archiveWatermarkDate = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Starts as an empty descriptor rather than null, so the map bridge can read the scheme count
    /// before any configuration arrives.
    /// </summary>
    private MapConfigurationDescriptor _mapConfiguration = new([], [], []);
    private IReadOnlyList<AccessControlDeviceDescriptor> _accessControlDevices = [];
    private readonly Dictionary<long, AccessControlPointStateMessage> _accessControlStates = [];
    private readonly SemaphoreSlim _mapConfigurationPushGate = new(1, 1);
    /// <summary>
    /// A concurrent dictionary, so entries can be added from non-UI threads.
    /// </summary>
    private readonly ConcurrentDictionary<long, (string FileName, string File)> _readyMapAssets = [];
    /// <summary>
    /// Lock object that guards the prefetch fingerprint string below.
    /// </summary>
    private readonly object _mapPackagePrefetchSync = new();
    private string _mapPackagePrefetchFingerprint = string.Empty;

    public bool IsMonitorEnabled { get; private set; } = true;

    public MainWindow(ClientSettings settings, ServerConnection connection,
        string endpoint, string username, string password,
        ScreenWorkArea targetWorkArea, string monitorKey,
        MultiMonitorCoordinator monitorCoordinator)
    {
        _settings = settings;
        _connection = connection;
        _monitorCoordinator = monitorCoordinator;
        MonitorKey = monitorKey;
        _lastEndpoint = endpoint;
        _lastUsername = username;
        _lastPassword = password;
        _operatorWorkArea = targetWorkArea;
        // This must run before any named XAML element, such as ClientVersionText, is touched.
        InitializeComponent();
        ClientVersionText.Text = ClientProductInfo.Version;
        CurrentUsernameText.Text = username;

        PreviewKeyDown += MainWindow_PreviewKeyDown;

        _viewModel = new MainViewModel(_settings);
        InitializeViewReordering();
        _viewModel.IsLoginVisible = false;
        DataContext = _viewModel;
        PlacePtzPanelForSelectedSidebarTab();
        _monitorCoordinator.SystemMetrics.Updated += SystemMetrics_Updated;
        // One-shot debouncer: each Tick stops the timer before saving, so a single start produces
        // at most one save 600 ms later.
        _workspaceSaveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        _workspaceSaveTimer.Tick += (_, _) =>
        {
            _workspaceSaveTimer.Stop();
            PersistWorkspaceNow();
        };
        // Hover preview opens after 320 ms. The hide timer runs at Input priority with a shorter
        // 240 ms delay.
        _cameraTreePreviewTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(320)
        };
        _cameraTreePreviewTimer.Tick += async (_, _) =>
        {
            _cameraTreePreviewTimer.Stop();
            await ShowCameraTreePreviewAsync();
        };
        _cameraTreePreviewHideTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(240)
        };
        _cameraTreePreviewHideTimer.Tick += (_, _) =>
        {
            _cameraTreePreviewHideTimer.Stop();
            HideCameraTreePreview();
        };
        // A change to rows, columns or layout mode means the grid no longer matches the chosen
        // favorite or workstation view, so both are cleared. The exception is while a saved view
        // or fullscreen transition is being applied, where the change belongs to that view.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.Rows) or nameof(MainViewModel.Columns) or nameof(MainViewModel.LayoutMode))
            {
                if (!_applyingSavedView && !_fullscreenPresentationTransition)
                {
                    _viewModel.SelectedFavoriteView = null;
                    _activeWorkstationViewId = null;
                }
                ScheduleWorkspaceSave();
            }
            else if (args.PropertyName == nameof(MainViewModel.SelectedCell) && !_isApplyingConfiguration)
            {
                SelectTreeCamera(_viewModel.SelectedCell?.Camera, _sidebarVisible);
                UpdateAudioRouting();
            }
        };
        // Only added cells are attached here; removed cells are not detached in this handler.
        _viewModel.Cells.CollectionChanged += (_, args) =>
        {
            if (args.NewItems != null)
                foreach (CameraCellViewModel item in args.NewItems) AttachWorkspaceCell(item);
            ScheduleWorkspaceSave();
        };
        // The CollectionChanged handler only sees later additions, so cells that already exist are
        // attached here.
        foreach (CameraCellViewModel item in _viewModel.Cells) AttachWorkspaceCell(item);
        SourceInitialized += (_, _) =>
        {
            // The window handle exists only from SourceInitialized onward, so the message hook is
            // installed here.
            _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowSource?.AddHook(WindowMessageHook);
            EnforceOperatorWorkArea();
        };
        LocationChanged += (_, _) => EnforceOperatorWorkArea();
        SizeChanged += (_, _) => EnforceOperatorWorkArea();
        StateChanged += (_, _) => EnforceOperatorWorkArea();
        Activated += (_, _) => UpdateAudioRouting();
        Deactivated += (_, _) => UpdateAudioRouting();

        // Clamps stored settings into range, e.g. a threshold of 50 becomes 100 and 9000 becomes
        // 8000; a buffer of 2000 ms becomes 1500.
        _settings.MainStreamWidthThresholdPixels = Math.Clamp(_settings.MainStreamWidthThresholdPixels, 100, 8000);
        _settings.ManualLiveBufferMilliseconds = Math.Clamp(_settings.ManualLiveBufferMilliseconds, 0, 1500);

        _qualityEvaluationTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _qualityEvaluationTimer.Tick += async (_, _) =>
        {
            _qualityEvaluationTimer.Stop();
            await RebuildSubscriptionsAsync();
        };

        // 333,333 ticks is about 33.3 ms, roughly 30 renders per second, at Render priority.
        _decoderRenderTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromTicks(333_333)
        };
        _decoderRenderTimer.Tick += (_, _) =>
        {
            var now = Environment.TickCount64;
            // Audio meters refresh at most once every 80 ms. Cells with audio disabled show level
            // 0.
            if (now - _lastAudioMeterUpdate >= 80)
            {
                _lastAudioMeterUpdate = now;
                foreach (var cell in _viewModel.Cells)
                    cell.AudioLevel = cell.IsAudioEnabled ? _audioOutput.Level : 0;
            }
            // Both collections are copied with ToArray first, so rendering can change sessions
            // without breaking the loop.
            foreach (var slot in _playbackSessions.Values.ToArray()) foreach (var decoder in slot.AllSessions().ToArray()) RenderDecoderFrame(slot, decoder);
        };
        _decoderRenderTimer.Start();
        _archiveClockTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        // Runs every 50 ms. Date rollover and the 10-second tail refresh happen even while archive
        // playback is paused; everything after the _archivePlaying check needs active playback.
        _archiveClockTimer.Tick += (_, _) =>
        {
            var now = DateTimeOffset.UtcNow;
            var today = DateOnly.FromDateTime(DateTime.Now);
            if (today != _archiveWatermarkDate)
            {
                _archiveWatermarkDate = today;
                foreach (var cell in _viewModel.Cells) cell.RefreshArchiveWatermarkDate();
            }
            if (now - _lastArchiveTailRefreshUtc >= TimeSpan.FromSeconds(10) &&
                _viewModel.Cells.Any(cell => cell.IsArchiveMode))
            {
                _lastArchiveTailRefreshUtc = now;
                // Fire-and-forget; the timestamp is updated first, so a slow refresh is not
                // started again on the next ticks.
                _ = RefreshOpenArchiveTailsV2Async();
            }
            if (!_archivePlaying) return;
            if (now - _lastArchiveHealthCheckUtc >= TimeSpan.FromSeconds(1))
            {
                _lastArchiveHealthCheckUtc = now;
                // Health checks run at most once per second during playback.
                EnsureArchivePlaybackHealthAsync();
            }
            if (!_archiveClockPrimed) return;
            var elapsed = DateTimeOffset.UtcNow - _archiveClockStartedUtc;
            var speed = _archiveSpeed;
            // Cursor equals base plus elapsed times speed times direction. Example: base 12:00:00,
            // 2 s elapsed, speed 4, direction -1 gives 11:59:52.
            var requested = _archiveClockBaseUtc + TimeSpan.FromTicks((long)(elapsed.Ticks * speed * _archiveDirection));
            _archiveCursorUtc = ClampArchiveClockToDecodedMedia(requested);
            EnsureArchiveSegmentPrefetch();
            PromoteReadyArchivePrefetchesAtBoundary();
            var needsBoundaryRebuild = false;
            foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
            {
                cell.ArchiveCursorUtc = _archiveCursorUtc;
                // A cell waits when it has no record at the cursor and the server archive cannot
                // carry it across the gap.
                var shouldWait = !cell.HasRecordAt(_archiveCursorUtc) &&
                                 !CanContinueServerArchiveAcrossGap(cell, _archiveCursorUtc);
                if (cell.IsArchiveWaitingForRecord != shouldWait)
                {
                    cell.IsArchiveWaitingForRecord = shouldWait;
                    // On leaving the wait state, the cell is marked as not having a frame yet, and
                    // its session version is bumped so the old session's output is superseded.
                    if (!shouldWait) cell.ArchiveFrameReady = false;
                    cell.ArchiveSessionVersion++;
                    needsBoundaryRebuild = true;
                }
            }
            // One rebuild covers every cell whose wait state changed in this tick.
            if (needsBoundaryRebuild) _ = RebuildSubscriptionsAsync();
            // If every open player has finished its record, or playback diverged,
            // try to re-anchor to the nearest real recording on the next tick.
            var archiveCells = _viewModel.Cells.Where(x => x.IsArchiveMode).ToArray();
            // The length check matters: All on an empty array is true, which would trigger a
            // re-anchor with no archive cells open.
            if (archiveCells.Length > 0 && archiveCells.All(x => !x.HasRecordAt(_archiveCursorUtc)))
                _ = MoveArchiveCursorToNearestRecordV2Async(true);
        };
        RestartArchiveClock();
        _archiveClockTimer.Start();

        // Connection events are handed to the UI thread with BeginInvoke before any view state is
        // touched.
        _connection.ConfigurationReceived += x => _ = Dispatcher.BeginInvoke(() => ApplyConfigurationAsync(x));
        _connection.StreamStateReceived += x => _ = Dispatcher.BeginInvoke(() => ApplyStreamState(x));
        _connection.MotionStateReceived += x => _ = Dispatcher.BeginInvoke(() => ApplyMotionState(x));
        _connection.RecordingStateReceived += x => _ = Dispatcher.BeginInvoke(() => ApplyRecordingState(x));
        _connection.DeviceHealthReceived += x => _ = Dispatcher.BeginInvoke(() => _viewModel.ApplyDeviceHealth(x.Devices));
        _connection.TopologyReceived += x => _ = Dispatcher.BeginInvoke(() => _viewModel.ApplyClusterTopology(x));
        _connection.SavedViewsReceived += Connection_SavedViewsReceived;
        _connection.AccessControlStateReceived += Connection_AccessControlStateReceived;
        // The error argument is not passed on; HandleDisconnectedAsync runs on the dispatcher.
        _connection.Disconnected += error => _ = Dispatcher.BeginInvoke(() => HandleDisconnectedAsync());
        _monitorCoordinator.MonitorsChanged += RefreshMonitorMenu;
        // Replays the connection's cached snapshots, because some may have arrived before these
        // handlers were attached.
        Loaded += async (_, _) =>
        {
            EnforceOperatorWorkArea();
            TransitionWidthValueText.Text = _settings.MainStreamWidthThresholdPixels.ToString();
            _viewModel.SetConnected(_connection.IsConnected);
            if (_connection.LatestTopology is { } topology)
                _viewModel.ApplyClusterTopology(topology);
            RefreshMonitorMenu();
            if (_connection.LatestConfiguration is { } latest)
                await ApplyConfigurationAsync(latest);
            _viewModel.ApplyDeviceHealth(_connection.LatestDeviceHealth);
            if (_connection.IsConnected)
                await RefreshSavedViewsV2Async(default);
        };
    }

    private async void MapToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The hardware wall is closed before the map is toggled.
        if (_hardwareWallActive) await CloseHardwareWallAsync();
        var visible = MapToggleButton.IsChecked == true;
        MapOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        // Failure to subscribe to access-control state is swallowed, so the map still opens.
        try { await _connection.SetAccessControlSubscriptionAsync(true, _lifetime.Token); }
        catch { /* map remains usable offline or for non-admins */ }
        // Once initialized, showing the map again only resizes it and keeps the current view (no
        // refit).
        if (_mapInitialized)
        {
            await ResizeMapAsync(refit: false);
            return;
        }
        // Stops a second click from starting another initialization while the first is still
        // awaiting WebView2.
        if (_mapInitializing) return;
        _mapInitializing = true;
        MapLoadingPanel.Visibility = Visibility.Visible;
        MapLoadingText.Text = "Загрузка карты…";
        try
        {
            var mapDirectory = Path.Combine(AppContext.BaseDirectory, "MapAssets");
            var indexPath = Path.Combine(mapDirectory, "index.html");
            if (!File.Exists(indexPath)) throw new FileNotFoundException("Файлы карты не найдены.", indexPath);
            // A writable WebView2 user-data folder keeps the embedded browser fonts cache happy
            // when the shell is installed under Program Files.
            var webViewData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelraRo", "WebView2");
            Directory.CreateDirectory(webViewData);
            // Uses a user-data folder under LocalApplicationData, created just above.
            var environment = await CoreWebView2Environment.CreateAsync(null, webViewData);
            await MapWebView.EnsureCoreWebView2Async(environment);
            // Removing before adding keeps exactly one subscription, even if this code runs again
            // after an earlier failure.
            MapWebView.CoreWebView2.WebMessageReceived -= MapWebView_WebMessageReceived;
            MapWebView.CoreWebView2.WebMessageReceived += MapWebView_WebMessageReceived;
            // Map files are already opened by index.html as one cohesive HTML file.
            // Keep browser files on the same HTTPS security origin as the page.
            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "flightmap.local", mapDirectory, CoreWebView2HostResourceAccessKind.DenyCors);
            var mapDataDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SelraRo", "maps");
            Directory.CreateDirectory(mapDataDirectory);
            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "flightmap-data.local", mapDataDirectory, CoreWebView2HostResourceAccessKind.Allow);
            // Adds the client version as a query parameter, so each client version loads a
            // distinct page URL.
            MapWebView.Source = new Uri("https://flightmap.local/index.html?v=" +
                Uri.EscapeDataString(ClientProductInfo.Version));
            // This flag only means navigation was started; success or failure is reported in
            // MapWebView_NavigationCompleted.
            _mapInitialized = true;
        }
        catch (Exception exception)
        {
            // The loading panel stays visible with the error text. The finally block clears
            // _mapInitializing, so a later click can retry.
            MapLoadingText.Text = "Карта недоступна\n" + exception.Message;
        }
        finally { _mapInitializing = false; }
    }

    /// <summary>
    /// On success, bridge setup is queued at Loaded priority instead of being run inline. On
    /// failure, the WebView is hidden and the loading panel shows the error status.
    /// </summary>
    private void MapWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            MapWebView.Visibility = Visibility.Visible;
            MapLoadingPanel.Visibility = Visibility.Collapsed;
            _ = Dispatcher.BeginInvoke(InitializeMapBridgeAsync,
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            MapWebView.Visibility = Visibility.Hidden;
            MapLoadingPanel.Visibility = Visibility.Visible;
            MapLoadingText.Text = $"Не удалось открыть карту\n{e.WebErrorStatus}";
        }
    }

    /// <summary>
    /// The optional-chaining call makes this a no-op if the page has not defined the function. The
    /// bool becomes a lowercase JavaScript literal, e.g. true becomes "true".
    /// </summary>
    private async Task ResizeMapAsync(bool refit)
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 == null) return;
        try { await MapWebView.ExecuteScriptAsync("window.flightMapResize?.(" + refit.ToString().ToLowerInvariant() + ");"); }
        catch { /* layout will resize again on the next event */ }
    }
    /// <summary>
    /// Polls up to 30 times, 100 ms apart (about 3 seconds), until both setter functions exist. It
    /// then pushes the ready payload and refits the map. The loop stops early when the window
    /// lifetime is cancelled.
    /// </summary>
    private async Task InitializeMapBridgeAsync()
    {
        try
        {
            // Bounded handshake: neither WPF nor the embedded scripts awaited HTML
            // parsing, so the first mapping could run on an unready page and drop
            // per-camera scheme/sectors. Retry instead of silently losing state.
            for (var attempt = 0; attempt < 30 && !_lifetime.IsCancellationRequested; attempt++)
            {
                // ExecuteScriptAsync returns the JSON form of the expression's result, so a ready
                // page yields the text "true".
                var ready = await MapWebView.ExecuteScriptAsync(
                    "typeof window.flightMapSetConfiguration === 'function' && " +
                    "typeof window.flightMapSetCameras === 'function'");
                if (ready.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    ClientDiagnostics.Write("map-bridge", $"ready attempt={attempt + 1} schemes={_mapConfiguration.Schemes.Count} " +
                        $"cameras={_viewModel.Cameras.Count}");
                    await PushMapReadyPayloadAsync();
                    await ResizeMapAsync(refit: true);
                    return;
                }
                // This delay is cancelled together with the window lifetime; the resulting
                // OperationCanceledException is caught below and ignored.
                await Task.Delay(100, _lifetime.Token);
            }
            // Reached only when all attempts pass without a ready page; the failure is logged and
            // no map data is pushed.
            ClientDiagnostics.Write("map-bridge", "embedded map did not become ready in 3 seconds");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) { ClientDiagnostics.Write("map-bridge", exception.ToString()); }
    }
}
