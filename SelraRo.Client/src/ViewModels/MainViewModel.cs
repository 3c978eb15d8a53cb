/*
 * Holds the state behind the console's main window and turns server pushes into bindable
 * collections. Configuration snapshots update the camera list in place and mark the camera tree
 * dirty only when data that decides tree placement changes. RebuildCameraTree then builds a full
 * unfiltered tree, merges it into the live nodes by stable key, caches it and filters it for the
 * current search. Health and stream-state pushes only recount the affected branches. Saved-view
 * responses are reconciled against the existing collections so unchanged rows keep their objects,
 * and the grid methods grow or shrink one Cells collection while keeping selection, watermarks and
 * in-layout flags consistent.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client.ViewModels;

/// <summary>
/// Setters use the boolean result of Set to skip follow-up work, such as pushing to every cell or
/// raising dependent properties, when nothing changed.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Kept in step with each cell's IsSelected flag by the SelectedCell setter, so at most one
    /// cell is flagged.
    /// </summary>
    private CameraCellViewModel? _selectedCell;
    private string _serverAddress;
    private string _username;
    private int _serverPort;
    private bool _rememberPassword;
    /// <summary>
    /// Last value passed to SetConnected; while false, the label reports zero online nodes whatever
    /// the topology says.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Counts from the latest topology push; a node counts as online when its status is "online" or
    /// "update_required".
    /// </summary>
    private int _clusterOnlineCount;
    private int _clusterTotalCount;
    /// <summary>
    /// True after a non-empty filter was applied; while true, expansion is not captured, so groups
    /// forced open by a search are not saved as the user's choice.
    /// </summary>
    private bool _treeSearchActive;
    /// <summary>
    /// Trimmed query of the last filter, compared ordinally so a repeated query with a clean tree
    /// does no work.
    /// </summary>
    private string? _treeQuery;
    private bool _showStreamInfo;
    private bool _showDemoWatermark;
    private SavedViewDescriptor? _selectedFavoriteView;
    private bool _hardwareWallActive;
    private bool _canUseAccessControl;
    /// <summary>
    /// Top-level tree section for wall inputs, or null when the service lists none; always placed
    /// first among the roots.
    /// </summary>
    private CameraTreeNodeViewModel? _wallInputSection;
    private int _rows = 2;
    private int _columns = 2;
    private string _layoutMode = "uniform";
    private bool _isLoginVisible = true;
    private bool _canLogin = true;
    private string _connectionLabel = "0/0";
    private string _footerStatus = "Ожидание подключения";
    private string _loginError = "";
    private Brush _connectionBrush = Brushes.Gray;
    private DateTime _currentTime = DateTime.Now;
    private string _cpuUsage = "CPU 0%";
    private string _gpuUsage = "GPU 0%";
    private string _memoryUsage = "ОЗУ 0%";
    private IReadOnlyList<CameraGroupDescriptor> _cameraGroups = Array.Empty<CameraGroupDescriptor>();
    /// <summary>
    /// Newest health record per device id. It survives configuration snapshots so that new camera
    /// view models pick up health already known.
    /// </summary>
    private readonly Dictionary<long, DeviceHealthDescriptor> _deviceHealth = new();
    private string _treeSortMode = "alphabetical";
    /// <summary>
    /// Remembered open or closed state of group nodes by StableKey, compared case-insensitively; a
    /// group with no entry opens collapsed.
    /// </summary>
    private readonly Dictionary<string, bool> _treeExpansionStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of shared-view folders that are open; reapplied whenever SetSavedViews rebuilds the
    /// folder nodes.
    /// </summary>
    private readonly HashSet<long> _expandedSharedViewFolders = new();
    /// <summary>
    /// Starts true so the first RebuildCameraTree builds the tree instead of filtering an empty
    /// cache.
    /// </summary>
    private bool _cameraTreeDirty = true;
    /// <summary>
    /// Unfiltered roots and each node's unfiltered child array as of the last rebuild; the filter
    /// always picks from these, so narrowing a search never loses nodes.
    /// </summary>
    private CameraTreeNodeViewModel[] _fullTreeRoots = Array.Empty<CameraTreeNodeViewModel>();
    private Dictionary<CameraTreeNodeViewModel, CameraTreeNodeViewModel[]> _fullTreeChildren = new();
    /// <summary>
    /// Every node of the last full tree by StableKey, reused as the pool of existing nodes on the
    /// next rebuild.
    /// </summary>
    private Dictionary<string, CameraTreeNodeViewModel> _treeNodesByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every node that shows a given camera; one camera can have several nodes, for example one per
    /// external tree path.
    /// </summary>
    private Dictionary<int, CameraTreeNodeViewModel[]> _treeNodesByCamera = new();
    /// <summary>
    /// Camera view models by id from the last snapshot, used for cheap stream-state lookups.
    /// </summary>
    private Dictionary<int, CameraItemViewModel> _camerasById = new();
    private string _archiveWatermarkIdentity = string.Empty;

    public ObservableCollection<CameraItemViewModel> Cameras { get; } = [];
    public TreeNodeCollection CameraTree { get; } = [];
    public ObservableCollection<CameraCellViewModel> Cells { get; } = [];
    public ObservableCollection<SavedViewDescriptor> PersonalViews { get; } = [];
    public ObservableCollection<SavedViewDescriptor> SharedViews { get; } = [];
    public ObservableCollection<SavedViewDescriptor> FavoriteViews { get; } = [];
    public ObservableCollection<SavedViewTreeNodeViewModel> SharedViewTree { get; } = [];

    /// <summary>
    /// Copies the connection and display settings, creates the starting 2×2 grid and starts a
    /// one-second clock on the dispatcher of the constructing thread.
    /// </summary>
    public MainViewModel(ClientSettings settings)
    {
        _serverAddress = settings.ServerAddress;
        _serverPort = settings.ServerPort;
        _username = settings.Username;
        _rememberPassword = settings.RememberPassword;
        _showStreamInfo = settings.ShowStreamInformation;
        // With no focus camera this takes the resize path, which adds four empty cells to the
        // empty Cells collection and selects the first.
        SetLayout(2, 2);
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (_, _) => CurrentTime = DateTime.Now;
        timer.Start();
    }

    public SavedViewDescriptor? SelectedFavoriteView
    {
        get => _selectedFavoriteView;
        set => Set(ref _selectedFavoriteView, value);
    }

    public int Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public int Columns
    {
        get => _columns;
        private set => Set(ref _columns, value);
    }

    public string LayoutMode
    {
        get => _layoutMode;
        private set => Set(ref _layoutMode, value);
    }

    public bool ShowStreamInfo
    {
        get => _showStreamInfo;
        set => Set(ref _showStreamInfo, value);
    }

    /// <summary>
    /// Null is stored as an empty string. A change is pushed to every existing cell, and AddCell
    /// copies the value to cells created later.
    /// </summary>
    public string ArchiveWatermarkIdentity
    {
        get => _archiveWatermarkIdentity;
        set
        {
            if (!Set(ref _archiveWatermarkIdentity, value ?? string.Empty)) return;
            foreach (var cell in Cells) cell.ArchiveWatermarkIdentity = _archiveWatermarkIdentity;
        }
    }

    /// <summary>
    /// Changes go to every existing cell, and AddCell copies the current value to new cells.
    /// </summary>
    public bool ShowDemoWatermark
    {
        get => _showDemoWatermark;
        private set
        {
            if (!Set(ref _showDemoWatermark, value)) return;
            foreach (var cell in Cells) cell.ShowDemoWatermark = value;
        }
    }

    public CameraCellViewModel? SelectedCell
    {
        get => _selectedCell;
        set
        {
            // Reassigning the current cell still reasserts its IsSelected flag but raises no
            // change notification.
            if (ReferenceEquals(_selectedCell, value))
            {
                if (value is not null) value.IsSelected = true;
                return;
            }

            // The old cell is cleared before the field changes so that two cells are never flagged
            // at once.
            if (_selectedCell is not null) _selectedCell.IsSelected = false;
            if (!Set(ref _selectedCell, value)) return;
            if (value is not null) value.IsSelected = true;
            NotifySelectedCameraChanged();
        }
    }

    public bool CanUseAccessControl
    {
        get => _canUseAccessControl;
        set => Set(ref _canUseAccessControl, value);
    }

    public bool HardwareWallActive
    {
        get => _hardwareWallActive;
        set
        {
            if (Set(ref _hardwareWallActive, value)) Raise(nameof(SelectedCameraHasPtz));
        }
    }

    /// <summary>
    /// False while a hardware wall is active, or when there is no selection, the selected cell is
    /// in archive mode, has no camera, or its camera has no PTZ.
    /// </summary>
    public bool SelectedCameraHasPtz => !HardwareWallActive &&
        SelectedCell is { IsArchiveMode: false, Camera: { } camera } && camera.HasPtz;

    public string SelectedCameraName => SelectedCell?.Camera?.Name ?? string.Empty;
    public IReadOnlyList<PtzPresetDescriptor> SelectedPtzPresets => SelectedCell?.Camera?.Descriptor.PtzPresets ?? Array.Empty<PtzPresetDescriptor>();

    private void NotifySelectedCameraChanged()
    {
        Raise(nameof(SelectedCameraHasPtz));
        Raise(nameof(SelectedCameraName));
        Raise(nameof(SelectedPtzPresets));
    }

    /// <summary>
    /// Every cell enters Cells through here so it receives the current watermark settings and the
    /// selection watch. The handler checks the selection when the event fires, so it also serves a
    /// cell that is selected later.
    /// </summary>
    private void AddCell(CameraCellViewModel cell)
    {
        cell.ArchiveWatermarkIdentity = ArchiveWatermarkIdentity;
        cell.ShowDemoWatermark = ShowDemoWatermark;
        cell.PropertyChanged += (_, eventArgs) =>
        {
            if ((eventArgs.PropertyName == nameof(CameraCellViewModel.Camera) ||
                 eventArgs.PropertyName == nameof(CameraCellViewModel.IsArchiveMode)) &&
                ReferenceEquals(cell, SelectedCell))
            {
                NotifySelectedCameraChanged();
            }
        };
        Cells.Add(cell);
    }

    public bool IsLoginVisible
    {
        get => _isLoginVisible;
        set => Set(ref _isLoginVisible, value);
    }

    public bool CanLogin
    {
        get => _canLogin;
        set => Set(ref _canLogin, value);
    }


    public string ConnectionLabel
    {
        get => _connectionLabel;
        set => Set(ref _connectionLabel, value);
    }

    public Brush ConnectionBrush
    {
        get => _connectionBrush;
        set => Set(ref _connectionBrush, value);
    }

    public string FooterStatus
    {
        get => _footerStatus;
        set => Set(ref _footerStatus, value);
    }

    public string LoginError
    {
        get => _loginError;
        set => Set(ref _loginError, value);
    }

    public string ServerAddress
    {
        get => _serverAddress;
        set => Set(ref _serverAddress, value);
    }

    public int ServerPort
    {
        get => _serverPort;
        set => Set(ref _serverPort, value);
    }

    public string Username
    {
        get => _username;
        set => Set(ref _username, value);
    }

    public bool RememberPassword
    {
        get => _rememberPassword;
        set => Set(ref _rememberPassword, value);
    }

    public DateTime CurrentTime
    {
        get => _currentTime;
        set => Set(ref _currentTime, value);
    }

    public string CpuUsage
    {
        get => _cpuUsage;
        private set => Set(ref _cpuUsage, value);
    }

    public string GpuUsage
    {
        get => _gpuUsage;
        private set => Set(ref _gpuUsage, value);
    }

    public string MemoryUsage
    {
        get => _memoryUsage;
        private set => Set(ref _memoryUsage, value);
    }

    /// <summary>
    /// Percentages are shown as given by the snapshot, without rounding or clamping.
    /// </summary>
    public void SetSystemMetrics(SelraRo.Client.Services.SystemMetricsSnapshot snapshot)
    {
        CpuUsage = $"CPU {snapshot.CpuPercent}%";
        GpuUsage = $"GPU {snapshot.GpuPercent}%";
        MemoryUsage = $"ОЗУ {snapshot.MemoryPercent}%";
    }

    /// <summary>
    /// Counts cells with HasCamera. Cell changes do not notify this by themselves, so callers raise
    /// it after assignments.
    /// </summary>
    public string ActiveStreamsLabel => $"Активные окна: {Cells.Count(x => x.HasCamera)}";
    public string TreeSortMode => _treeSortMode;
    public bool IsManualTreeSort => _treeSortMode.Equals("manual", StringComparison.OrdinalIgnoreCase);

    public void RefreshActiveStreams() => Raise(nameof(ActiveStreamsLabel));

    /// <summary>
    /// Applies the server result without recreating unchanged rows or their WebView/decoders.
    /// Returns whether the shared view tree changed.
    /// </summary>
    public bool SetSavedViews(SavedViewsResponse response, IReadOnlyList<long>? favoriteOrder = null)
    {
        // The selected favourite is remembered by id, and the folders' current open state is
        // captured before the tree is rebuilt.
        var selectedId = SelectedFavoriteView?.Id;
        CaptureSharedViewExpansionState(SharedViewTree);

        // An existing descriptor is reused when it matches the incoming one. The `with` copy swaps
        // in the new CameraIds so that record equality, which compares that collection by
        // reference, is decided by the SequenceEqual check. Example: same id, name and cameras
        // [1,2] keeps the old instance, so the reconciler sees no change for that row. The result
        // is sorted by SortOrder, then by natural name, so "View 2" comes before "View 10".
        var personalViews = response.Personal
            .Select(view => PersonalViews.FirstOrDefault(previous =>
                previous.Id == view.Id && previous.CameraIds.SequenceEqual(view.CameraIds) &&
                previous with { CameraIds = view.CameraIds } == view) ?? view)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ToArray();
        // Shared views keep the server order in this flat list; the tree below applies its own
        // ordering.
        var sharedViews = response.Shared
            .Select(view => SharedViews.FirstOrDefault(previous =>
                previous.Id == view.Id && previous.CameraIds.SequenceEqual(view.CameraIds) &&
                previous with { CameraIds = view.CameraIds } == view) ?? view)
            .ToArray();
        CollectionReconciler.Apply(PersonalViews, personalViews);
        CollectionReconciler.Apply(SharedViews, sharedViews);

        // Maps each id to its position in the caller's favourite order; ToDictionary throws if an
        // id repeats.
        var order = (favoriteOrder ?? Array.Empty<long>())
            .Select((id, index) => (id, index)).ToDictionary(x => x.id, x => x.index);
        // Listed ids come first in the given order, and the rest follow by natural name, then by
        // id. Example: order [7,3] gives view 7, then view 3, then every other favourite
        // alphabetically.
        var favorites = personalViews.Concat(sharedViews)
            .Where(x => x.IsFavorite)
            .OrderBy(x => order.TryGetValue(x.Id, out var index) ? index : int.MaxValue)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ThenBy(x => x.Id)
            .ToArray();
        CollectionReconciler.Apply(FavoriteViews, favorites);
        // The selection is restored by id; if that view is no longer a favourite, the selection
        // becomes null.
        SelectedFavoriteView = selectedId is { } id ? FavoriteViews.FirstOrDefault(x => x.Id == id) : null;

        // Folders come from the saved configuration; an empty folder remains usable
        // as a drop target.
        var sharedRoots = new ObservableCollection<SavedViewTreeNodeViewModel>();
        // One node per folder id, with its open state taken from the remembered set; a repeated
        // folder id makes ToDictionary throw.
        var folderNodes = response.SharedFolders.ToDictionary(x => x.Id, x => new SavedViewTreeNodeViewModel(x));
        foreach (var node in folderNodes.Values) node.IsExpanded = _expandedSharedViewFolders.Contains(node.Folder!.Id);
        // Folders are visited in SortOrder and name order so siblings are added in that order. A
        // folder whose parent id is not in the response becomes a root.
        foreach (var node in folderNodes.Values.OrderBy(x => x.Folder!.SortOrder).ThenBy(x => x.Name, NaturalStringComparer.Instance))
        {
            if (node.Folder!.ParentId is { } parentId && folderNodes.TryGetValue(parentId, out var parent))
                parent.Children.Add(node);
            else
                sharedRoots.Add(node);
        }
        // Views go under their folder, or at the root when the folder is missing. Everything is
        // sorted again afterwards so that folders and views interleave by SortOrder.
        foreach (var view in response.Shared.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, NaturalStringComparer.Instance))
        {
            var node = new SavedViewTreeNodeViewModel(view);
            if (view.FolderId is { } folderId && folderNodes.TryGetValue(folderId, out var parent))
                parent.Children.Add(node);
            else
                sharedRoots.Add(node);
        }
        SortSharedViewNodes(sharedRoots);

        // Index over the whole current tree, so a node moved to another folder is still matched by
        // its key. Two nodes with the same StableKey would make ToDictionary throw.
        var existing = EnumerateSharedViewNodes(SharedViewTree).ToDictionary(x => x.StableKey);
        // Reuses the existing node for each desired key and copies the fresh data into it, merges
        // its children recursively, then reconciles the target list. Returns true if any list at
        // any depth changed.
        bool Merge(ObservableCollection<SavedViewTreeNodeViewModel> target, IEnumerable<SavedViewTreeNodeViewModel> desired)
        {
            var childrenChanged = false;
            var desiredItems = desired.Select(node =>
            {
                var match = existing.GetValueOrDefault(node.StableKey) ?? node;
                if (!ReferenceEquals(match, node)) match.UpdateFrom(node);
                childrenChanged |= Merge(match.Children, node.Children.ToArray());
                return match;
            }).ToArray();
            return CollectionReconciler.Apply(target, desiredItems) || childrenChanged;
        }
        return Merge(SharedViewTree, sharedRoots);
    }

    /// <summary>
    /// Depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<SavedViewTreeNodeViewModel> EnumerateSharedViewNodes(IEnumerable<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateSharedViewNodes(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// Replaces the remembered set and applies it to the folders now shown; folders not in the tree
    /// keep their ids for a later rebuild.
    /// </summary>
    public void SetSharedViewExpansionState(IEnumerable<long> folderIds)
    {
        _expandedSharedViewFolders.Clear();
        foreach (var id in folderIds) _expandedSharedViewFolders.Add(id);
        ApplySharedViewExpansionState(SharedViewTree);
    }

    /// <summary>
    /// Captures the live tree first so the user's latest clicks are included; ids are returned in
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
    /// Only folder nodes are recorded. Collapsed ones are removed so the set mirrors the tree,
    /// while ids of folders not currently shown are left alone.
    /// </summary>
    private void CaptureSharedViewExpansionState(IEnumerable<SavedViewTreeNodeViewModel> nodes)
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

    private void ApplySharedViewExpansionState(IEnumerable<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Folder is not null) node.IsExpanded = _expandedSharedViewFolders.Contains(node.Folder.Id);
            ApplySharedViewExpansionState(node.Children);
        }
    }

    /// <summary>
    /// Children are sorted before their parent. Folders use their own SortOrder and views use
    /// theirs, with 0 when neither is set, then natural name.
    /// </summary>
    private static void SortSharedViewNodes(ObservableCollection<SavedViewTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes) SortSharedViewNodes(node.Children);
        var ordered = nodes
            .OrderBy(x => x.Folder?.SortOrder ?? x.View?.SortOrder ?? 0)
            .ThenBy(x => x.Name, NaturalStringComparer.Instance)
            .ToArray();
        // Rebuilt by clearing and re-adding rather than by moving items.
        nodes.Clear();
        foreach (var node in ordered) nodes.Add(node);
    }

    /// <summary>
    /// The brush turns green on connect even before any topology arrives; ApplyClusterTopology
    /// later also requires at least one online node.
    /// </summary>
    public void SetConnected(bool connected)
    {
        _connected = connected;
        UpdateConnectionLabel();
        ConnectionBrush = connected ? Brushes.LimeGreen : Brushes.OrangeRed;
        FooterStatus = connected
            ? "LIVE · конфигурация синхронизирована"
            : "Переподключение к серверу…";
    }

    /// <summary>
    /// Example: three nodes with statuses online, update_required and offline give 2 online, so the
    /// label reads "2/3" while connected and the brush is green.
    /// </summary>
    public void ApplyClusterTopology(ClusterTopologyMessage topology)
    {
        _clusterTotalCount = topology.Nodes.Count;
        _clusterOnlineCount = topology.Nodes.Count(node => node.Status is "online" or "update_required");
        UpdateConnectionLabel();
        ConnectionBrush = _connected && _clusterOnlineCount > 0
            ? Brushes.LimeGreen
            : Brushes.OrangeRed;
    }

    /// <summary>
    /// Example: after a disconnect with three known nodes the label reads "0/3" until
    /// SetConnected(true).
    /// </summary>
    private void UpdateConnectionLabel()
    {
        var online = _connected ? _clusterOnlineCount : 0;
        ConnectionLabel = $"{online}/{_clusterTotalCount}";
    }

    public void SetConfiguration(ConfigurationSnapshotMessage snapshot)
    {
        // A snapshot without license data hides the demo watermark.
        ShowDemoWatermark = snapshot.License?.ShowDemoWatermark ?? false;
        var cameras = snapshot.Cameras;
        // A missing group table is treated as empty, and groups are compared after ordering by id,
        // so a reordered but equal table does not dirty the tree.
        var groups = snapshot.Groups ?? Array.Empty<CameraGroupDescriptor>();
        // Avoid O(n) camera identity scans on high-rate preview/stream-state snapshots.
        // Those changes cannot alter the camera tree. Count + group tables remain an
        // O(1)-to-small-table guard for normal camera membership/delete updates.
        _cameraTreeDirty |= !_cameraGroups.OrderBy(x => x.Id).SequenceEqual(groups.OrderBy(x => x.Id)) ||
            _treeSortMode != snapshot.TreeSortMode || Cameras.Count != cameras.Count;
        // Stored only after the comparison above, which needs the previous table and sort mode.
        _cameraGroups = groups;
        _treeSortMode = snapshot.TreeSortMode;
        // Existing view models are reused by id so cells and tree nodes keep their references;
        // camera ids are expected to be unique.
        var existing = Cameras.ToDictionary(x => x.Id);
        // Built in natural name order, which becomes the order of Cameras and therefore the order
        // used when building the tree.
        var camerasById = new List<CameraItemViewModel>();
        foreach (var descriptor in cameras.OrderBy(x => x.Name, NaturalStringComparer.Instance))
        {
            var camera = existing.GetValueOrDefault(descriptor.Id);
            // A new camera or a change in any field checked by SameTreeIdentity dirties the tree;
            // other descriptor changes are applied in place only.
            _cameraTreeDirty |= camera is null || !SameTreeIdentity(camera.Descriptor, descriptor);
            if (camera is null)
            {
                camera = new CameraItemViewModel(descriptor);
            }
            else
            {
                camera.UpdateDescriptor(descriptor);
            }
            // Known health is reapplied to each camera. Cameras whose device id is 0 or less, or
            // whose device has no record yet, keep their current flags.
            if (descriptor.DeviceId > 0 && _deviceHealth.TryGetValue(descriptor.DeviceId, out var health))
            {
                camera.DeviceOnline = health.Online;
                camera.DeviceHealthKnown = true;
            }
            camerasById.Add(camera);
        }
        CollectionReconciler.Apply(Cameras, camerasById);
        var remainingCameras = camerasById.ToDictionary(x => x.Id);
        // Lookup for ApplyCameraStreamState, so it can skip a scan of Cameras on each push.
        _camerasById = remainingCameras;
        // A cell whose camera left the snapshot is emptied; every other cell reloads from its
        // camera's updated descriptor.
        foreach (var cell in Cells)
        {
            if (cell.Camera is not null && !remainingCameras.ContainsKey(cell.Camera.Id)) cell.Camera = null;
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
    /// Compares the fields that decide where a camera sits in the tree and what its node shows,
    /// treating missing external paths as empty. Example: a rename triggers a rebuild, while a
    /// change in a field not listed here does not.
    /// </summary>
    private static bool SameTreeIdentity(CameraDescriptor a, CameraDescriptor b) =>
        a.Id == b.Id && a.Name == b.Name && a.Group == b.Group && a.GroupId == b.GroupId &&
        a.DeviceId == b.DeviceId && a.DeviceType == b.DeviceType && a.DeviceName == b.DeviceName &&
        a.Vendor == b.Vendor && a.SortOrder == b.SortOrder && a.DeviceSortOrder == b.DeviceSortOrder &&
        a.HasPtz == b.HasPtz && (a.ExternalTreePaths ?? Array.Empty<string>()).SequenceEqual(b.ExternalTreePaths ?? Array.Empty<string>());

    public void ApplyDeviceHealth(IEnumerable<DeviceHealthDescriptor> devices)
    {
        foreach (var status in devices)
        {
            // A record older than the stored one for the same device is ignored, so late
            // out-of-order pushes cannot roll health back; an equal timestamp does overwrite.
            if (!_deviceHealth.TryGetValue(status.DeviceId, out var previous) ||
                previous.CheckedUtc <= status.CheckedUtc)
            {
                _deviceHealth[status.DeviceId] = status;
            }
        }
        var changed = false;
        // Recomputed for every camera. A camera without a device, or whose device has no record,
        // is marked unknown and offline.
        foreach (var camera in Cameras)
        {
            var previousOnline = camera.EffectiveOnline;
            DeviceHealthDescriptor? health = null;
            var found = camera.Descriptor.DeviceId > 0 &&
                _deviceHealth.TryGetValue(camera.Descriptor.DeviceId, out health);
            camera.DeviceHealthKnown = found;
            camera.DeviceOnline = health?.Online ?? false;
            changed |= previousOnline != camera.EffectiveOnline;
        }
        // Counts are refreshed from the roots only when some camera's effective online state
        // flipped.
        if (changed)
        {
            foreach (var root in CameraTree) root.RefreshCounts();
        }
    }

    /// <summary>
    /// Unknown camera ids and a state equal to the current one, ignoring case, are no-ops.
    /// </summary>
    public void ApplyCameraStreamState(int cameraId, string state)
    {
        if (!_camerasById.TryGetValue(cameraId, out var camera) ||
            camera.State.Equals(state, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var previousOnline = camera.EffectiveOnline;
        camera.State = state;
        // Tree counts depend only on EffectiveOnline, so a state change that keeps it unchanged
        // ends here.
        if (previousOnline == camera.EffectiveOnline) return;

        // Refreshing every group is the correct but O(depth × tree) operation.
        // A camera can belong only to its own actual node plus relevant ancestors, so
        // touch only that ancestor-only chain. Intentionally leave the nodes collapsed;
        // do not expand or scroll the tree.
        if (!_treeNodesByCamera.TryGetValue(cameraId, out var nodes)) return;
        // Each node of the camera is walked up to its top node. Only tops still among the visible
        // roots are refreshed, and the set ensures a root holding several of this camera's nodes
        // is refreshed once.
        var roots = new HashSet<CameraTreeNodeViewModel>();
        foreach (var node in nodes)
        {
            var top = node;
            while (top.Parent is not null) top = top.Parent;
            if (CameraTree.Contains(top)) roots.Add(top);
        }
        foreach (var root in roots) root.RefreshCounts();
    }

    /// <summary>
    /// Null for devices with no health record.
    /// </summary>
    public DeviceHealthDescriptor? GetDeviceHealth(long deviceId) =>
        _deviceHealth.TryGetValue(deviceId, out var health) ? health : null;

    /// <summary>
    /// The service's real inputs, ordered and numbered exactly as the service lists
    /// them. They are rows of their own rather than cameras.
    /// Each push rebuilds this section unless the inputs are unchanged.
    /// </summary>
    public void SetHardwareWallInputs(IReadOnlyList<HardwareWallInput> inputs)
    {
        // Nothing happens when the section exists and lists the same inputs, compared element by
        // element. With no section and an empty list, the code still continues and marks the tree
        // dirty.
        if (_wallInputSection is not null &&
            _wallInputSection.Children.Select(n => n.WallInput).SequenceEqual(inputs)) return;
        // The old section and its cached keys are dropped so the next rebuild's node pool cannot
        // reuse stale wall-input nodes.
        if (_wallInputSection is not null) CameraTree.Remove(_wallInputSection);
        foreach (var key in _treeNodesByKey
            .Where(pair => pair.Value.IsWallInputNode)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _treeNodesByKey.Remove(key);
        }
        _wallInputSection = inputs.Count == 0 ? null : CameraTreeNodeViewModel.WallInputs(inputs);
        if (_wallInputSection is not null) CameraTree.Insert(0, _wallInputSection);
        // Forces the next RebuildCameraTree to re-cache the full tree with the new section at its
        // head.
        _cameraTreeDirty = true;
    }
    /// <summary>
    /// Returns true when the visible tree changed. Callers pass the raw search text, and it is
    /// trimmed before comparison.
    /// </summary>
    public bool RebuildCameraTree(string? search)
    {
        var query = search?.Trim();
        // A clean tree and an unchanged query need no work.
        if (!_cameraTreeDirty && string.Equals(_treeQuery, query, StringComparison.Ordinal)) return false;

        // A clean tree with a new query only refilters the cached full tree.
        if (!_cameraTreeDirty) return ApplyCameraTreeFilter(query);

        // Cluster topology and configuration are snapshots. Rebuilding and virtualizing
        // them on every node/camera health push destroys scroll state. Rebuild only after
        // camera/group membership changes; apply live health in place above.
        // A camera membership change invalidates the cached full tree. Clear any
        // active or lingering search filter first so the next rebuild uses a complete
        // source tree and subsequent keystrokes can return to the cheap filter path.
        var filterQuery = query;
        // The full tree is built from every camera with no query. The real text in filterQuery is
        // applied by the filter at the end, so the cache always holds the complete tree.
        query = null;
        // Stays false during the build, so rebuilt groups take their remembered expansion.
        var activeSearch = false;

        // Expansion is saved only when no search is forcing groups open.
        if (!_treeSearchActive) CaptureTreeExpansion(CameraTree);

        var roots = new List<CameraTreeNodeViewModel>();
        var groupNodes = new Dictionary<long, CameraTreeNodeViewModel>();
        var groupDescriptors = _cameraGroups.ToDictionary(group => group.Id);
        var groupPaths = new Dictionary<long, string>();
        // Builds "Parent/Child" paths by following ParentId, memoized per group. A parent id
        // absent from the table ends the path, and the visited set returns the bare name on a
        // cycle. Example: group 2 "Floor" with parent 1 "Site" gets "Site/Floor".
        string GroupPath(CameraGroupDescriptor group, HashSet<long> visited)
        {
            if (groupPaths.TryGetValue(group.Id, out var known)) return known;
            if (!visited.Add(group.Id)) return group.Name; // defensively break corrupt cycles
            var parent = group.ParentId is { } parentId ? groupDescriptors.GetValueOrDefault(parentId) : null;
            var path = parent is null ? group.Name : GroupPath(parent, visited) + "/" + group.Name;
            visited.Remove(group.Id);
            return groupPaths[group.Id] = path;
        }
        // A group's parent key is "group:{parentId}", or "root" for a top-level group.
        foreach (var group in _cameraGroups)
        {
            var parentKey = group.ParentId is { } parentId ? $"group:{parentId}" : "root";
            groupNodes[group.Id] = CameraTreeNodeViewModel.GroupNode(parentKey, group, GroupPath(group, new HashSet<long>()));
        }

        // A group whose parent is not in the table becomes a root; sibling order is fixed later by
        // SortTree.
        foreach (var groupNode in groupNodes.Values)
        {
            if (groupNode.Group?.ParentId is { } parentGroupId && groupNodes.TryGetValue(parentGroupId, out var parent))
            {
                parent.Add(groupNode);
            }
            else
            {
                roots.Add(groupNode);
            }
        }

        // Non-recorder cameras go under their group node when it exists, else at the root as a
        // device camera when DeviceId is positive, else under folders built from the Group text.
        foreach (var camera in Cameras.Where(x => !IsRecorderChannel(x) && MatchesTreeSearch(x, query)))
        {
            if (camera.Descriptor.GroupId is { } groupId && groupNodes.TryGetValue(groupId, out var groupNode))
                groupNode.Add(CameraTreeNodeViewModel.DeviceCameraNode(groupNode.StableKey, camera));
            else if (camera.Descriptor.DeviceId > 0)
                roots.Add(CameraTreeNodeViewModel.DeviceCameraNode("root", camera));
            else
                AddLegacyCamera(roots, camera);
        }

        // Generic recorder/device nodes. Forpost carries its physical tree in
        // ExternalTreePaths and therefore renders nested; legacy DVR devices without
        // paths remain a stable flat device group under their configured folder/root.
        foreach (var recorderChannels in Cameras.Where(IsRecorderChannel).GroupBy(
            x => x.Descriptor.DeviceId > 0 ? x.Descriptor.DeviceId : -x.Id))
        {
            // Channels were grouped by DeviceId. A channel without a device uses its negated
            // camera id as key, so it gets its own device node instead of merging with others. The
            // first channel supplies the name, group and sort order for the whole device.
            var first = recorderChannels.First();
            // Unnamed devices get a fallback label that includes the device id.
            var deviceName = string.IsNullOrWhiteSpace(first.Descriptor.DeviceName)
                ? $"Регистратор {first.Descriptor.DeviceId}"
                : first.Descriptor.DeviceName.Trim();
            // A device-name match keeps all its channels. With no query during a full build, every
            // channel passes the MatchesTreeSearch check.
            var deviceMatches = !string.IsNullOrWhiteSpace(query) &&
                deviceName.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            var branch = recorderChannels.Where(x => deviceMatches || MatchesTreeSearch(x, query)).ToArray();
            if (branch.Length == 0) continue;

            CameraTreeNodeViewModel deviceNode;
            // The device node sits under its channel group's node, with that group's path as
            // prefix, or at the root when that group is unknown.
            if (first.Descriptor.GroupId is { } groupId &&
                groupNodes.TryGetValue(groupId, out var parentGroup))
            {
                deviceNode = CameraTreeNodeViewModel.DeviceGroup(
                    parentGroup.StableKey, recorderChannels.Key, deviceName,
                    parentGroup.Path + "/" + deviceName, first.Descriptor.DeviceSortOrder);
                parentGroup.Add(deviceNode);
            }
            else
            {
                deviceNode = CameraTreeNodeViewModel.DeviceGroup(
                    "root", recorderChannels.Key, deviceName, deviceName,
                    first.Descriptor.DeviceSortOrder);
                roots.Add(deviceNode);
            }

            // Vendors are compared case-insensitively; for these two, channels are nested by their
            // external paths, and every other device lists its channels flat.
            if (first.Descriptor.Vendor.Equals("forpost", StringComparison.OrdinalIgnoreCase) ||
                first.Descriptor.Vendor.Equals("trassir", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var camera in branch) AddExternalTreeCamera(deviceNode, camera);
            }
            else
            {
                foreach (var camera in branch)
                    deviceNode.Add(CameraTreeNodeViewModel.CameraNode(deviceNode.StableKey, camera));
            }
        }

        // Pruning runs only when a query is set.
        if (!string.IsNullOrWhiteSpace(query)) PruneEmptyGroups(roots);
        SortTree(roots, IsManualTreeSort);
        // Groups of the new tree get their remembered expansion before merging.
        ApplyTreeExpansion(roots, activeSearch);
        // The wall input section is inserted after sorting so it always stays first.
        if (_wallInputSection is not null) roots.Insert(0, _wallInputSection);

        // Nodes from the last rebuild are reused by key. When that cache is empty, the live tree
        // is scanned instead.
        var existing = _treeNodesByKey.Count > 0
            ? _treeNodesByKey
            : EnumerateTreeNodes(CameraTree).ToDictionary(x => x.StableKey, StringComparer.OrdinalIgnoreCase);

        // Reuses the existing node for each key and gives it the new parent, so a node moved
        // between groups gets a correct Parent link. Expansion is overwritten only while a search
        // owns it. The non-short-circuit | makes sure both the list change and the child result
        // count.
        bool Merge(TreeNodeCollection target, IEnumerable<CameraTreeNodeViewModel> desired, CameraTreeNodeViewModel? parent)
        {
            var childrenChanged = false;
            var desiredItems = desired.Select(node =>
            {
                var current = existing.GetValueOrDefault(node.StableKey) ?? node;
                current.UpdateFrom(node, parent);
                // Only filtering owns expansion while a search is active. Otherwise keep
                // the user's last tree position across camera-message rebuilds.
                if (activeSearch || _treeSearchActive) current.IsExpanded = node.IsExpanded;
                childrenChanged |= Merge(current.Children, node.Children.ToArray(), current);
                return current;
            }).ToArray();
            return target.Apply(desiredItems) | childrenChanged;
        }
        var merged = Merge(CameraTree, roots, parent: null);
        // Cached before filtering because the filter narrows each live Children list; these arrays
        // keep the full lists it picks from.
        _fullTreeRoots = CameraTree.ToArray();
        _fullTreeChildren = EnumerateTreeNodes(CameraTree).ToDictionary(node => node, node => node.Children.ToArray());
        _treeNodesByKey = _fullTreeChildren.Keys.ToDictionary(node => node.StableKey, StringComparer.OrdinalIgnoreCase);
        _treeNodesByCamera = _fullTreeChildren.Keys
            .Where(node => node.Camera is not null)
            .GroupBy(node => node.Camera!.Id)
            .ToDictionary(group => group.Key, group => group.ToArray());
        _cameraTreeDirty = false;
        // The caller's real query is applied to the fresh cache. Both results are combined, so
        // either change is reported.
        var filtered = ApplyCameraTreeFilter(filterQuery);
        return filtered | merged;
    }

    /// <summary>
    /// Returns true when any visible list changed.
    /// </summary>
    private bool ApplyCameraTreeFilter(string? query)
    {
        // The user's expansion is saved only while no search is forcing groups open.
        if (!_treeSearchActive) CaptureTreeExpansion(CameraTree);
        var active = !string.IsNullOrWhiteSpace(query);
        // Matching camera ids, built once so each camera node is a set lookup.
        var matches = active
            ? Cameras.Where(camera => MatchesTreeSearch(camera, query!)).Select(camera => camera.Id).ToHashSet()
            : null;
        var changed = false;
        // Visits every node through the cached full child lists and narrows its live Children to
        // the children that pass. Groups open during a search, otherwise they take their
        // remembered state. A camera node passes if its camera matches, a group passes if any
        // child survived, and wall inputs always pass. Example: query "gate" keeps camera "Gate 2"
        // with its group chain, all opened, and drops its siblings. An empty query restores every
        // full list.
        bool Apply(CameraTreeNodeViewModel node)
        {
            var children = _fullTreeChildren[node].Where(Apply).ToArray();
            changed |= node.Children.Apply(children);
            if (node.IsGroup)
                node.IsExpanded = active || _treeExpansionStates.GetValueOrDefault(node.StableKey, false);
            if (active && !node.IsWallInputNode)
                return node.Camera is { } camera ? matches!.Contains(camera.Id) : children.Length > 0;
            return true;
        }
        // Roots are narrowed the same way, then all counts are recomputed for the new visible set.
        changed |= CameraTree.Apply(_fullTreeRoots.Where(Apply).ToArray());
        foreach (var root in CameraTree) root.RefreshCounts();
        _treeSearchActive = active;
        _treeQuery = query;
        return changed;
    }

    /// <summary>
    /// Returns a node for the camera that is attached to the visible tree, preferring the node with
    /// preferredKey, or null if none is attached.
    /// </summary>
    public CameraTreeNodeViewModel? FindCameraTreeNode(int cameraId, string? preferredKey = null)
    {
        if (!_treeNodesByCamera.TryGetValue(cameraId, out var nodes)) return null;
        bool IsVisibleInExistingExpansion(CameraTreeNodeViewModel node)
        {
            var parent = node;
            // Parent links survive filtering, so each step checks that the node is still in its
            // parent's current Children and that the top is a root. Whether the groups are
            // expanded is not checked.
            while (parent.Parent is { } group)
            {
                if (!group.Children.Contains(parent)) return false;
                parent = group;
            }
            return CameraTree.Contains(parent);
        }
        return nodes.FirstOrDefault(node => node.StableKey == preferredKey && IsVisibleInExistingExpansion(node)) ??
               nodes.FirstOrDefault(IsVisibleInExistingExpansion);
    }

    /// <summary>
    /// Collapses every group now in the tree and records that, so later rebuilds keep them closed.
    /// </summary>
    public void CollapseCameraTree()
    {
        foreach (var group in EnumerateTreeNodes(CameraTree).Where(x => x.IsGroup))
        {
            group.IsExpanded = false;
            _treeExpansionStates[group.StableKey] = false;
        }
    }

    /// <summary>
    /// Records the current state of every group in the given nodes, overwriting earlier entries.
    /// </summary>
    private void CaptureTreeExpansion(IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var group in EnumerateTreeNodes(nodes).Where(x => x.IsGroup))
            _treeExpansionStates[group.StableKey] = group.IsExpanded;
    }

    /// <summary>
    /// Groups are opened when searchActive is set, otherwise they take their remembered state or
    /// collapsed.
    /// </summary>
    private void ApplyTreeExpansion(IEnumerable<CameraTreeNodeViewModel> nodes, bool searchActive)
    {
        foreach (var group in EnumerateTreeNodes(nodes).Where(x => x.IsGroup))
            group.IsExpanded = searchActive || _treeExpansionStates.GetValueOrDefault(group.StableKey, false);
    }

    /// <summary>
    /// Depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<CameraTreeNodeViewModel> EnumerateTreeNodes(IEnumerable<CameraTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateTreeNodes(node.Children)) yield return child;
        }
    }
    /// <summary>
    /// Cameras with no device and no known group are filed under folders taken from their Group
    /// text.
    /// </summary>
    private static void AddLegacyCamera(List<CameraTreeNodeViewModel> roots, CameraItemViewModel camera)
    {
        var (target, parentKey, _) = EnsureLegacyParent(roots, camera.Group);
        target.Add(CameraTreeNodeViewModel.CameraNode(parentKey, camera));
    }

    private static void AddExternalTreeCamera(CameraTreeNodeViewModel deviceNode, CameraItemViewModel camera)
    {
        // The server preserves a Forpost source path; the UI reconstructs the real
        // device tree below its configured managed device/root folder.
        var paths = (camera.Descriptor.ExternalTreePaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A camera with no usable path is listed directly under its device.
        if (paths.Length == 0)
        {
            deviceNode.Add(CameraTreeNodeViewModel.CameraNode(deviceNode.StableKey, camera));
            return;
        }

        // One node per distinct path, ignoring case, so a camera with two paths appears in two
        // places.
        foreach (var sourcePath in paths)
        {
            var parent = deviceNode;
            var path = deviceNode.Path;
            // Each segment reuses or creates a group keyed by vendor, device id and full path, so
            // equal folder names under different parents stay separate. Example: device path "Rec"
            // and source "Site/Hall" give groups with paths "Rec/Site" and "Rec/Site/Hall".
            foreach (var segment in SplitGroupPath(sourcePath))
            {
                path = path + "/" + segment;
                var stableKey = $"external-group:{camera.Descriptor.Vendor}:{camera.Descriptor.DeviceId}:{path}";
                var existing = parent.Children.FirstOrDefault(node => node.StableKey.Equals(stableKey, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = CameraTreeNodeViewModel.ExternalGroup(stableKey, parent.StableKey, segment, path);
                    parent.Add(existing);
                }
                parent = existing;
            }
            // The source path is passed along so the same camera's nodes under different paths can
            // be told apart.
            parent.Add(CameraTreeNodeViewModel.ExternalCameraNode(parent.StableKey, camera, sourcePath));
        }
    }

    /// <summary>
    /// Walks or creates one group per segment, finding existing groups by the key "legacy-group:"
    /// plus the path so far. Example: "North\Lobby" yields "North" and then "North/Lobby". Returns
    /// the deepest child list, its key and the path, and callers here use only the first two.
    /// </summary>
    private static (IList<CameraTreeNodeViewModel> Target, string ParentKey, string Path) EnsureLegacyParent(List<CameraTreeNodeViewModel> roots, string groupPath)
    {
        IList<CameraTreeNodeViewModel> target = roots;
        var parentKey = "root";
        var path = string.Empty;
        foreach (var segment in SplitGroupPath(groupPath))
        {
            path = string.IsNullOrEmpty(path) ? segment : path + "/" + segment;
            var existing = target.FirstOrDefault(x => x.StableKey.Equals("legacy-group:" + path, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = CameraTreeNodeViewModel.LegacyGroup(parentKey, segment, path);
                target.Add(existing);
            }
            target = existing.Children;
            parentKey = existing.StableKey;
        }
        return (target, parentKey, path);
    }

    /// <summary>
    /// Sorts by SortOrder in manual mode, then by natural name, and recurses into groups; the list
    /// is refilled by clearing and re-adding.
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
    /// Works bottom-up, so a group left empty after its children are pruned is removed as well; the
    /// ToArray snapshot allows removal during the loop.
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
    /// An empty or blank query matches every camera. Otherwise it is a culture-aware,
    /// case-insensitive substring test on name, group, device name and any external path.
    /// </summary>
    private static bool MatchesTreeSearch(CameraItemViewModel camera, string? query) =>
        string.IsNullOrWhiteSpace(query) ||
        camera.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        camera.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        (camera.Descriptor.DeviceName ?? string.Empty).Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        (camera.Descriptor.ExternalTreePaths?.Any(path => path.Contains(query, StringComparison.CurrentCultureIgnoreCase)) ?? false);

    /// <summary>
    /// Device types are matched ignoring case; any other type is treated as a standalone camera.
    /// </summary>
    private static bool IsRecorderChannel(CameraItemViewModel camera) =>
        camera.Descriptor.DeviceType.Equals("recorder", StringComparison.OrdinalIgnoreCase) ||
        camera.Descriptor.DeviceType.Equals("nvr", StringComparison.OrdinalIgnoreCase) ||
        camera.Descriptor.DeviceType.Equals("dvr", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Splits on either slash, trims and drops empty parts, so " a // b " gives [a, b]; blank input
    /// yields one fallback folder name.
    /// </summary>
    private static IEnumerable<string> SplitGroupPath(string value)
    {
        var segments = value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return segments.Length == 0 ? ["Без группы"] : segments;
    }
    /// <summary>
    /// Without a focus camera, the existing cells are resized and kept. With one, every cell is
    /// replaced: the grid is clamped to 1–8 per side, slot 0 gets the focus camera and is selected,
    /// and the rest are empty. Example: rows 3 and columns 10 give 3×8 = 24 cells.
    /// </summary>
    public void SetLayout(int rows, int columns, CameraItemViewModel? focus = null)
    {
        if (focus is null)
        {
            ResizeCellsPreservingState(rows, columns);
            return;
        }

        LayoutMode = "uniform"; Rows = Math.Clamp(rows, 1, 8); Columns = Math.Clamp(columns, 1, 8);
        // Discards every existing cell and its assignment.
        Cells.Clear();
        AddCell(new CameraCellViewModel { Slot = 0, Camera = focus });
        for (var index = 1; index < Rows * Columns; index++)
        {
            AddCell(new CameraCellViewModel { Slot = index });
        }
        SelectedCell = Cells[0];
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>
    /// Cells always holds at least one cell after construction, since every layout path keeps a
    /// count of at least 1, so First has a cell to return.
    /// </summary>
    public void AssignSelected(CameraItemViewModel camera)
    {
        var target = SelectedCell ?? Cells.First();
        target.Camera = camera;
        target.StatusLabel = "Подключение…";
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>Assigns cameras to the current visible grid in tree order.
    /// Cells are never recreated, so already-connected video remains in place unless
    /// its slot is explicitly reassigned.</summary>
    public int FillCurrentLayout(IReadOnlyList<CameraItemViewModel> cameras, int startIndex = 0)
    {
        // Only cells shown in the wall count, so in fullscreen presentation only the presented
        // cell is filled.
        var targets = Cells.Where(cell => cell.IsVisibleInWall).ToArray();
        if (targets.Length == 0) return 0;
        // Example: four visible cells, startIndex 2 and five cameras give amount = min(5, 4 − 2) =
        // 2; cells 2 and 3 get the first two cameras and 2 is returned.
        startIndex = Math.Clamp(startIndex, 0, targets.Length - 1);
        var amount = Math.Min(cameras.Count, targets.Length - startIndex);
        for (var i = 0; i < amount; i++)
        {
            targets[startIndex + i].Camera = cameras[i];
            targets[startIndex + i].StatusLabel = "Подключение…";
        }
        return amount;
    }

    public void ResizeLayoutPreservingAssignments(int rows, int columns)
    {
        ResizeCellsPreservingState(rows, columns);
    }

    /// <summary>
    /// Clamps each side to 1–8 and keeps the selection when its cell survives.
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
    /// Each mode maps to a grid and a cell count smaller than rows × columns; for example "13" uses
    /// a 4×4 grid with 13 cells. Any other string throws.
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
    /// Cells are removed from the end, so low slots keep their cameras, and new cells take the next
    /// slot number. Every cell is made visible again. Example: shrinking 3×3 to 2×2 with slot 7
    /// selected removes slots 4–8 and moves the selection to slot 0.
    /// </summary>
    private void ResizeCellCollection(int targetCount, CameraCellViewModel? selected)
    {
        while (Cells.Count > targetCount)
        {
            Cells.RemoveAt(Cells.Count - 1);
        }
        while (Cells.Count < targetCount)
        {
            AddCell(new CameraCellViewModel { Slot = Cells.Count });
        }
        foreach (var cell in Cells) cell.IsVisibleInWall = true;
        SelectedCell = selected is not null && Cells.Contains(selected) ? selected : Cells.FirstOrDefault();
        RefreshLayoutMembership();
        Raise(nameof(ActiveStreamsLabel));
    }

    /// <summary>
    /// The other cells are hidden but kept, along with their cameras, until
    /// ExitFullscreenPresentation.
    /// </summary>
    public void EnterFullscreenPresentation(CameraCellViewModel selectedCell)
    {
        foreach (var cell in Cells) cell.IsVisibleInWall = ReferenceEquals(cell, selectedCell);
        LayoutMode = "uniform"; Rows = 1; Columns = 1; SelectedCell = selectedCell;
    }

    /// <summary>
    /// The caller supplies the layout to restore; all cells are shown again and the selection is
    /// left as it is.
    /// </summary>
    public void ExitFullscreenPresentation(int rows, int columns, string layoutMode = "uniform")
    {
        LayoutMode = layoutMode; Rows = Math.Clamp(rows, 1, 8); Columns = Math.Clamp(columns, 1, 8);
        foreach (var cell in Cells) cell.IsVisibleInWall = true;
    }

    /// <summary>
    /// Cameras in hidden cells still count as in the layout. Counts are refreshed afterwards
    /// because they depend on this flag.
    /// </summary>
    public void RefreshLayoutMembership()
    {
        var visible = Cells.Where(x => x.Camera is not null).Select(x => x.Camera!.Id).ToHashSet();
        foreach (var camera in Cameras)
        {
            camera.IsInCurrentLayout = visible.Contains(camera.Id);
        }
        foreach (var root in CameraTree) root.RefreshCounts();
    }



    /// <summary>
    /// Orders strings so that runs of digits compare by numeric value and other characters compare
    /// case-insensitively by invariant uppercase.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string?>
    {
        public static readonly NaturalStringComparer Instance = new();

        public int Compare(string? left, string? right)
        {
            // Null sorts before any string, and two nulls are equal.
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;

            var leftIndex = 0;
            var rightIndex = 0;
            while (leftIndex < left.Length && rightIndex < right.Length)
            {
                if (char.IsDigit(left[leftIndex]) && char.IsDigit(right[rightIndex]))
                {
                    var leftStart = leftIndex;
                    while (leftIndex < left.Length && char.IsDigit(left[leftIndex])) leftIndex++;
                    var rightStart = rightIndex;
                    while (rightIndex < right.Length && char.IsDigit(right[rightIndex])) rightIndex++;

                    // Leading zeros are dropped, then the shorter run is smaller, and runs of
                    // equal length compare ordinally, so any length works without parsing.
                    // Example: "Cam 9" against "Cam 10" compares "9" with "10"; length 1 < 2 puts
                    // "Cam 9" first. "007" and "7" compare equal and the scan continues.
                    var leftNumber = left.AsSpan(leftStart, leftIndex - leftStart).TrimStart('0');
                    var rightNumber = right.AsSpan(rightStart, rightIndex - rightStart).TrimStart('0');
                    var lengthComparison = leftNumber.Length.CompareTo(rightNumber.Length);
                    if (lengthComparison != 0) return lengthComparison;
                    var valueComparison = leftNumber.CompareTo(rightNumber, StringComparison.Ordinal);
                    if (valueComparison != 0) return valueComparison;
                    continue;
                }

                var characterComparison = char.ToUpperInvariant(left[leftIndex]).CompareTo(char.ToUpperInvariant(right[rightIndex]));
                if (characterComparison != 0) return characterComparison;
                leftIndex++;
                rightIndex++;
            }
            // When one string runs out, the one with fewer characters left sorts first, so "A"
            // precedes "A1"; strings differing only in leading zeros, such as "Cam 007" and "Cam
            // 7", return 0.
            return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
        }
    }
}
