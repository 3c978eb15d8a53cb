/*
 * Represents one node of the camera tree: a plain group, a device group, a camera leaf, the
 * wall-input section or a wall-input entry, each keyed by a StableKey built in the static
 * factories. UpdateFrom copies a freshly built node into an existing one and raises notifications
 * only for changed values. RefreshCounts walks the subtree once and caches the totals. Until the
 * first refresh, the count properties traverse the descendants on every read.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

public sealed class CameraTreeNodeViewModel : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isMultiSelected;
    private int? _sortOrderOverride;
    /// <summary>
    /// Cached result of the last RefreshCounts. It stays null until then, which makes the count
    /// properties fall back to traversal.
    /// </summary>
    private (int Total, int Devices, int OnlineDevices)? _lastCounts;
    /// <summary>
    /// These are the values last passed on by UpdateFrom and serve only to decide whether to raise.
    /// The public properties still compute from the current camera.
    /// </summary>
    private bool _lastHasPtz;
    private bool _lastDahuaRecorder;
    private bool _lastHikvisionRecorder;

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
        _lastHasPtz = camera?.HasPtz == true;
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

    public TreeNodeCollection Children { get; } = new();

    public CameraTreeNodeViewModel? Parent { get; private set; }

    /// <summary>
    /// Wall-input entries are neither groups nor cameras, and NodeType reports them as "camera".
    /// The section node has no WallInput, so it counts as a group.
    /// </summary>
    public bool IsGroup => Camera is null && WallInput is null;

    public bool IsCamera => Camera is not null;

    public bool HasPtz => Camera?.HasPtz == true;

    public string NodeType => IsDeviceGroup ? "device" : IsGroup ? "group" : "camera";

    /// <summary>
    /// Device groups report their device id and other nodes their group or camera id. Nodes with
    /// neither, such as wall-input nodes and legacy or external groups, report 0.
    /// </summary>
    public long NodeId => IsDeviceGroup ? DeviceId ?? 0L : Group?.Id ?? Camera?.Id ?? 0;

    public CameraItemViewModel? FirstCamera => Camera ?? DescendantCameras().FirstOrDefault();

    /// <summary>
    /// Only the first camera in depth-first order is checked, so a device group holding cameras of
    /// mixed vendors is classified by whichever camera comes first.
    /// </summary>
    public bool IsDahuaRecorder => IsDeviceGroup && FirstCamera is { } camera && IsRecorderType(camera.Descriptor.DeviceType) &&
        camera.Descriptor.Vendor.Equals("dahua", StringComparison.OrdinalIgnoreCase);

    public bool IsHikvisionRecorder => IsDeviceGroup && FirstCamera is { } camera && IsRecorderType(camera.Descriptor.DeviceType) &&
        (camera.Descriptor.Vendor.Equals("hikvision", StringComparison.OrdinalIgnoreCase) ||
         camera.Descriptor.Vendor.Equals("hik", StringComparison.OrdinalIgnoreCase));

    public bool IsSupportedRecorder => IsDahuaRecorder || IsHikvisionRecorder;

    private static bool IsRecorderType(string? deviceType) => deviceType?.Equals("recorder", StringComparison.OrdinalIgnoreCase) == true ||
        deviceType?.Equals("nvr", StringComparison.OrdinalIgnoreCase) == true ||
        deviceType?.Equals("dvr", StringComparison.OrdinalIgnoreCase) == true ||
        deviceType?.Equals("регистратор", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Group order comes first, then the override, then the camera's own order. DeviceCameraNode
    /// passes DeviceSortOrder as the override, so that value outranks the camera's SortOrder.
    /// </summary>
    public int SortOrder => Group?.SortOrder ?? _sortOrderOverride ?? Camera?.Descriptor.SortOrder ?? 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set => Set(ref _isMultiSelected, value);
    }

    /// <summary>
    /// Once RefreshCounts has run, the cached value wins even if children change afterwards, until
    /// the next refresh.
    /// </summary>
    public int CameraCount => _lastCounts?.Total ?? (IsCamera ? 1 : Children.Sum(x => x.CameraCount));

    public int DeviceCount => _lastCounts?.Devices ?? DescendantCameras()
        .Select(camera => camera.DeviceKey)
        .Distinct()
        .Count();

    /// <summary>
    /// A device is online if any of its cameras is EffectiveOnline. For example, two cameras on
    /// device 5 with one of them live give one online device.
    /// </summary>
    public int OnlineDeviceCount => _lastCounts?.OnlineDevices ?? DescendantCameras()
        .GroupBy(camera => camera.DeviceKey)
        .Count(group => group.Any(camera => camera.EffectiveOnline));

    public string CameraCountLabel
    {
        get
        {
            if (IsWallInputNode)
            {
                return string.Empty;
            }
            // With 3 devices, 2 of them online, and 5 cameras, the label is "2/3 · " followed by
            // the plural camera label. Exactly one camera uses the singular form.
            var cameraLabel = CameraCount == 1 ? "1 камера" : $"{CameraCount} камер";
            return $"{OnlineDeviceCount}/{DeviceCount} · {cameraLabel}";
        }
    }

    public void Add(CameraTreeNodeViewModel child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// Parent, ParentKey, Camera, Group and the sort override are replaced without raising.
    /// StableKey and the init-only wall-input values are never copied.
    /// </summary>
    public void UpdateFrom(CameraTreeNodeViewModel desired, CameraTreeNodeViewModel? parent)
    {
        Parent = parent;
        ParentKey = desired.ParentKey;
        if (Name != desired.Name)
        {
            Name = desired.Name;
            Raise(nameof(Name));
        }
        if (Path != desired.Path)
        {
            Path = desired.Path;
            Raise(nameof(Path));
        }
        Camera = desired.Camera;
        Group = desired.Group;
        _sortOrderOverride = desired._sortOrderOverride;
        if (_lastHasPtz != desired.HasPtz)
        {
            _lastHasPtz = desired.HasPtz;
            Raise(nameof(HasPtz));
        }
        // The recorder flags are read from desired, whose Camera this node now shares, and
        // compared with the values last passed on.
        var dahuaRecorder = desired.IsDahuaRecorder;
        var hikvisionRecorder = desired.IsHikvisionRecorder;
        if (_lastDahuaRecorder != dahuaRecorder || _lastHikvisionRecorder != hikvisionRecorder)
        {
            _lastDahuaRecorder = dahuaRecorder;
            _lastHikvisionRecorder = hikvisionRecorder;
            Raise(nameof(IsDahuaRecorder));
            Raise(nameof(IsHikvisionRecorder));
            Raise(nameof(IsSupportedRecorder));
        }
    }

    public void RefreshCounts()
    {
        _ = RefreshCountAggregate();
    }

    /// <summary>
    /// A post-order walk. Each child refreshes its own cache and returns a map from device key to
    /// online state, and the maps are merged with OR. For example, if child A has device 5 offline
    /// and child B has device 5 online and device 9 offline, the merge gives {5: true, 9: false},
    /// that is 2 devices with 1 online.
    /// </summary>
    private Dictionary<long, bool> RefreshCountAggregate()
    {
        var aggregate = new Dictionary<long, bool>();
        var total = Camera is null ? 0 : 1;
        if (Camera is not null)
        {
            aggregate[Camera.DeviceKey] = Camera.EffectiveOnline;
        }
        foreach (var child in Children)
        {
            foreach (var pair in child.RefreshCountAggregate())
            {
                aggregate[pair.Key] = aggregate.GetValueOrDefault(pair.Key) || pair.Value;
            }
            // This reads the total that the child cached in its refresh just above.
            total += child.CameraCount;
        }
        var counts = (Total: total, Devices: aggregate.Count, OnlineDevices: aggregate.Values.Count(online => online));
        // The nullable tuple compares all three counts, so unchanged counts raise nothing.
        if (_lastCounts == counts)
        {
            return aggregate;
        }
        _lastCounts = counts;
        Raise(nameof(CameraCount));
        Raise(nameof(DeviceCount));
        Raise(nameof(OnlineDeviceCount));
        Raise(nameof(CameraCountLabel));
        return aggregate;
    }

    private IEnumerable<CameraItemViewModel> DescendantCameras()
    {
        if (Camera is not null)
        {
            yield return Camera;
        }
        foreach (var child in Children)
        {
            foreach (var camera in child.DescendantCameras())
            {
                yield return camera;
            }
        }
    }

    public static CameraTreeNodeViewModel GroupNode(string parentKey, CameraGroupDescriptor group, string path) =>
        new($"group:{group.Id}", parentKey, group.Name, path, null, group);

    /// <summary>
    /// Builds the wall-input section under "root", expanded, with one child per input keyed by wall
    /// id and channel.
    /// </summary>
    public static CameraTreeNodeViewModel WallInputs(IEnumerable<HardwareWallInput> inputs)
    {
        var wall = new CameraTreeNodeViewModel("wall-inputs", "root", "HDMI-входы", "HDMI-входы", null, null)
        {
            IsWallInputSection = true,
            IsExpanded = true,
        };
        foreach (var input in inputs)
        {
            wall.Add(new CameraTreeNodeViewModel($"wall-input:{input.WallId}:{input.Channel}", wall.StableKey, input.Name, wall.Path, null, null)
            {
                WallInput = input,
            });
        }
        return wall;
    }

    public static CameraTreeNodeViewModel LegacyGroup(string parentKey, string name, string path) =>
        new("legacy-group:" + path, parentKey, name, path, null, null);

    public static CameraTreeNodeViewModel ExternalGroup(string stableKey, string parentKey, string name, string path) =>
        new(stableKey, parentKey, name, path, null, null);

    public static CameraTreeNodeViewModel DeviceGroup(string parentKey, long deviceId, string name, string path, int sortOrder) =>
        new($"device:{deviceId}", parentKey, name, path, null, null, true, sortOrder, deviceId);

    /// <summary>
    /// CameraNode and DeviceCameraNode share the key "camera:{Id}". ExternalCameraNode appends the
    /// path, so one camera can appear under several external paths.
    /// </summary>
    public static CameraTreeNodeViewModel CameraNode(string parentKey, CameraItemViewModel camera) =>
        new($"camera:{camera.Id}", parentKey, camera.Name, camera.Group, camera, null);

    public static CameraTreeNodeViewModel ExternalCameraNode(string parentKey, CameraItemViewModel camera, string externalPath) =>
        new($"camera:{camera.Id}:external:{externalPath}", parentKey, camera.Name, externalPath, camera, null);

    public static CameraTreeNodeViewModel DeviceCameraNode(string parentKey, CameraItemViewModel camera) =>
        new($"camera:{camera.Id}", parentKey, camera.Name, camera.Group, camera, null, false, camera.Descriptor.DeviceSortOrder);
}
