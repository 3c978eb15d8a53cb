/*
 * Holds the main window's state: the camera list and its navigation tree, the saved-view lists and
 * shared-view folder tree, the grid of video cells, and the connection and status labels. The host
 * pushes server data in through SetConfiguration, ApplyDeviceHealth, ApplyCameraStreamState,
 * SetSavedViews and ApplyClusterTopology, and the tree is rebuilt lazily by RebuildCameraTree,
 * which reuses existing node objects by StableKey so bound views keep their state. Layout methods
 * resize or refill Cells and then call RefreshLayoutMembership so each camera knows whether it is
 * on screen. Watermark and selection state is pushed into every cell, including cells added later.
 */
using System.Collections.ObjectModel;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelraRo.Client.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    public ObservableCollection<CameraItemViewModel> Cameras { get; } = [];
    public ObservableCollection<CameraTreeNodeViewModel> CameraTree { get; } = [];
    public ObservableCollection<CameraCellViewModel> Cells { get; } = [];
    public ObservableCollection<SavedViewDescriptor> PersonalViews { get; } = [];
    public ObservableCollection<SavedViewDescriptor> SharedViews { get; } = [];
    public ObservableCollection<SavedViewDescriptor> FavoriteViews { get; } = [];
    public ObservableCollection<SavedViewTreeNodeViewModel> SharedViewTree { get; } = [];

    /// <summary>
    /// Connection, cluster and tree-search state; the cluster counts are only shown through
    /// UpdateConnectionLabel, which reports zero online while disconnected.
    /// </summary>
    private string _serverAddress; private int _serverPort; private string _username; private bool _rememberPassword; private bool _connected;
    private int _clusterOnlineCount; private int _clusterTotalCount; private bool _treeSearchActive; private string? _treeQuery;
    private bool _showStreamInfo; private bool _showDemoWatermark; private SavedViewDescriptor? _selectedFavoriteView;
    private int _rows = 2; private int _columns = 2; private string _layoutMode = "uniform";

    /// <summary>
    /// Copies the saved connection settings, builds the default 2x2 grid of four empty cells, and
    /// starts a one-second timer on the constructing thread's dispatcher that keeps CurrentTime
    /// ticking for the clock.
    /// </summary>
    public MainViewModel(ClientSettings settings)
    {
        _serverAddress = settings.ServerAddress;
        _serverPort = settings.ServerPort;
        _username = settings.Username;
        _rememberPassword = settings.RememberPassword;
        _showStreamInfo = settings.ShowStreamInformation;
        SetLayout(2, 2);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        timer.Tick += (_, _) => CurrentTime = DateTime.Now;
        timer.Start();
    }

    public SavedViewDescriptor? SelectedFavoriteView { get => _selectedFavoriteView; set => Set(ref _selectedFavoriteView, value); }
    /// <summary>
    /// Rows and Columns are set only by the layout methods, which clamp uniform grids to 1..8 each
    /// way.
    /// </summary>
    private CameraCellViewModel? _selectedCell; public int Rows { get => _rows; private set => Set(ref _rows, value); } public int Columns { get => _columns; private set => Set(ref _columns, value); }
    public string LayoutMode { get => _layoutMode; private set => Set(ref _layoutMode, value); }
    public bool ShowStreamInfo { get => _showStreamInfo; set => Set(ref _showStreamInfo, value); }
    /// <summary>
    /// Null is stored as an empty string, and the identity is pushed into every existing cell only
    /// when Set reports a change; AddCell gives new cells the current value.
    /// </summary>
    public string ArchiveWatermarkIdentity
    {
        get => _archiveWatermarkIdentity;
        set
        {
            if (!Set(ref _archiveWatermarkIdentity, value ?? string.Empty)) return;
            foreach (var cell in Cells)
                cell.ArchiveWatermarkIdentity = _archiveWatermarkIdentity;
        }
    }
    /// <summary>
    /// Mirrors the licence's demo-watermark flag into every cell whenever it changes, so all tiles
    /// show or hide it together.
    /// </summary>
    public bool ShowDemoWatermark
    {
        get => _showDemoWatermark;
        private set
        {
            if (!Set(ref _showDemoWatermark, value)) return;
            foreach (var cell in Cells)
                cell.ShowDemoWatermark = value;
        }
    }
    /// <summary>
    /// Setting the same cell again only re-marks it selected, without raising anything; a different
    /// cell clears the old cell's flag first, then marks the new one and refreshes the derived
    /// camera properties.
    /// </summary>
    public CameraCellViewModel? SelectedCell
    {
        get => _selectedCell;
        set
        {
            if (ReferenceEquals(_selectedCell, value))
            {
                if (value is not null) value.IsSelected = true;
                return;
            }
            if (_selectedCell is not null) _selectedCell.IsSelected = false;
            if (!Set(ref _selectedCell, value)) return;
            if (value is not null) value.IsSelected = true;
            NotifySelectedCameraChanged();
        }
    }

    private bool _hardwareWallActive;
    /// <summary>
    /// The PTZ controls depend on this flag, so a change must re-raise SelectedCameraHasPtz as
    /// well.
    /// </summary>
    public bool HardwareWallActive
    {
        get => _hardwareWallActive;
        set
        {
            if (Set(ref _hardwareWallActive, value))
                Raise(nameof(SelectedCameraHasPtz));
        }
    }

    /// <summary>
    /// True only for a live (non-archive) selected cell whose camera has PTZ, and only while the
    /// hardware wall is not active.
    /// </summary>
    public bool SelectedCameraHasPtz => SelectedCell is { IsArchiveMode: false, Camera.HasPtz: true } && !HardwareWallActive;
    public string SelectedCameraName => SelectedCell?.Camera?.Name ?? string.Empty;
    public IReadOnlyList<PtzPresetDescriptor> SelectedPtzPresets => SelectedCell?.Camera?.Descriptor.PtzPresets ?? [];

    private void NotifySelectedCameraChanged()
    {
        Raise(nameof(SelectedCameraHasPtz));
        Raise(nameof(SelectedCameraName));
        Raise(nameof(SelectedPtzPresets));
    }

    /// <summary>
    /// Gives the new cell the current watermark state, then watches it so that a camera swap or
    /// archive toggle on the selected cell refreshes the PTZ, name and preset properties; changes
    /// on other cells are ignored.
    /// </summary>
    private void AddCell(CameraCellViewModel cell)
    {
        cell.ArchiveWatermarkIdentity = ArchiveWatermarkIdentity;
        cell.ShowDemoWatermark = ShowDemoWatermark;
        cell.PropertyChanged += (_, eventArgs) =>
        {
            if ((eventArgs.PropertyName is nameof(CameraCellViewModel.Camera) or nameof(CameraCellViewModel.IsArchiveMode))
                && ReferenceEquals(cell, SelectedCell))
                NotifySelectedCameraChanged();
        };
        Cells.Add(cell);
    }

    /// <summary>
    /// Login, connection label and footer state for the bindings; the label format is online/total
    /// servers.
    /// </summary>
    private bool _isLoginVisible = true; public bool IsLoginVisible { get => _isLoginVisible; set => Set(ref _isLoginVisible, value); } private bool _canLogin = true; public bool CanLogin { get => _canLogin; set => Set(ref _canLogin, value); }
    private string _connectionLabel = "0/0 серверов"; public string ConnectionLabel { get => _connectionLabel; set => Set(ref _connectionLabel, value); } private Brush _connectionBrush = Brushes.Gray; public Brush ConnectionBrush { get => _connectionBrush; set => Set(ref _connectionBrush, value); } private string _footerStatus = "Ожидание подключения"; public string FooterStatus { get => _footerStatus; set => Set(ref _footerStatus,value); } private string _loginError=string.Empty; public string LoginError { get => _loginError; set => Set(ref _loginError,value); }
    public string ServerAddress { get => _serverAddress; set => Set(ref _serverAddress,value); } public int ServerPort { get => _serverPort; set => Set(ref _serverPort,value); } public string Username { get => _username; set => Set(ref _username,value); } public bool RememberPassword { get => _rememberPassword; set => Set(ref _rememberPassword,value); }
    private DateTime _currentTime = DateTime.Now; public DateTime CurrentTime { get => _currentTime; set => Set(ref _currentTime, value); }
    private string _cpuUsage = "CPU 0%"; public string CpuUsage { get => _cpuUsage; private set => Set(ref _cpuUsage, value); }
    private string _gpuUsage = "GPU 0%"; public string GpuUsage { get => _gpuUsage; private set => Set(ref _gpuUsage, value); }
    private string _memoryUsage = "ОЗУ 0%"; public string MemoryUsage { get => _memoryUsage; private set => Set(ref _memoryUsage, value); }

    /// <summary>
    /// Formats the three percentages as display labels, for example CpuPercent 42 becomes "CPU
    /// 42%".
    /// </summary>
    public void SetSystemMetrics(SystemMetricsSnapshot snapshot)
    {
        CpuUsage = $"CPU {snapshot.CpuPercent}%";
        GpuUsage = $"GPU {snapshot.GpuPercent}%";
        MemoryUsage = $"ОЗУ {snapshot.MemoryPercent}%";
    }

    /// <summary>
    /// Computed on each read from the cells that hold a camera, so it only updates in the view when
    /// something raises its name, as RefreshActiveStreams and the layout methods do.
    /// </summary>
    public string ActiveStreamsLabel => $"Активные окна: {Cells.Count(x => x.HasCamera)}";
    private IReadOnlyList<CameraGroupDescriptor> _cameraGroups = [];
    private readonly Dictionary<long, DeviceHealthDescriptor> _deviceHealth = [];
    private string _treeSortMode = "alphabetical";
    public string TreeSortMode => _treeSortMode;
    public bool IsManualTreeSort => _treeSortMode.Equals("manual", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Expanded state of camera-tree groups by StableKey, compared case-insensitively, kept across
    /// rebuilds so a user's open folders survive a refresh.
    /// </summary>
    private readonly Dictionary<string, bool> _treeExpansionStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts true so the first RebuildCameraTree always builds; SetConfiguration sets it when the
    /// tree's shape may have changed and RebuildCameraTree clears it.
    /// </summary>
    private bool _cameraTreeDirty = true;

    public void RefreshActiveStreams() => Raise(nameof(ActiveStreamsLabel));

    private string _archiveWatermarkIdentity = string.Empty;
    private readonly HashSet<long> _expandedSharedViewFolders = [];

    /// <summary>
    /// Replaces the personal, shared and favourite lists and rebuilds the shared folder tree,
    /// reusing old objects where nothing changed; the returned value is the combined reconcile
    /// result for the shared tree only.
    /// </summary>
    public bool SetSavedViews(SavedViewsResponse response, IReadOnlyList<long>? favoriteOrder = null)
    {
        // The selected favourite is remembered by id and the folder expansion is read from the
        // current tree before either is replaced.
        var selectedId = SelectedFavoriteView?.Id;
        CaptureSharedViewExpansionState(SharedViewTree);
        // An incoming view reuses a previous instance with the same id and camera ids; the with
        // copy takes the new CameraIds so that == then compares only the remaining members, the
        // ids having been compared element by element. Personal views sort by SortOrder, then
        // natural name.
        var personalViews = response.Personal
            .Select(view => PersonalViews.Concat(SharedViews).FirstOrDefault(previous =>
                previous.Id == view.Id
                && previous.CameraIds.SequenceEqual(view.CameraIds)
                && previous with { CameraIds = view.CameraIds } == view) ?? view)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name, NaturalStringComparer.Instance).ToArray();
        // Same instance reuse as above, but shared views keep the server's order here; the tree
        // below does its own sorting.
        var sharedViews = response.Shared
            .Select(view => PersonalViews.Concat(SharedViews).FirstOrDefault(previous =>
                previous.Id == view.Id
                && previous.CameraIds.SequenceEqual(view.CameraIds)
                && previous with { CameraIds = view.CameraIds } == view) ?? view)
            .ToArray();
        CollectionReconciler.Apply(PersonalViews, personalViews);
        CollectionReconciler.Apply(SharedViews, sharedViews);
        // Maps each favourite id to its position; an id repeated in favoriteOrder makes
        // ToDictionary throw.
        var order = (favoriteOrder ?? []).Select((id, index) => (Id: id, Index: index)).ToDictionary(x => x.Id, x => x.Index);
        // Favourites follow the stored order, ones absent from it go last via int.MaxValue, and
        // ties fall back to natural name, then id, so the order is always total.
        var favorites = personalViews.Concat(sharedViews)
            .Where(x => x.IsFavorite)
            .OrderBy(x => order.TryGetValue(x.Id, out var index) ? index : int.MaxValue)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ThenBy(x => x.Id)
            .ToArray();
        CollectionReconciler.Apply(FavoriteViews, favorites);
        // Reselects the previous favourite by id, or clears the selection when it is no longer a
        // favourite.
        SelectedFavoriteView = selectedId is { } id ? FavoriteViews.FirstOrDefault(x => x.Id == id) : null;
        var target = new ObservableCollection<SavedViewTreeNodeViewModel>();
        // Fresh folder nodes take their expansion from the set captured above, since the new nodes
        // carry no state of their own.
        var folders = response.SharedFolders.ToDictionary(x => x.Id, x => new SavedViewTreeNodeViewModel(x));
        foreach (var folder in folders.Values)
            folder.IsExpanded = _expandedSharedViewFolders.Contains(folder.Folder!.Id);
        // A folder whose parent id is missing from the response is placed at the root rather than
        // dropped.
        foreach (var folder in folders.Values.OrderBy(x => x.Folder!.SortOrder).ThenBy(x => x.Name, NaturalStringComparer.Instance))
            if (folder.Folder!.ParentId is { } parentId && folders.TryGetValue(parentId, out var parent)) parent.Children.Add(folder); else target.Add(folder);
        // Views with no folder, or an unknown folder id, likewise go to the root.
        foreach (var view in response.Shared.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, NaturalStringComparer.Instance))
        {
            var node = new SavedViewTreeNodeViewModel(view);
            if (view.FolderId is { } folderId && folders.TryGetValue(folderId, out var folder)) folder.Children.Add(node); else target.Add(node);
        }
        // Re-sorts every level, so folders and views are mixed by SortOrder and then natural name
        // regardless of insertion order.
        SortSharedViewNodes(target);
        // Current nodes indexed by StableKey so matching desired nodes can be swapped for them;
        // duplicate keys make ToDictionary throw.
        var existing = EnumerateSharedViewNodes(SharedViewTree).ToDictionary(x => x.StableKey);

        return ReconcileSharedTree(
            SharedViewTree,
            target);

        // Walks the desired tree, replacing each node with the existing one of the same key after
        // copying the new data into it, recursing into children, and reconciling each level's
        // collection; the children's results are or-ed into the level's.
        bool ReconcileSharedTree(
            ObservableCollection<SavedViewTreeNodeViewModel> targetNodes,
            IEnumerable<SavedViewTreeNodeViewModel> desired)
        {
            var childrenChanged = false;
            var nodes = desired.Select(node =>
            {
                var current = existing.GetValueOrDefault(node.StableKey) ?? node;
                if (!ReferenceEquals(current, node)) current.UpdateFrom(node);
                childrenChanged |= ReconcileSharedTree(current.Children, node.Children.ToArray());
                return current;
            }).ToArray();
            return CollectionReconciler.Apply(targetNodes, nodes) | childrenChanged;
        }
    }

    /// <summary>
    /// Pre-order walk over a shared-view subtree: each node, then all its descendants.
    /// </summary>
    private static IEnumerable<SavedViewTreeNodeViewModel> EnumerateSharedViewNodes(
        IEnumerable<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateSharedViewNodes(node.Children))
                yield return child;
        }
    }

    /// <summary>
    /// Replaces the remembered expanded folders, for example from saved settings, and applies them
    /// to the current tree at once.
    /// </summary>
    public void SetSharedViewExpansionState(IEnumerable<long> folderIds)
    {
        _expandedSharedViewFolders.Clear();
        foreach (var folderId in folderIds)
            _expandedSharedViewFolders.Add(folderId);
        ApplySharedViewExpansionState(SharedViewTree);
    }

    /// <summary>
    /// Reads the live tree first so the ids reflect what the user has open now, returned in
    /// ascending order.
    /// </summary>
    public IReadOnlyList<long> GetExpandedSharedViewFolderIds()
    {
        CaptureSharedViewExpansionState(SharedViewTree);
        return _expandedSharedViewFolders.Order().ToArray();
    }

    public void CollapseSharedViewTree()
    {
        _expandedSharedViewFolders.Clear();
        ApplySharedViewExpansionState(SharedViewTree);
    }

    /// <summary>
    /// Adds or removes each folder shown in the tree; ids of folders not currently shown stay in
    /// the set, so a folder that briefly disappears keeps its state.
    /// </summary>
    private void CaptureSharedViewExpansionState(
        IEnumerable<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Folder is not null)
            {
                if (node.IsExpanded) _expandedSharedViewFolders.Add(node.Folder.Id);
                else _expandedSharedViewFolders.Remove(node.Folder.Id);
            }
            CaptureSharedViewExpansionState(node.Children);
        }
    }

    private void ApplySharedViewExpansionState(
        IEnumerable<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Folder is not null)
                node.IsExpanded = _expandedSharedViewFolders.Contains(node.Folder.Id);
            ApplySharedViewExpansionState(node.Children);
        }
    }

    /// <summary>
    /// Sorts children before their parents, then refills each collection in place so the same
    /// ObservableCollection instances stay bound.
    /// </summary>
    private static void SortSharedViewNodes(
        ObservableCollection<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
            SortSharedViewNodes(node.Children);
        var ordered = nodes
            .OrderBy(x => x.Folder?.SortOrder ?? x.View?.SortOrder ?? 0)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ToArray();
        nodes.Clear();
        foreach (var node in ordered)
            nodes.Add(node);
    }

    /// <summary>
    /// A connected client is shown green even before any topology arrives; ApplyClusterTopology
    /// later tightens this to need at least one online node.
    /// </summary>
    public void SetConnected(bool connected)
    {
        _connected = connected;
        UpdateConnectionLabel();
        ConnectionBrush = connected ? Brushes.LimeGreen : Brushes.OrangeRed;
        FooterStatus = connected ? "LIVE · конфигурация синхронизирована" : "Переподключение к серверу…";
    }

    public void ApplyClusterTopology(ClusterTopologyMessage topology)
    {
        _clusterTotalCount = topology.Nodes.Count;
        // Nodes with status update_required count as online. Example: connected with three nodes,
        // two online, gives "2/3" and a green brush; with none online the brush turns orange-red.
        _clusterOnlineCount = topology.Nodes.Count(node => node.Status is "online" or "update_required");
        UpdateConnectionLabel();
        ConnectionBrush = _connected && _clusterOnlineCount > 0 ? Brushes.LimeGreen : Brushes.OrangeRed;
    }

    private void UpdateConnectionLabel()
    {
        var online = _connected ? _clusterOnlineCount : 0;
        ConnectionLabel = $"{online}/{_clusterTotalCount} серверов";
    }

    /// <summary>
    /// Updates the camera list from a configuration snapshot, keeping existing camera objects by
    /// id, and marks the tree dirty when groups, sort mode, camera count or any camera's
    /// tree-relevant fields change; the tree itself is rebuilt later by RebuildCameraTree.
    /// </summary>
    public void SetConfiguration(ConfigurationSnapshotMessage snapshot)
    {
        ShowDemoWatermark = snapshot.License?.ShowDemoWatermark == true;
        var descriptors = snapshot.Cameras;
        var groups = snapshot.Groups ?? [];
        // Groups are compared only while the tree is still clean, since a dirty flag stays set
        // until the next rebuild; groups are ordered by id and compared with their default
        // equality.
        if (!_cameraTreeDirty)
        {
            _cameraTreeDirty =
                !_cameraGroups.OrderBy(x => x.Id).SequenceEqual(groups.OrderBy(x => x.Id))
                || _treeSortMode != snapshot.TreeSortMode
                || Cameras.Count != descriptors.Count;
        }
        _cameraGroups = groups;
        _treeSortMode = snapshot.TreeSortMode;
        var existingById = Cameras.ToDictionary(x => x.Id);
        var updated = new List<CameraItemViewModel>();
        // Cameras are ordered by natural name, so "Cam 2" comes before "Cam 10".
        foreach (var descriptor in descriptors.OrderBy(x => x.Name, NaturalStringComparer.Instance))
        {
            var camera = existingById.GetValueOrDefault(descriptor.Id);
            _cameraTreeDirty |= camera is null || !SameTreeIdentity(camera.Descriptor, descriptor);
            if (camera is null) camera = new CameraItemViewModel(descriptor);
            else camera.UpdateDescriptor(descriptor);
            // Cached health is applied only when known; cameras without a device or entry keep
            // their current health flags until ApplyDeviceHealth resets them.
            if (descriptor.DeviceId > 0 && _deviceHealth.TryGetValue(descriptor.DeviceId, out var health))
            {
                camera.DeviceOnline = health.Online;
                camera.DeviceHealthKnown = true;
            }
            updated.Add(camera);
        }
        CollectionReconciler.Apply(Cameras, updated);
        // Cells showing a camera that has left the configuration are emptied; the rest re-read
        // their camera's updated settings.
        var liveById = updated.ToDictionary(x => x.Id);
        foreach (var cell in Cells)
        {
            var camera = cell.Camera;
            if (camera is not null && !liveById.ContainsKey(camera.Id)) cell.Camera = null;
            else cell.RefreshCameraConfiguration();
        }
        RefreshLayoutMembership();
        Raise(nameof(SelectedCameraHasPtz));
        Raise(nameof(SelectedCameraName));
        Raise(nameof(SelectedPtzPresets));
        Raise(nameof(ActiveStreamsLabel));
        Raise(nameof(TreeSortMode));
        Raise(nameof(IsManualTreeSort));
    }

    /// <summary>
    /// The descriptor fields that decide where and how a camera appears in the tree; a null
    /// ExternalTreePaths equals an empty one.
    /// </summary>
    private static bool SameTreeIdentity(CameraDescriptor left, CameraDescriptor right) =>
        left.Id == right.Id
        && left.Name == right.Name
        && left.Group == right.Group
        && left.GroupId == right.GroupId
        && left.DeviceId == right.DeviceId
        && left.DeviceType == right.DeviceType
        && left.DeviceName == right.DeviceName
        && left.Vendor == right.Vendor
        && left.SortOrder == right.SortOrder
        && left.DeviceSortOrder == right.DeviceSortOrder
        && left.HasPtz == right.HasPtz
        && (left.ExternalTreePaths ?? []).SequenceEqual(right.ExternalTreePaths ?? []);

    /// <summary>
    /// An update replaces the cached entry only when its CheckedUtc is the same or newer, so
    /// late-arriving older reports are ignored. Every camera's flags are then recomputed, and
    /// cameras with no device id or no cached entry become unknown and offline.
    /// </summary>
    public void ApplyDeviceHealth(IEnumerable<DeviceHealthDescriptor> devices)
    {
        foreach (var device in devices)
        {
            if (!_deviceHealth.TryGetValue(device.DeviceId, out var current) || current.CheckedUtc <= device.CheckedUtc)
                _deviceHealth[device.DeviceId] = device;
        }
        foreach (var camera in Cameras)
        {
            DeviceHealthDescriptor? health = null;
            var hasHealth = camera.Descriptor.DeviceId > 0 && _deviceHealth.TryGetValue(camera.Descriptor.DeviceId, out health);
            camera.DeviceHealthKnown = hasHealth;
            camera.DeviceOnline = health?.Online == true;
        }
        foreach (var node in CameraTree)
            node.RefreshCounts();
    }
    /// <summary>
    /// Unknown camera ids and case-insensitively equal states are ignored, so the tree counts are
    /// refreshed only on a real change.
    /// </summary>
    public void ApplyCameraStreamState(int cameraId, string state)
    {
        var camera = Cameras.FirstOrDefault(item => item.Id == cameraId);
        if (camera is null || camera.State.Equals(state, StringComparison.OrdinalIgnoreCase)) return;
        camera.State = state;
        foreach (var node in CameraTree)
            node.RefreshCounts();
    }
    public DeviceHealthDescriptor? GetDeviceHealth(long deviceId) => _deviceHealth.TryGetValue(deviceId, out var health) ? health : null;

    private CameraTreeNodeViewModel? _wallInputSection;
    /// <summary>
    /// Does nothing when the inputs equal the current section's; otherwise the section is replaced
    /// at the top of the tree, or removed when the list is empty.
    /// </summary>
    public void SetHardwareWallInputs(IReadOnlyList<HardwareWallInput> inputs)
    {
        if (_wallInputSection is not null
            && _wallInputSection.Children.Select(n => n.WallInput).SequenceEqual(inputs))
            return;
        if (_wallInputSection is not null)
            CameraTree.Remove(_wallInputSection);
        _wallInputSection = inputs.Count == 0 ? null : CameraTreeNodeViewModel.WallInputs(inputs);
        if (_wallInputSection is not null)
            CameraTree.Insert(0, _wallInputSection);
    }

    /// <summary>
    /// Rebuilds the camera tree for a search text, skipping the work when nothing is dirty and the
    /// trimmed query is unchanged (ordinal comparison); it builds a fresh node tree and then
    /// reconciles it into CameraTree so existing node objects are reused by StableKey.
    /// </summary>
    public bool RebuildCameraTree(string search)
    {
        var query = search?.Trim();
        if (!_cameraTreeDirty && string.Equals(_treeQuery, query, StringComparison.Ordinal))
            return false;

        var searchActive = !string.IsNullOrWhiteSpace(query);
        // Expansion is saved only when the previous build was not a search, so the all-open state
        // a search forces never overwrites the user's own choices.
        if (!_treeSearchActive)
            CaptureTreeExpansion(CameraTree);
        var roots = new List<CameraTreeNodeViewModel>();
        var groupNodes = new Dictionary<long, CameraTreeNodeViewModel>();
        // Builds a slash path from the root group down, for example A > B > C gives "A/B/C"; a
        // missing parent ends the path, and the visited set stops a cyclic parent chain by
        // returning the repeated group's bare name.
        string GroupPath(CameraGroupDescriptor group, HashSet<long> visited)
        {
            if (!visited.Add(group.Id)) return group.Name;
            var parent = group.ParentId is { } parentId
                ? _cameraGroups.FirstOrDefault(x => x.Id == parentId)
                : null;
            var path = parent is null ? group.Name : GroupPath(parent, visited) + "/" + group.Name;
            visited.Remove(group.Id);
            return path;
        }
        foreach (var group in _cameraGroups)
        {
            var parentKey = group.ParentId is { } parentId ? $"group:{parentId}" : "root";
            groupNodes[group.Id] = CameraTreeNodeViewModel.GroupNode(parentKey, group, GroupPath(group, []));
        }
        // Groups whose parent is not in the list become roots; every group gets a node, so empty
        // groups remain unless a search prunes them.
        foreach (var node in groupNodes.Values)
        {
            if (node.Group?.ParentId is { } parentId && groupNodes.TryGetValue(parentId, out var parent))
                parent.Add(node);
            else
                roots.Add(node);
        }

        // Non-recorder cameras go into their group, else at the root when they belong to a device,
        // else into groups made from the text of their Group path.
        foreach (var camera in Cameras.Where(x => !IsRecorderChannel(x) && MatchesTreeSearch(x, query)))
        {
            if (camera.Descriptor.GroupId is { } groupId && groupNodes.TryGetValue(groupId, out var group))
                group.Add(CameraTreeNodeViewModel.DeviceCameraNode(group.StableKey, camera));
            else if (camera.Descriptor.DeviceId > 0)
                roots.Add(CameraTreeNodeViewModel.DeviceCameraNode("root", camera));
            else
                AddLegacyCamera(roots, camera);
        }
        // Recorder channels are grouped per device; channels without a device are keyed by their
        // negated camera id so each stands alone and cannot collide with a positive device id.
        foreach (var recorder in Cameras.Where(IsRecorderChannel).GroupBy(x => x.Descriptor.DeviceId > 0 ? x.Descriptor.DeviceId : -x.Id))
        {
            var first = recorder.First();
            var name = string.IsNullOrWhiteSpace(first.Descriptor.DeviceName) ? $"Регистратор {first.Descriptor.DeviceId}" : first.Descriptor.DeviceName.Trim();
            // A search matching the recorder's name keeps all its channels; otherwise only
            // channels that match themselves, and a recorder with none is skipped.
            var deviceMatches = !string.IsNullOrWhiteSpace(query) && name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            var channels = recorder.Where(x => deviceMatches || MatchesTreeSearch(x, query)).ToArray();
            if (channels.Length == 0) continue;

            CameraTreeNodeViewModel deviceNode;
            // The recorder is placed by its first channel's group, with a path under that group,
            // or at the root.
            if (first.Descriptor.GroupId is { } groupId && groupNodes.TryGetValue(groupId, out var group))
            {
                deviceNode = CameraTreeNodeViewModel.DeviceGroup(
                    group.StableKey,
                    recorder.Key,
                    name,
                    group.Path + "/" + name,
                    first.Descriptor.DeviceSortOrder);
                group.Add(deviceNode);
            }
            else
            {
                deviceNode = CameraTreeNodeViewModel.DeviceGroup(
                    "root",
                    recorder.Key,
                    name,
                    name,
                    first.Descriptor.DeviceSortOrder);
                roots.Add(deviceNode);
            }
            // These two vendors supply their own folder paths per camera, so their channels are
            // laid out in those nested folders under the recorder.
            if (first.Descriptor.Vendor.Equals("forpost", StringComparison.OrdinalIgnoreCase) ||
                first.Descriptor.Vendor.Equals("trassir", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var camera in channels) AddExternalTreeCamera(deviceNode, camera);
            }
            else
            {
                foreach (var camera in channels) deviceNode.Add(CameraTreeNodeViewModel.CameraNode(deviceNode.StableKey, camera));
            }
        }
        // Pruning happens only while searching, so without a search empty groups stay visible.
        if (!string.IsNullOrWhiteSpace(query)) PruneEmptyGroups(roots);
        SortTree(roots, IsManualTreeSort);
        ApplyTreeExpansion(roots, searchActive);
        // Keep the optional wall-input section pinned at the top of the tree.
        if (_wallInputSection is not null)
            roots.Insert(0, _wallInputSection);
        // Existing nodes by StableKey, ignoring case like the expansion map; a duplicate key makes
        // ToDictionary throw.
        var existing = EnumerateTreeNodes(CameraTree).ToDictionary(x => x.StableKey, StringComparer.OrdinalIgnoreCase);
        var changed = ReconcileTree(CameraTree, roots, null);
        foreach (var node in CameraTree) node.RefreshCounts();
        _treeSearchActive = searchActive;
        _treeQuery = query;
        _cameraTreeDirty = false;
        return changed;

        // Like the shared-view reconcile, but each reused node is also told its new parent;
        // expansion is copied from the built node only when entering, in or leaving a search, so
        // ordinary refreshes leave open folders alone.
        bool ReconcileTree(
            ObservableCollection<CameraTreeNodeViewModel> target,
            IEnumerable<CameraTreeNodeViewModel> desired,
            CameraTreeNodeViewModel? parent)
        {
            var childrenChanged = false;
            var nodes = desired.Select(node =>
            {
                var current = existing.GetValueOrDefault(node.StableKey) ?? node;
                current.UpdateFrom(node, parent);
                if (searchActive || _treeSearchActive)
                    current.IsExpanded = node.IsExpanded;
                childrenChanged |= ReconcileTree(current.Children, node.Children.ToArray(), current);
                return current;
            }).ToArray();
            return CollectionReconciler.Apply(target, nodes) | childrenChanged;
        }
    }

    /// <summary>
    /// Closes every group and records that, so later rebuilds keep them closed.
    /// </summary>
    public void CollapseCameraTree()
    {
        foreach (var node in EnumerateTreeNodes(CameraTree).Where(x => x.IsGroup))
        {
            node.IsExpanded = false;
            _treeExpansionStates[node.StableKey] = false;
        }
    }

    private void CaptureTreeExpansion(IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var node in EnumerateTreeNodes(nodes).Where(x => x.IsGroup))
            _treeExpansionStates[node.StableKey] = node.IsExpanded;
    }

    /// <summary>
    /// During a search every group opens; otherwise a group opens only if recorded open, so unknown
    /// groups start collapsed.
    /// </summary>
    private void ApplyTreeExpansion(IEnumerable<CameraTreeNodeViewModel> nodes, bool searchActive)
    {
        foreach (var node in EnumerateTreeNodes(nodes).Where(x => x.IsGroup))
            node.IsExpanded = searchActive || _treeExpansionStates.GetValueOrDefault(node.StableKey);
    }

    private static IEnumerable<CameraTreeNodeViewModel> EnumerateTreeNodes(
        IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateTreeNodes(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// Only the children list and key of the innermost legacy group are used here.
    /// </summary>
    private static void AddLegacyCamera(List<CameraTreeNodeViewModel> roots, CameraItemViewModel camera)
    {
        var (parentChildren, parentKey, groupPath) = EnsureLegacyParent(roots, camera.Group);
        parentChildren.Add(CameraTreeNodeViewModel.CameraNode(parentKey, camera));
    }

    /// <summary>
    /// Blank and case-insensitively repeated paths are dropped; a camera with no paths hangs
    /// directly under the recorder, and one with several paths appears once under each.
    /// </summary>
    private static void AddExternalTreeCamera(CameraTreeNodeViewModel deviceNode, CameraItemViewModel camera)
    {
        var paths = (camera.Descriptor.ExternalTreePaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
        {
            deviceNode.Add(CameraTreeNodeViewModel.CameraNode(deviceNode.StableKey, camera));
            return;
        }
        // Each path segment becomes a folder keyed by vendor, device and full path, reused when it
        // exists. Example: path "Floor 1/Hall" under recorder path "Rec" creates "Rec/Floor 1" and
        // then "Rec/Floor 1/Hall", and the camera goes under the last.
        foreach (var path in paths)
        {
            var parent = deviceNode;
            var currentPath = deviceNode.Path;
            foreach (var segment in SplitGroupPath(path))
            {
                currentPath = currentPath + "/" + segment;
                var key = $"external-group:{camera.Descriptor.Vendor}:{camera.Descriptor.DeviceId}:{currentPath}";
                var next = parent.Children.FirstOrDefault(node => node.StableKey.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (next is null)
                {
                    next = CameraTreeNodeViewModel.ExternalGroup(key, parent.StableKey, segment, currentPath);
                    parent.Add(next);
                }
                parent = next;
            }
            parent.Add(CameraTreeNodeViewModel.ExternalCameraNode(parent.StableKey, camera, path));
        }
    }

    /// <summary>
    /// Walks or creates one legacy group per path segment starting at the roots, looking each up by
    /// a legacy-group: key built from the path so far; an empty group name becomes the single
    /// fallback segment from SplitGroupPath.
    /// </summary>
    private static (IList<CameraTreeNodeViewModel> Children, string Key, string GroupPath) EnsureLegacyParent(List<CameraTreeNodeViewModel> roots, string groupPath)
    {
        IList<CameraTreeNodeViewModel> children = roots;
        var key = "root";
        var path = string.Empty;
        foreach (var segment in SplitGroupPath(groupPath))
        {
            path = string.IsNullOrEmpty(path) ? segment : $"{path}/{segment}";
            var node = children.FirstOrDefault(x => x.StableKey.Equals($"legacy-group:{path}", StringComparison.OrdinalIgnoreCase));
            if (node is null)
            {
                node = CameraTreeNodeViewModel.LegacyGroup(key, segment, path);
                children.Add(node);
            }
            children = node.Children;
            key = node.StableKey;
        }
        return (children, key, path);
    }

    /// <summary>
    /// Manual mode orders by SortOrder, then natural name; otherwise by name alone. Each level is
    /// cleared and refilled, then groups are sorted recursively.
    /// </summary>
    private static void SortTree(IList<CameraTreeNodeViewModel> nodes, bool manualSort)
    {
        if (nodes.Count == 0) return;
        var ordered = nodes
            .OrderBy(x => manualSort ? x.SortOrder : 0)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ToArray();
        nodes.Clear();
        foreach (var node in ordered) nodes.Add(node);
        foreach (var group in ordered.Where(x => x.IsGroup)) SortTree(group.Children, manualSort);
    }

    /// <summary>
    /// Children are pruned first, so a group holding only empty groups is removed too; the ToArray
    /// copy allows removing while iterating.
    /// </summary>
    private static void PruneEmptyGroups(IList<CameraTreeNodeViewModel> nodes)
    {
        foreach (var group in nodes.Where(x => x.IsGroup).ToArray())
        {
            PruneEmptyGroups(group.Children);
            if (group.Children.Count == 0) nodes.Remove(group);
        }
    }

    /// <summary>
    /// An empty or blank query matches everything; otherwise the name, group, device name or any
    /// external path must contain it, ignoring case under the current culture.
    /// </summary>
    private static bool MatchesTreeSearch(CameraItemViewModel camera, string? query)
        => string.IsNullOrWhiteSpace(query)
           || camera.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || camera.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || (camera.Descriptor.DeviceName ?? string.Empty).Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || (camera.Descriptor.ExternalTreePaths?.Any(path => path.Contains(query, StringComparison.CurrentCultureIgnoreCase)) ?? false);

    private static bool IsRecorderChannel(CameraItemViewModel camera)
        => camera.Descriptor.DeviceType.Equals("recorder", StringComparison.OrdinalIgnoreCase)
           || camera.Descriptor.DeviceType.Equals("nvr", StringComparison.OrdinalIgnoreCase)
           || camera.Descriptor.DeviceType.Equals("dvr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on either slash and trims, dropping empty parts; a value with no parts, such as " /
    /// ", yields the fallback group name.
    /// </summary>
    private static IEnumerable<string> SplitGroupPath(string value)
    {
        var parts = value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? ["Без группы"] : parts;
    }

    /// <summary>
    /// Without a focus camera the grid is resized in place, keeping assignments; with one, all
    /// cells are replaced, the focus camera fills slot 0 and is selected. Example: SetLayout(10, 0,
    /// camera) clamps to 8x1 and builds eight cells.
    /// </summary>
    public void SetLayout(int rows, int columns, CameraItemViewModel? focus = null)
    {
        if (focus is null) { ResizeCellsPreservingState(rows, columns); return; }
        LayoutMode = "uniform"; Rows = Math.Clamp(rows, 1, 8); Columns = Math.Clamp(columns, 1, 8);
        Cells.Clear();
        AddCell(new CameraCellViewModel { Slot = 0, Camera = focus });
        for (var i = 1; i < Rows * Columns; i++) AddCell(new CameraCellViewModel { Slot = i });
        SelectedCell = Cells[0];
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>
    /// Falls back to the first cell when nothing is selected; First throws if there are no cells.
    /// </summary>
    public void AssignSelected(CameraItemViewModel camera)
    {
        var target = SelectedCell ?? Cells.First();
        target.Camera = camera;
        target.StatusLabel = "Подключение…";
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>
    /// Fills visible cells in order from startIndex, clamped into range, and returns how many were
    /// assigned. Example: four visible cells, startIndex 2 and five cameras assign two and return
    /// 2; extra cameras are ignored.
    /// </summary>
    public int FillCurrentLayout(IReadOnlyList<CameraItemViewModel> cameras, int startIndex = 0)
    {
        var targets = Cells.Where(cell => cell.IsVisibleInWall).ToArray();
        if (targets.Length == 0) return 0;
        startIndex = Math.Clamp(startIndex, 0, targets.Length - 1);
        var assignable = Math.Min(cameras.Count, targets.Length - startIndex);
        for (var index = 0; index < assignable; index++)
        {
            targets[startIndex + index].Camera = cameras[index];
            targets[startIndex + index].StatusLabel = "Подключение…";
        }
        return assignable;
    }

    /// <summary>Resizes a uniform layout without discarding already assigned tiles.</summary>
    public void ResizeLayoutPreservingAssignments(int rows, int columns) =>
        ResizeCellsPreservingState(rows, columns);

    /// <summary>
    /// Example: going from 3x3 to 2x2 keeps the first four cells and their cameras and drops the
    /// last five.
    /// </summary>
    private void ResizeCellsPreservingState(int rows, int columns)
    {
        var selected = SelectedCell;
        LayoutMode = "uniform";
        Rows = Math.Clamp(rows, 1, 8);
        Columns = Math.Clamp(columns, 1, 8);
        var targetCount = Rows * Columns;
        ResizeCellCollection(targetCount, selected);
    }

    /// <summary>
    /// Special layouts use fewer cells than the grid holds, for example "13" places thirteen cells
    /// on a 4x4 grid; an unknown mode throws before any state changes.
    /// </summary>
    public void SetSpecialLayout(string mode)
    {
        var (rows, columns, count) = mode switch
        {
            "13" => (4, 4, 13),
            "6" => (3, 3, 6),
            "8" => (4, 4, 8),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        var selected = SelectedCell;
        LayoutMode = mode; Rows = rows; Columns = columns;
        ResizeCellCollection(count, selected);
    }

    /// <summary>
    /// Cells are trimmed from the end or added with Slot equal to the current count, so slots stay
    /// numbered from zero in order; every cell becomes visible again and the previous selection is
    /// kept when it survived.
    /// </summary>
    private void ResizeCellCollection(int targetCount, CameraCellViewModel? selected)
    {
        while (Cells.Count > targetCount) Cells.RemoveAt(Cells.Count - 1);
        while (Cells.Count < targetCount) AddCell(new CameraCellViewModel { Slot = Cells.Count });
        foreach (var cell in Cells) cell.IsVisibleInWall = true;
        SelectedCell = selected is not null && Cells.Contains(selected) ? selected : Cells.FirstOrDefault();
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>
    /// Enters runtime fullscreen for a single already-assigned camera.
    /// </summary>
    public void EnterFullscreenPresentation(CameraCellViewModel selectedCell)
    {
        // Hides every other cell without removing it, so assignments survive; the previous grid is
        // not stored here and must be passed back to ExitFullscreenPresentation.
        foreach (var cell in Cells) cell.IsVisibleInWall = cell == selectedCell;
        LayoutMode = "uniform"; Rows = 1; Columns = 1; SelectedCell = selectedCell;
    }

    /// <summary>
    /// Restores the layout geometry that existed before runtime fullscreen.
    /// </summary>
    public void ExitFullscreenPresentation(int rows, int columns, string layoutMode = "uniform")
    {
        LayoutMode = layoutMode;
        Rows = Math.Clamp(rows, 1, 8);
        Columns = Math.Clamp(columns, 1, 8);
        foreach (var cell in Cells) cell.IsVisibleInWall = true;
    }
    /// <summary>
    /// Marks each camera by whether any cell shows it, then refreshes the tree counts from each
    /// root.
    /// </summary>
    public void RefreshLayoutMembership()
    {
        var assigned = Cells.Where(x => x.Camera is not null).Select(x => x.Camera!.Id).ToHashSet();
        foreach (var camera in Cameras) camera.IsInCurrentLayout = assigned.Contains(camera.Id);
        foreach (var node in CameraTree) node.RefreshCounts();
    }

    /// <summary>
    /// Natural ordering: digit runs compare as numbers, other characters case-insensitively, and
    /// null sorts first.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new();

        public int Compare(string? left, string? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            var a = 0;
            var b = 0;
            while (a < left.Length && b < right.Length)
            {
                // Leading zeros are stripped so a longer run is the larger number and equal
                // lengths compare digit by digit; "2" sorts before "10", and "007" equals "7" with
                // comparison going on past the run.
                if (char.IsDigit(left[a]) && char.IsDigit(right[b]))
                {
                    var startA = a;
                    var startB = b;
                    while (a < left.Length && char.IsDigit(left[a])) a++;
                    while (b < right.Length && char.IsDigit(right[b])) b++;
                    var numberA = left.AsSpan(startA, a - startA).TrimStart('0');
                    var numberB = right.AsSpan(startB, b - startB).TrimStart('0');
                    var byLength = numberA.Length.CompareTo(numberB.Length);
                    if (byLength != 0) return byLength;
                    var byNumber = numberA.CompareTo(numberB, StringComparison.Ordinal);
                    if (byNumber != 0) return byNumber;
                    continue;
                }

                var byCharacter = char.ToUpperInvariant(left[a]).CompareTo(char.ToUpperInvariant(right[b]));
                if (byCharacter != 0) return byCharacter;
                a++;
                b++;
            }
            // When one string runs out first, the one with fewer characters left sorts first, so
            // "Cam" comes before "Cam 1".
            return (left.Length - a).CompareTo(right.Length - b);
        }
    }
}
