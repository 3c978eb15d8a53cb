/*
 * Keeps one MainWindow per physical display for a logged-in session and shares a single
 * ServerConnection, live stream hub, metrics monitor and archive export manager among them. Start,
 * Toggle, RefreshDisplays and remote apply-view commands decide which windows are enabled. After
 * each change the enabled set is saved to settings and the workstation state is reported to the
 * server. A one-slot semaphore keeps remote view changes and proxy route switches from running at
 * the same time. Closing or returning to login saves the workspaces, then sets a flag that blocks
 * later saves and reports; DisposeAsync unhooks the connection events and disposes the shared
 * services and the connection.
 */
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public sealed class MultiMonitorCoordinator : IAsyncDisposable
{
    private readonly App _app;
    private readonly ClientSettings _settings;
    private readonly ServerConnection _connection;
    private readonly string _endpoint;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Nothing is ever removed from this map: disabling only clears IsMonitorEnabled, so Activate
    /// can reuse the same window for that key later.
    /// </summary>
    private readonly Dictionary<string, MainWindow> _windows =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty and is replaced only by a non-empty list from RefreshDisplays, so reports sent
    /// before Start contain no monitors.
    /// </summary>
    private IReadOnlyList<DisplayMonitor> _monitors = [];
    /// <summary>
    /// One slot, so a remote apply-view and a proxy route change never interleave their playback
    /// steps on the windows.
    /// </summary>
    private readonly SemaphoreSlim _mediaRouteGate = new(1, 1);
    private readonly WorkstationHardwareDescriptor _hardware = WorkstationHardwareProbe.Read();
    /// <summary>
    /// 0 means no one owns reconnection and 1 means a caller does; it is changed only through
    /// Interlocked.
    /// </summary>
    private int _reconnectOwner;
    /// <summary>
    /// Set by RequestApplicationClose or ReturnToLogin and never reset; once true, saves, state
    /// reports, archive export opening and forced updates are skipped.
    /// </summary>
    private bool _shuttingDown;
    private ArchiveExportWindow? _archiveExportWindow;
    private readonly System.Windows.Threading.DispatcherTimer _workstationStateTimer;

    public MultiMonitorCoordinator(
        App app,
        ClientSettings settings,
        ServerConnection connection,
        string endpoint,
        string username,
        string password)
    {
        _app = app;
        _settings = settings;
        _connection = connection;
        _endpoint = endpoint;
        _username = username;
        _password = password;
        _connection.ProxyMode = settings.ProxyMode;
        _connection.TopologyReceived += OnTopologyReceived;
        _connection.WorkstationApplyViewReceived += OnWorkstationApplyViewReceived;
        _connection.WorkstationUpdateClientReceived += OnWorkstationUpdateClientReceived;
        // A topology the connection already holds is processed now, so the cached endpoint list is
        // refreshed without waiting for the next message.
        var existingTopology = _connection.LatestTopology;
        if (existingTopology is not null) OnTopologyReceived(existingTopology);
        LiveStreams = new LiveStreamHub(connection, app.Dispatcher);
        LiveStreams.ConfigurePlayback(settings.LivePlaybackMode, settings.ManualLiveBufferMilliseconds);
        SystemMetrics = new SystemMetricsMonitor(app.Dispatcher);
        ArchiveExports = new ArchiveExportManager(connection, null);
        // Runs on the app dispatcher at background priority and reports every 20 seconds, on top
        // of the reports sent after each change; while disconnected each tick returns early.
        _workstationStateTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(20),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => ReportWorkstationState(),
            app.Dispatcher);
        _workstationStateTimer.Start();
    }

    public IReadOnlyList<DisplayMonitor> Monitors => _monitors;
    /// <summary>
    /// Only enabled windows count, because disabled windows stay in the map.
    /// </summary>
    public int ActiveCount => _windows.Values.Count(x => x.IsMonitorEnabled);
    public event Action? MonitorsChanged;
    public LiveStreamHub LiveStreams { get; }
    public SystemMetricsMonitor SystemMetrics { get; }
    public ArchiveExportManager ArchiveExports { get; }

    /// <summary>
    /// Resolves the archive source key for a camera; only device types recorder, nvr or dvr can use
    /// device-side archives.
    /// </summary>
    public string PreferredArchiveSource(CameraDescriptor camera)
    {
        var isRecorder = camera.DeviceType.Equals("recorder", StringComparison.OrdinalIgnoreCase)
            || camera.DeviceType.Equals("nvr", StringComparison.OrdinalIgnoreCase)
            || camera.DeviceType.Equals("dvr", StringComparison.OrdinalIgnoreCase);
        // && binds tighter than ||, so a remembered "server_archive" is always accepted, while any
        // other remembered key is accepted only for a recorder that still lists it as a "device"
        // source.
        if (_settings.ArchiveSourcePreferences.TryGetValue(camera.Id, out var remembered) &&
            (remembered.Equals("server_archive", StringComparison.OrdinalIgnoreCase)
             || isRecorder
             && camera.ArchiveSources?.Any(x => x.Key.Equals(remembered, StringComparison.OrdinalIgnoreCase)
                                               && x.Kind.Equals("device", StringComparison.OrdinalIgnoreCase)) == true))
            return remembered;
        // Example: a DVR with sources [{Key "disk1", Kind "device"}] and nothing remembered gets
        // "disk1"; a plain camera gets "server_archive".
        if (!isRecorder) return "server_archive";
        return camera.ArchiveSources?.FirstOrDefault(x =>
                   x.Kind.Equals("device", StringComparison.OrdinalIgnoreCase))?.Key ?? "server_archive";
    }

    public void RememberArchiveSource(int cameraId, string source)
    {
        // Non-positive ids are ignored; a blank source is stored as "server_archive", and the save
        // is skipped once shutting down.
        if (cameraId <= 0) return;
        _settings.ArchiveSourcePreferences[cameraId] = string.IsNullOrWhiteSpace(source) ? "server_archive" : source;
        SaveClientSettings();
    }

    /// <summary>
    /// async void, so callers cannot await it. The export window is created on first use and reused
    /// after that; a null camera passes the export check and goes to OpenAsync as null.
    /// </summary>
    public async void OpenArchiveExport(
        CameraDescriptor? camera = null,
        DateTimeOffset? cursorUtc = null,
        string? archiveSource = null,
        IReadOnlyList<ArchiveSegmentDescriptor>? cachedSegments = null,
        IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)>? cachedRanges = null)
    {
        if (_shuttingDown || camera is not null && !camera.CanExportArchive) return;
        _archiveExportWindow ??= new ArchiveExportWindow(ArchiveExports, _connection);
        await _archiveExportWindow.OpenAsync(camera, cursorUtc, archiveSource, cachedSegments, cachedRanges);
    }

    public MainWindow Start(ScreenWorkArea initialArea)
    {
        // The first RefreshDisplays runs while no window exists yet, so its own activate-and-save
        // branch does nothing here.
        RefreshDisplays();
        // A FirstOrDefault with no match leaves an empty Key, which the checks detect; the
        // fallback order is matching work area, then primary, then first monitor.
        var initialMonitor = _monitors.FirstOrDefault(x => x.WorkArea == initialArea);
        if (string.IsNullOrEmpty(initialMonitor.Key))
            initialMonitor = _monitors.FirstOrDefault(x => x.IsPrimary);
        if (string.IsNullOrEmpty(initialMonitor.Key))
            initialMonitor = _monitors.First();

        var activeMonitors = _monitors
            .Where(x => _settings.ActiveMonitorKeys.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // If none of the saved keys is connected now, only the initial monitor is opened.
        if (activeMonitors.Length == 0) activeMonitors = [initialMonitor];
        // The initial monitor becomes main if it is among the active ones, otherwise the first
        // active one does. Example: saved B and C, initial A, gives main B, and then C is
        // activated.
        var main = Activate(activeMonitors.FirstOrDefault(x => x.Key.Equals(initialMonitor.Key, StringComparison.OrdinalIgnoreCase))
                            is { Key.Length: > 0 } selectedInitial
            ? selectedInitial
            : activeMonitors[0]);
        foreach (var monitor in activeMonitors.Where(x => !x.Key.Equals(main.MonitorKey, StringComparison.OrdinalIgnoreCase)))
            Activate(monitor);
        if (_windows.Count > 0) SaveActiveMonitorSelection();
        MonitorsChanged?.Invoke();
        ReportWorkstationState();
        return main;
    }

    public bool IsActive(string monitorKey) =>
        _windows.TryGetValue(monitorKey, out var window) && window.IsMonitorEnabled;

    /// <summary>
    /// Unknown keys are ignored. Disabling the last enabled window is refused, and enabling creates
    /// the window if it is missing.
    /// </summary>
    public void Toggle(string monitorKey)
    {
        var monitor = _monitors.FirstOrDefault(x => x.Key.Equals(monitorKey, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(monitor.Key)) return;
        if (_windows.TryGetValue(monitor.Key, out var window) && window.IsMonitorEnabled)
        {
            if (ActiveCount <= 1) return;
            window.SetMonitorEnabled(false);
        }
        else Activate(monitor).SetMonitorEnabled(true);
        SaveActiveMonitorSelection();
        MonitorsChanged?.Invoke();
        ReportWorkstationState();
    }

    public void RefreshDisplays()
    {
        var monitors = ScreenWorkArea.GetMonitors();
        // An empty list from the system is ignored, and the previous monitors and windows are
        // kept.
        if (monitors.Count == 0) return;
        _monitors = monitors;
        var currentKeys = monitors.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Windows whose display is gone are disabled, not closed, so they come back if the display
        // returns.
        foreach (var key in _windows.Where(x => !currentKeys.Contains(x.Key)).ToArray())
            key.Value.SetMonitorEnabled(false);
        foreach (var monitor in monitors)
            if (_windows.TryGetValue(monitor.Key, out var window))
                window.UpdateMonitorWorkArea(monitor.WorkArea);
        // If every window ended up disabled, the primary display, or else the first one, is
        // re-enabled so at least one window stays active.
        if (_windows.Count > 0 && ActiveCount == 0)
        {
            var primary = monitors.FirstOrDefault(x => x.IsPrimary);
            Activate(string.IsNullOrEmpty(primary.Key) ? monitors[0] : primary);
        }
        MonitorsChanged?.Invoke();
        if (_windows.Count > 0) SaveActiveMonitorSelection();
    }

    /// <summary>
    /// Creates and shows a window only the first time a key is seen; later calls just re-enable it.
    /// MonitorsChanged fires on every call.
    /// </summary>
    private MainWindow Activate(DisplayMonitor monitor)
    {
        if (!_windows.TryGetValue(monitor.Key, out var window))
        {
            window = new MainWindow(
                _settings,
                _connection,
                _endpoint,
                _username,
                _password,
                monitor.WorkArea,
                monitor.Key,
                this);
            _windows[monitor.Key] = window;
            window.Show();
        }
        window.SetMonitorEnabled(true);
        MonitorsChanged?.Invoke();
        return window;
    }

    /// <summary>
    /// Only the caller that switches 0 to 1 gets true; ReleaseReconnect resets the value whether or
    /// not the caller owned it.
    /// </summary>
    public bool TryOwnReconnect() =>
        Interlocked.CompareExchange(ref _reconnectOwner, 1, 0) == 0;
    public void ReleaseReconnect() => Interlocked.Exchange(ref _reconnectOwner, 0);
    /// <summary>
    /// Every window, including disabled ones, is told the shared connection is up.
    /// </summary>
    public void NotifyConnected()
    {
        foreach (var window in _windows.Values)
            window.SetSharedConnectionState(true);
        ReportWorkstationState();
    }

    internal void ReportWorkstationState()
    {
        if (_shuttingDown || !_connection.IsConnected) return;
        // Each known display is described; a display with a window describes itself, and one
        // without uses its saved workspace layout and is reported inactive.
        var monitors = _monitors.Select(display =>
        {
            var active = _windows.TryGetValue(display.Key, out var window) && window.IsMonitorEnabled;
            var label = $"Монитор {display.Number}";
            if (window is not null)
                return window.GetWorkstationMonitorDescriptor(label, active);
            var persisted = _settings.MonitorWorkspaces.GetValueOrDefault(display.Key) ?? new MonitorWorkspaceSettings();
            return new WorkstationMonitorDescriptor(
                display.Key, label, persisted.Rows, persisted.Columns, persisted.LayoutMode, null, false);
        }).ToArray();
        // Camera ids come only from enabled windows, with duplicates removed and sorted ascending.
        var assignedIds = _windows.Values.Where(window => window.IsMonitorEnabled)
            .SelectMany(window => window.GetWorkstationCameraIds())
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        // The report is not awaited; a failed send is only logged, on a thread-pool continuation.
        _ = _connection
            .ReportWorkstationStateAsync(monitors, _hardware, assignedIds)
            .ContinueWith(task =>
            {
                if (task.Exception is not null)
                    ClientDiagnostics.Write("workstation-state-report", task.Exception);
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the dispatcher under the route gate. A return inside the try still releases the gate
    /// through finally.
    /// </summary>
    private void OnWorkstationApplyViewReceived(WorkstationApplyViewMessage command) =>
        _app.Dispatcher.BeginInvoke(async () =>
        {
            await _mediaRouteGate.WaitAsync();
            try
            {
                var display = _monitors.FirstOrDefault(item =>
                    item.Key.Equals(command.MonitorKey, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(display.Key)) return;
                // Deactivation only happens for an enabled window while another window is still
                // enabled.
                if (!command.Active)
                {
                    if (_windows.TryGetValue(command.MonitorKey, out var activeWindow)
                        && activeWindow.IsMonitorEnabled && ActiveCount > 1)
                        activeWindow.SetMonitorEnabled(false);
                }
                else
                {
                    // Activate creates or re-enables the window; a null View clears the remote
                    // view and a non-null one applies it.
                    var target = Activate(display);
                    target.SetMonitorEnabled(true);
                    if (command.View is null) await target.ClearRemoteViewAsync();
                    else await target.ApplyRemoteViewAsync(command.View);
                }
                // The selection is saved and reported even when a deactivation was refused.
                SaveActiveMonitorSelection();
                MonitorsChanged?.Invoke();
                ReportWorkstationState();
            }
            finally { _mediaRouteGate.Release(); }
        });

    /// <summary>
    /// Acts only on updates that ClientUpdateService reports as newer. The installer is downloaded
    /// and launched with resume login data valid for 10 minutes, and then the app shuts down.
    /// </summary>
    private void OnWorkstationUpdateClientReceived(WorkstationUpdateClientMessage command) =>
        _app.Dispatcher.BeginInvoke(async () =>
        {
            if (_shuttingDown || !ClientUpdateService.IsNewer(command.Update)) return;
            try
            {
                var installer = await _connection.DownloadClientUpdateAsync();
                var endpoint = new Uri(_endpoint);
                ClientUpdateService.LaunchInstaller(installer, command.Update,
                    new ClientLoginResume(endpoint.Host, endpoint.Port, _username, _password,
                        DateTimeOffset.UtcNow.AddMinutes(10)));
                _app.RequestIntentionalShutdown("workstation-forced-update");
            }
            catch (Exception ex)
            {
                // Failures, including an endpoint string that cannot be parsed as a Uri, are
                // logged and the client keeps running.
                ClientDiagnostics.Write("workstation-forced-update", ex);
            }
        });

    /// <summary>
    /// The list of enabled windows is taken once. All of them stop playback in parallel, and
    /// rebuilding starts only after every stop has finished.
    /// </summary>
    public async Task ApplyProxyModeAsync(bool enabled)
    {
        await _mediaRouteGate.WaitAsync();
        try
        {
            _connection.ProxyMode = enabled;
            var windows = _windows.Values.Where(window => window.IsMonitorEnabled).ToArray();
            await Task.WhenAll(windows.Select(window =>
                RunMediaRouteStepAsync("proxy-route-stop", window.StopPlaybackForRouteChangeAsync)));
            await Task.WhenAll(windows.Select(window =>
                RunMediaRouteStepAsync("proxy-route-rebuild", window.RebuildPlaybackForRouteChangeAsync)));
        }
        finally { _mediaRouteGate.Release(); }
    }

    /// <summary>
    /// Logs and swallows the error, so one window's failure does not fault Task.WhenAll or block
    /// the other windows.
    /// </summary>
    private static async Task RunMediaRouteStepAsync(string operation, Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { ClientDiagnostics.Write(operation, ex); }
    }

    internal void SaveClientSettings()
    {
        if (_shuttingDown) return;
        _settings.Save(_password);
    }

    private void SaveActiveMonitorSelection()
    {
        if (_shuttingDown) return;
        // The saved list is replaced by the keys of the enabled windows, in dictionary order.
        _settings.ActiveMonitorKeys = _windows
            .Where(x => x.Value.IsMonitorEnabled)
            .Select(x => x.Key)
            .ToList();
        _settings.Save(_password);
    }

    public void RequestApplicationClose()
    {
        if (_shuttingDown) return;
        // Workspaces and the selection are saved before _shuttingDown is set, because both save
        // paths return early once it is true.
        foreach (var window in _windows.Values) window.PersistWorkspaceNow();
        SaveActiveMonitorSelection();
        _shuttingDown = true;
        // Iterates over a copy of the windows while each one is closed by the coordinator.
        foreach (var window in _windows.Values.ToArray()) window.CloseFromCoordinator();
        _app.RequestIntentionalShutdown("user-close");
    }

    /// <summary>
    /// Same shutdown sequence as RequestApplicationClose, but control goes back to the App login
    /// flow along with the error text.
    /// </summary>
    public void ReturnToLogin(string loginError = "")
    {
        if (_shuttingDown) return;
        foreach (var window in _windows.Values) window.PersistWorkspaceNow();
        SaveActiveMonitorSelection();
        _shuttingDown = true;
        foreach (var window in _windows.Values.ToArray()) window.CloseFromCoordinator();
        _app.ReturnToLogin(this, loginError);
    }

    /// <summary>
    /// Stops the timer and unhooks handlers first so no event or tick runs during teardown. Errors
    /// from the export window shutdown are ignored. The connection passed to the constructor is
    /// disposed here too.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _workstationStateTimer.Stop();
        _connection.TopologyReceived -= OnTopologyReceived;
        _connection.WorkstationApplyViewReceived -= OnWorkstationApplyViewReceived;
        _connection.WorkstationUpdateClientReceived -= OnWorkstationUpdateClientReceived;
        if (_archiveExportWindow is not null)
            try { await _archiveExportWindow.ShutdownAsync(); }
            catch { }
        await ArchiveExports.DisposeAsync();
        SystemMetrics.Dispose();
        await LiveStreams.DisposeAsync();
        await _connection.DisposeAsync();
        _mediaRouteGate.Dispose();
    }

    private void OnTopologyReceived(ClusterTopologyMessage topology)
    {
        var endpoints = topology.Nodes
            .Where(x => x.Status is "online" or "update_required")
            .Select(x => Uri.TryCreate(x.ControlEndpoint, UriKind.Absolute, out var uri)
                ? new UriBuilder(uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", uri.Host, uri.Port, "ws").Uri.ToString()
                : null)
            .Where(x => x is not null).Cast<string>().ToList();
        // The endpoint currently in use is moved to the front of the list, then duplicates are
        // removed case-insensitively before the list is saved.
        var current = _connection.ConnectedEndpoint;
        if (current is not null)
        {
            endpoints.RemoveAll(x => x.Equals(current, StringComparison.OrdinalIgnoreCase));
            endpoints.Insert(0, current);
        }
        _settings.CachedServerEndpoints = endpoints.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        SaveClientSettings();
    }
}
