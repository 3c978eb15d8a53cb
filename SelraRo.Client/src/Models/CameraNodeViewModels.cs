/*
 * Holds the view models behind the camera tree. CameraItemViewModel wraps one CameraDescriptor and
 * works out online state and status brushes from the stream state, whether the camera is in the
 * current layout, and device health. CameraTreeNodeViewModel builds the tree from static
 * factories, each giving the node a kind-prefixed StableKey. UpdateFrom copies a freshly built
 * "desired" node onto an existing one so the bound nodes can be reused. RefreshCounts walks the
 * tree depth-first and raises count notifications only when a node's totals have changed.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

/// <summary>
/// Half-open or closed semantics are not set here; it only pairs two UTC instants.
/// </summary>
public readonly record struct ArchiveLoadingRange(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);

public readonly record struct ArchiveLoadLease(int Generation, int Token);

/// <summary>
/// Exposes descriptor fields as bindable properties and combines three independent status inputs
/// into EffectiveOnline and DeviceStateBrush.
/// </summary>
public sealed class CameraItemViewModel : ObservableObject
{
    private bool _isInCurrentLayout;
    private bool _deviceOnline;
    private bool _deviceHealthKnown;
    /// <summary>
    /// Starts as "ready", which StateBrush maps to the default grey brush.
    /// </summary>
    private string _state = "ready";

    public CameraItemViewModel(CameraDescriptor descriptor)
    {
        Descriptor = descriptor;
    }

    public CameraDescriptor Descriptor { get; private set; }

    /// <summary>
    /// Replaces the descriptor but raises only for the fields that actually changed, and always
    /// raises Descriptor itself. Doors are compared element by element with the default comparer,
    /// and a null list counts as empty. A change from null to an empty array therefore raises
    /// nothing for Doors.
    /// </summary>
    public void UpdateDescriptor(CameraDescriptor descriptor)
    {
        var oldDescriptor = Descriptor;
        Descriptor = descriptor;
        if (oldDescriptor.Name != descriptor.Name) Raise(nameof(Name));
        if (oldDescriptor.Group != descriptor.Group) Raise(nameof(Group));
        if (oldDescriptor.HasPtz != descriptor.HasPtz) Raise(nameof(HasPtz));
        if (!(oldDescriptor.Doors ?? Array.Empty<DoorDescriptor>()).SequenceEqual(descriptor.Doors ?? Array.Empty<DoorDescriptor>()))
        {
            Raise(nameof(Doors));
            Raise(nameof(HasDoors));
        }
        Raise(nameof(Descriptor));
    }

    public int Id => Descriptor.Id;
    public string Name => Descriptor.Name;
    public string Group => Descriptor.Group;
    public bool HasPtz => Descriptor.HasPtz;
    public IReadOnlyList<DoorDescriptor> Doors => Descriptor.Doors ?? Array.Empty<DoorDescriptor>();
    public bool HasDoors => Doors.Count > 0;

    /// <summary>
    /// StateBrush, DeviceStateBrush and EffectiveOnline all read State, so each one is re-raised,
    /// but only when Set reports a real change.
    /// </summary>
    public string State
    {
        get => _state;
        set
        {
            if (Set(ref _state, value))
            {
                Raise(nameof(StateBrush));
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool IsInCurrentLayout
    {
        get => _isInCurrentLayout;
        set
        {
            if (Set(ref _isInCurrentLayout, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool DeviceOnline
    {
        get => _deviceOnline;
        set
        {
            if (Set(ref _deviceOnline, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool DeviceHealthKnown
    {
        get => _deviceHealthKnown;
        set
        {
            if (Set(ref _deviceHealthKnown, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    /// <summary>
    /// Falls back to the negated camera Id when there is no positive DeviceId. For example,
    /// DeviceId 0 with Id 5 gives -5, so every device-less camera is counted as its own device in
    /// the tree's device counts.
    /// </summary>
    public long DeviceKey => Descriptor.DeviceId > 0 ? Descriptor.DeviceId : -Id;

    public Brush StateBrush => State switch
    {
        "live" => Brushes.LimeGreen,
        "reconnecting" => Brushes.Orange,
        "error" => Brushes.IndianRed,
        _ => new SolidColorBrush(Color.FromRgb(93, 105, 112))
    };

    /// <summary>
    /// A camera that is live in the current layout counts as online even when device health says
    /// the device is offline.
    /// </summary>
    public bool EffectiveOnline => DeviceOnline || (IsInCurrentLayout && State == "live");

    /// <summary>
    /// Checks run in a fixed order: first live-in-layout gives green, then known health gives green
    /// or red, and otherwise the result is grey. A live camera outside the layout with unknown
    /// health stays grey.
    /// </summary>
    public Brush DeviceStateBrush
    {
        get
        {
            if (IsInCurrentLayout && State == "live")
            {
                return Brushes.LimeGreen;
            }

            if (DeviceHealthKnown)
            {
                return DeviceOnline ? Brushes.LimeGreen : Brushes.IndianRed;
            }

            return new SolidColorBrush(Color.FromRgb(93, 105, 112));
        }
    }
}

/// <summary>
/// A node is a camera, a group, a device group, the wall-input section or one wall input. The kind
/// depends on which of Camera, Group, WallInput, IsDeviceGroup and IsWallInputSection are set.
/// </summary>
public sealed class CameraTreeNodeViewModel : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isMultiSelected;
    private int? _sortOrderOverride;
    /// <summary>
    /// These cached values are the last ones announced, so RefreshCounts and UpdateFrom can skip
    /// raising when nothing has changed.
    /// </summary>
    private (int Cameras, int Devices, int OnlineDevices)? _lastCounts;
    private bool _lastHasPtz;
    private bool _lastDahuaRecorder;
    private bool _lastHikvisionRecorder;
    public ObservableCollection<CameraTreeNodeViewModel> Children { get; } = new();

    private CameraTreeNodeViewModel(
        string stableKey,
        string? parentKey,
        string name,
        string path,
        CameraItemViewModel? camera,
        CameraGroupDescriptor? group,
        bool isDeviceGroup = false,
        int? sortOrderOverride = null,
        long? deviceId = null)
    {
        StableKey = stableKey;
        ParentKey = parentKey;
        Name = name;
        Path = path;
        Camera = camera;
        Group = group;
        IsDeviceGroup = isDeviceGroup;
        DeviceId = deviceId;
        _sortOrderOverride = sortOrderOverride;
        _lastHasPtz = camera?.HasPtz ?? false;
    }

    public string StableKey { get; }
    public string? ParentKey { get; private set; }
    public string Name { get; private set; }
    public string Path { get; private set; }
    public CameraItemViewModel? Camera { get; private set; }
    public CameraGroupDescriptor? Group { get; private set; }
    public bool IsDeviceGroup { get; }
    public HardwareWallInput? WallInput { get; private init; }
    public bool IsWallInputSection { get; private init; }
    public bool IsWallInputNode => WallInput is not null || IsWallInputSection;
    public long? DeviceId { get; }
    public CameraTreeNodeViewModel? Parent { get; private set; }
    public bool IsGroup => Camera is null && WallInput is null;
    public bool IsCamera => Camera is not null;
    public bool HasPtz => Camera?.HasPtz == true;
    public string NodeType => IsDeviceGroup ? "device" : IsGroup ? "group" : "camera";
    /// <summary>
    /// Legacy, external and wall-input groups have neither a Group nor a DeviceId, so they report
    /// 0.
    /// </summary>
    public long NodeId => IsCamera ? Camera!.Id : IsDeviceGroup ? DeviceId ?? 0 : Group?.Id ?? 0;
    /// <summary>
    /// Takes the first camera in depth-first order: the node's own camera, otherwise the first one
    /// found among its descendants.
    /// </summary>
    public CameraItemViewModel? FirstCamera => Camera ?? DescendantCameras().FirstOrDefault();

    /// <summary>
    /// Узел является регистратором Dahua.
    /// </summary>
    public bool IsDahuaRecorder
    {
        get
        {
            // The recorder check reads the first descendant camera's descriptor, so an empty
            // device group is never treated as a recorder.
            if (!IsDeviceGroup) return false;
            var device = FirstCamera;
            return device is not null 
                && IsRecorderType(device.Descriptor.DeviceType)
                && device.Descriptor.Vendor.Equals("dahua", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Узел является регистратором Hikvision.
    /// </summary>
    public bool IsHikvisionRecorder
    {
        get
        {
            if (!IsDeviceGroup) return false;
            var device = FirstCamera;
            return device is not null
                && IsRecorderType(device.Descriptor.DeviceType)
                && (device.Descriptor.Vendor.Equals("hikvision", StringComparison.OrdinalIgnoreCase)
                    || device.Descriptor.Vendor.Equals("hik", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Узел является поддерживаемым регистратором (Dahua или Hikvision).
    /// </summary>
    public bool IsSupportedRecorder => IsDahuaRecorder || IsHikvisionRecorder;

    /// <summary>
    /// Compares case-insensitively against four type names; a null type gives false.
    /// </summary>
    private static bool IsRecorderType(string? deviceType)
    {
        return deviceType?.Equals("recorder", StringComparison.OrdinalIgnoreCase) == true
            || deviceType?.Equals("nvr", StringComparison.OrdinalIgnoreCase) == true
            || deviceType?.Equals("dvr", StringComparison.OrdinalIgnoreCase) == true
            || deviceType?.Equals("регистратор", StringComparison.OrdinalIgnoreCase) == true;
    }
    /// <summary>
    /// The group's order wins over the override, and the override wins over the camera's own
    /// SortOrder. DeviceCameraNode uses this to put DeviceSortOrder ahead of the camera's
    /// SortOrder.
    /// </summary>
    public int SortOrder => Group?.SortOrder ?? _sortOrderOverride ?? Camera?.Descriptor.SortOrder ?? 0;
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsMultiSelected { get => _isMultiSelected; set => Set(ref _isMultiSelected, value); }
    /// <summary>
    /// Each call recomputes from the current Children; nothing is cached here.
    /// </summary>
    public int CameraCount => IsCamera ? 1 : Children.Sum(x => x.CameraCount);
    public int DeviceCount => DescendantCameras().Select(camera => camera.DeviceKey).Distinct().Count();
    public int OnlineDeviceCount => DescendantCameras()
        .GroupBy(camera => camera.DeviceKey)
        .Count(group => group.Any(camera => camera.EffectiveOnline));
    /// <summary>
    /// Example: three cameras on two devices, one of them online, gives "1/2 · 3 камер".
    /// </summary>
    public string CameraCountLabel => IsWallInputNode
        ? ""
        : $"{OnlineDeviceCount}/{DeviceCount} · {(CameraCount == 1 ? "1 камера" : $"{CameraCount} камер")}";

    /// <summary>
    /// Parent is set before the insert, so anything reacting to the collection change already sees
    /// the link.
    /// </summary>
    public void Add(CameraTreeNodeViewModel child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// StableKey, IsDeviceGroup, DeviceId and the wall-input fields cannot be changed after
    /// creation and are not copied. Nodes are matched by key, and the key prefix encodes the node's
    /// kind. Camera and Group are replaced without raising a notification.
    /// </summary>
    public void UpdateFrom(CameraTreeNodeViewModel desired, CameraTreeNodeViewModel? parent)
    {
        Parent = parent;
        ParentKey = desired.ParentKey;
        if (Name != desired.Name) { Name = desired.Name; Raise(nameof(Name)); }
        if (Path != desired.Path) { Path = desired.Path; Raise(nameof(Path)); }
        Camera = desired.Camera;
        Group = desired.Group;
        _sortOrderOverride = desired._sortOrderOverride;
        if (_lastHasPtz != desired.HasPtz) { _lastHasPtz = desired.HasPtz; Raise(nameof(HasPtz)); }
        // Computed on the desired node because its children describe the new subtree.
        var desiredDahua = desired.IsDahuaRecorder;
        var desiredHik = desired.IsHikvisionRecorder;
        if (_lastDahuaRecorder != desiredDahua || _lastHikvisionRecorder != desiredHik)
        {
            _lastDahuaRecorder = desiredDahua;
            _lastHikvisionRecorder = desiredHik;
            Raise(nameof(IsDahuaRecorder));
            Raise(nameof(IsHikvisionRecorder));
            Raise(nameof(IsSupportedRecorder));
        }
    }

    /// <summary>
    /// Children are refreshed first (post-order). A parent then raises only if its own tuple
    /// differs from the one it last announced, even when a child changed.
    /// </summary>
    public void RefreshCounts()
    {
        foreach (var child in Children) child.RefreshCounts();
        var counts = (CameraCount, DeviceCount, OnlineDeviceCount);
        // The first call always raises, because _lastCounts starts as null.
        if (_lastCounts == counts) return;
        _lastCounts = counts;
        Raise(nameof(CameraCount));
        Raise(nameof(DeviceCount));
        Raise(nameof(OnlineDeviceCount));
        Raise(nameof(CameraCountLabel));
    }

    /// <summary>
    /// Recursive iterator, so every call walks the whole subtree again.
    /// </summary>
    private IEnumerable<CameraItemViewModel> DescendantCameras()
    {
        if (Camera is not null) yield return Camera;
        foreach (var child in Children)
        {
            foreach (var camera in child.DescendantCameras())
            {
                yield return camera;
            }
        }
    }

    /// <summary>
    /// Keyed by group Id, so a group keeps its node when it is renamed or moved.
    /// </summary>
    public static CameraTreeNodeViewModel GroupNode(string parentKey, CameraGroupDescriptor group, string path) =>
        new($"group:{group.Id}", parentKey, group.Name, path, null, group);

    /// <summary>
    /// Builds the fixed section directly under "root", expanded. Each input is keyed by wall Id and
    /// channel, and every input shares the section's path.
    /// </summary>
    public static CameraTreeNodeViewModel WallInputs(IEnumerable<HardwareWallInput> inputs)
    {
        var section = new CameraTreeNodeViewModel("wall-inputs", "root", "HDMI-входы", "HDMI-входы", null, null)
        {
            IsWallInputSection = true,
            IsExpanded = true
        };
        foreach (var input in inputs)
        {
            section.Add(new CameraTreeNodeViewModel(
                $"wall-input:{input.WallId}:{input.Channel}",
                section.StableKey,
                input.Name,
                section.Path,
                null,
                null)
            {
                WallInput = input
            });
        }
        return section;
    }

    /// <summary>
    /// Keyed by path, so a different path produces a new node.
    /// </summary>
    public static CameraTreeNodeViewModel LegacyGroup(string parentKey, string name, string path) =>
        new($"legacy-group:{path}", parentKey, name, path, null, null);

    /// <summary>
    /// Виртуальная папка (не из БД). Стабильный ключ задаётся вызывающим кодом.
    /// </summary>
    public static CameraTreeNodeViewModel ExternalGroup(string stableKey, string parentKey, string name, string path) =>
        new(stableKey, parentKey, name, path, null, null);

    /// <summary>
    /// Keyed by device Id; the given sort order becomes the override.
    /// </summary>
    public static CameraTreeNodeViewModel DeviceGroup(string parentKey, long deviceId, string name, string path, int sortOrder) =>
        new($"device:{deviceId}", parentKey, name, path, null, null, isDeviceGroup: true, sortOrderOverride: sortOrder, deviceId: deviceId);

    /// <summary>
    /// The node's path comes from the camera's Group string.
    /// </summary>
    public static CameraTreeNodeViewModel CameraNode(string parentKey, CameraItemViewModel camera) =>
        new($"camera:{camera.Id}", parentKey, camera.Name, camera.Group, camera, null);

    /// <summary>
    /// Узел камеры, встроенный в виртуальную (external) папку. Ключ уникален
    /// на каждую пару (камера, папка) — одна камера может одновременно
    /// отображаться в реальной папке (через CameraNode) и в одной или
    /// нескольких external-папках.
    /// </summary>
    public static CameraTreeNodeViewModel ExternalCameraNode(string parentKey, CameraItemViewModel camera, string externalPath) =>
        new($"camera:{camera.Id}:external:{externalPath}", parentKey, camera.Name, externalPath, camera, null);

    /// <summary>
    /// Produces the same "camera:{Id}" key format as CameraNode.
    /// </summary>
    public static CameraTreeNodeViewModel DeviceCameraNode(string parentKey, CameraItemViewModel camera) =>
        new($"camera:{camera.Id}", parentKey, camera.Name, camera.Group, camera, null, sortOrderOverride: camera.Descriptor.DeviceSortOrder);
}
