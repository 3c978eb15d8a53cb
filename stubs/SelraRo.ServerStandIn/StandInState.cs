/*
 * Stand-in for the SelraRo server: its in-memory state, seeded from standin.json, and the rules
 * that each control request applies to it (users, cameras and their doors and PTZ presets,
 * recorded segments, saved views, access-control points, recorders' health details). Every answer
 * is computed from the request and this state. The licence stays unlicensed, so the client keeps
 * its demo watermark.
 */
using System.Text.Json;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

public sealed record StandInUser(string Username, string Password, string DisplayName, bool IsAdministrator = false,
    bool CanCreateViews = true, bool CanRebootDevices = false, bool CanControlVideoWalls = false,
    bool CanUseAccessControl = false);

/// <summary>A recorded span; no end means the camera is still recording.</summary>
public sealed record StandInSegment(int CameraId, string Source, DateTimeOffset StartUtc, DateTimeOffset? EndUtc,
    string RecordType);

public sealed record StandInView(string? Owner, SavedViewDescriptor View);

public sealed record StandInSeed(string ClusterId, string NodeId, string NodeName, int DeviceUtcOffsetMinutes,
    IReadOnlyList<StandInUser> Users, IReadOnlyList<CameraGroupDescriptor> Groups,
    IReadOnlyList<CameraDescriptor> Cameras, IReadOnlyList<StandInSegment> Segments,
    IReadOnlyList<SharedViewFolderDescriptor> SharedFolders, IReadOnlyList<StandInView> Views,
    IReadOnlyList<AccessControlDeviceDescriptor> AccessControlDevices, IReadOnlyList<StandInWallSeed> VideoWalls,
    StandInJournalSeed AccessJournal, IReadOnlyDictionary<long, RecorderHealthDescriptor> Recorders,
    StandInMapSeed Maps);

/// <summary>A refused request; the control channel answers it with an ErrorMessage.</summary>
public sealed class StandInError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class StandInState
{
    private const string ServerArchive = "server_archive";
    private readonly object _gate = new();
    private readonly List<CameraDescriptor> _cameras;
    private readonly List<StandInSegment> _segments;
    private readonly List<SharedViewFolderDescriptor> _folders;
    private readonly List<StandInView> _views;
    private readonly List<AccessControlDeviceDescriptor> _accessDevices;
    private readonly Dictionary<string, HashSet<long>> _favorites = [];
    private readonly Dictionary<long, DateTimeOffset> _doorOpenUntil = [];
    private readonly Dictionary<(long Device, long Point), DateTimeOffset> _pointOpenUntil = [];
    private readonly HashSet<int> _manualRecording = [];
    private readonly List<ArchiveEventDescriptor> _doorEvents = [];
    private long _revision = 1;
    private long _nextId;

    public StandInState(StandInSeed seed)
    {
        Seed = seed;
        _cameras = [.. seed.Cameras];
        _segments = [.. seed.Segments];
        _folders = [.. seed.SharedFolders];
        _views = [.. seed.Views];
        _accessDevices = [.. seed.AccessControlDevices];
        _nextId = _views.Select(view => view.View.Id).Concat(_folders.Select(folder => folder.Id)).DefaultIfEmpty().Max() + 1;
        Walls = seed.VideoWalls.Select(wall => new VideoWallStandIn(wall, Camera)).ToArray();
        Journal = new AccessJournalStandIn(seed.AccessJournal);
        Maps = new MapStandIn(seed.Maps);
    }

    public StandInSeed Seed { get; }
    public IReadOnlyList<VideoWallStandIn> Walls { get; }
    public AccessJournalStandIn Journal { get; }
    public MapStandIn Maps { get; }
    private TimeSpan DeviceOffset => TimeSpan.FromMinutes(Seed.DeviceUtcOffsetMinutes);

    public static StandInState Load(string path) =>
        new(JsonSerializer.Deserialize<StandInSeed>(File.ReadAllText(path), FlightProtocol.Json)!);

    public StandInUser? Authenticate(string username, string password) =>
        Seed.Users.FirstOrDefault(user => user.Username.Equals(username, StringComparison.OrdinalIgnoreCase) &&
                                          user.Password == password);

    public CameraDescriptor? Camera(int id)
    {
        lock (_gate) return _cameras.FirstOrDefault(camera => camera.Id == id);
    }

    public ConfigurationSnapshotMessage Configuration(StandInUser user)
    {
        lock (_gate)
            return new ConfigurationSnapshotMessage("configuration", _revision, [.. _cameras], Seed.Groups,
                Maps: Maps.Configuration,
                AccessControlDevices: user.CanUseAccessControl ? [.. _accessDevices] : [],
                CanCreateViews: user.CanCreateViews, CanRebootDevices: user.CanRebootDevices,
                License: new LicenseStatusDescriptor("unlicensed", Seed.NodeId, 0, _cameras.Count, 0,
                    true, true, true, true, ShowDemoWatermark: true,
                    Message: "Лицензия не установлена: демонстрационный режим"),
                CanControlVideoWalls: user.CanControlVideoWalls);
    }

    /// <summary>Every device the cameras name, reported online as of now; a seeded recorder with its details, checked now.</summary>
    public DeviceHealthMessage Health()
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
            return new DeviceHealthMessage("device_health", _cameras.Select(camera => camera.DeviceId).Distinct()
                .Select(device => new DeviceHealthDescriptor(device, true, now,
                    Recorder: Seed.Recorders.TryGetValue(device, out var recorder)
                        ? recorder with { CheckedUtc = now, ChannelInventory = recorder.ChannelInventory is { } channels
                            ? channels with { CheckedUtc = now } : null }
                        : null)).ToArray());
    }

    public IReadOnlyList<RecordingStateMessage> RecordingStates()
    {
        lock (_gate) return _cameras.Select(camera => RecordingState(camera.Id, null)).ToArray();
    }

    private RecordingStateMessage RecordingState(int cameraId, string? requestId)
    {
        var manual = _manualRecording.Contains(cameraId);
        var recording = _segments.Any(segment => segment.CameraId == cameraId && segment.EndUtc is null);
        return new RecordingStateMessage("recording_state", cameraId, manual, recording,
            manual ? "manual" : recording ? "continuous" : "idle", DateTimeOffset.UtcNow, requestId);
    }

    /// <summary>Manual recording opens a server-archive segment and closes it again when turned off.</summary>
    public RecordingStateMessage SetManualRecording(int cameraId, bool enabled, string? requestId)
    {
        lock (_gate)
        {
            RequireCamera(cameraId);
            var now = DateTimeOffset.UtcNow;
            var open = _segments.FindIndex(segment => segment.CameraId == cameraId && segment.EndUtc is null &&
                                                      segment.RecordType == "manual");
            if (enabled && _manualRecording.Add(cameraId) && open < 0)
                _segments.Add(new StandInSegment(cameraId, ServerArchive, now, null, "manual"));
            if (!enabled && _manualRecording.Remove(cameraId) && open >= 0)
                _segments[open] = _segments[open] with { EndUtc = now };
            return RecordingState(cameraId, requestId);
        }
    }

    /// <summary>Presets are kept on the camera, so a preset change comes back with the next configuration.</summary>
    public (PtzControlStateMessage State, bool PresetsChanged) Ptz(IncomingMessage request)
    {
        lock (_gate)
        {
            var camera = RequireCamera(request.CameraId);
            if (!camera.HasPtz) throw new StandInError("ptz_unsupported", $"Камера «{camera.Name}» без PTZ.");
            var presets = (camera.PtzPresets ?? []).ToList();
            var changed = false;
            switch (request.Command)
            {
                case "set_preset" when request.Preset is { } number:
                    presets.RemoveAll(preset => preset.Number == number);
                    presets.Add(new PtzPresetDescriptor(number, request.Name ?? $"Предустановка {number}", number));
                    changed = true;
                    break;
                case "delete_preset" or "goto_preset" when presets.All(preset => preset.Number != request.Preset):
                    throw new StandInError("preset_not_found", $"Предустановка {request.Preset} не найдена.");
                case "delete_preset":
                    presets.RemoveAll(preset => preset.Number == request.Preset);
                    changed = true;
                    break;
            }
            if (changed)
            {
                presets.Sort((left, right) => left.Number.CompareTo(right.Number));
                ReplaceCamera(camera with { PtzPresets = presets });
                _revision++;
            }
            return (new PtzControlStateMessage("ptz_state", camera.Id, request.Command, request.Stop,
                request.RequestId, presets), changed);
        }
    }

    /// <summary>"open" lets one pass for the door's open time, "status" reads, any other command sets the mode.</summary>
    public DoorControlStateMessage Door(StandInUser user, IncomingMessage request)
    {
        lock (_gate)
        {
            var camera = _cameras.FirstOrDefault(item => item.Doors?.Any(door => door.Id == request.DoorId) == true)
                ?? throw new StandInError("door_not_found", $"Дверь {request.DoorId} не найдена.");
            var door = camera.Doors!.First(item => item.Id == request.DoorId);
            var now = DateTimeOffset.UtcNow;
            if (request.Command == "open")
            {
                _doorOpenUntil[door.Id] = now.AddSeconds(door.OpenSeconds);
                _doorEvents.Add(new ArchiveEventDescriptor(Guid.NewGuid().ToString("N"), door.Id,
                    door.Number.ToString(), door.Name, now, "door_open", "Дверь открыта оператором",
                    PersonName: user.DisplayName));
            }
            else if (request.Command != "status")
            {
                door = door with { State = request.Command };
                ReplaceCamera(camera with { Doors = camera.Doors!.Select(item => item.Id == door.Id ? door : item).ToArray() });
            }
            var state = _doorOpenUntil.GetValueOrDefault(door.Id) > now ? "open" : door.State;
            return new DoorControlStateMessage("door_state", door.Id, state, request.RequestId);
        }
    }

    public AccessControlPointStateMessage AccessPoint(StandInUser user, IncomingMessage request)
    {
        lock (_gate)
        {
            if (!user.CanUseAccessControl) throw new StandInError("forbidden", "Нет права управлять СКУД.");
            var device = _accessDevices.FirstOrDefault(item => item.Id == request.AccessControlDeviceId)
                ?? throw new StandInError("device_not_found", $"Контроллер {request.AccessControlDeviceId} не найден.");
            var point = device.Points.FirstOrDefault(item => item.Id == request.PointId)
                ?? throw new StandInError("point_not_found", $"Точка доступа {request.PointId} не найдена.");
            var now = DateTimeOffset.UtcNow;
            if (request.Command == "open") _pointOpenUntil[(device.Id, point.Id)] = now.AddSeconds(5);
            else if (request.Command != "status")
            {
                point = point with { Mode = request.Command };
                var updated = device with { Points = device.Points.Select(item => item.Id == point.Id ? point : item).ToArray() };
                _accessDevices[_accessDevices.IndexOf(device)] = updated;
            }
            var physical = _pointOpenUntil.GetValueOrDefault((device.Id, point.Id)) > now ? "open" : point.PhysicalState;
            return new AccessControlPointStateMessage("access_control_point_state", device.Id, point.Id,
                point.ExternalId, point.Mode, physical, now, request.RequestId);
        }
    }

    public DeviceRebootStateMessage Reboot(StandInUser user, IncomingMessage request)
    {
        if (!user.CanRebootDevices) throw new StandInError("forbidden", "Нет права перезагружать устройства.");
        var camera = Camera(request.CameraId);
        if (camera is null || camera.DeviceId != request.DeviceId)
            throw new StandInError("device_not_found", $"Устройство {request.DeviceId} не найдено.");
        return new DeviceRebootStateMessage("device_reboot_state", camera.DeviceId, true, $"{camera.Vendor} API",
            request.RequestId);
    }

    public SavedViewsMessage Views(StandInUser user, string requestId)
    {
        lock (_gate)
        {
            var favorites = Favorites(user);
            SavedViewDescriptor Shown(StandInView view) => view.View with { IsFavorite = favorites.Contains(view.View.Id) };
            return new SavedViewsMessage("saved_views", requestId,
                _views.Where(view => view.Owner == user.Username).Select(Shown).OrderBy(view => view.SortOrder).ToArray(),
                _views.Where(view => view.Owner is null).Select(Shown).OrderBy(view => view.SortOrder).ToArray(),
                _folders.OrderBy(folder => folder.SortOrder).ToArray());
        }
    }

    public SavedViewDescriptor? View(long id)
    {
        lock (_gate) return _views.FirstOrDefault(view => view.View.Id == id)?.View;
    }

    /// <summary>A personal view of the same name is overwritten, as the client finds saved views by name.</summary>
    public void SaveView(StandInUser user, SaveViewRequest request)
    {
        lock (_gate)
        {
            RequireViewRights(user);
            var name = request.Name.Trim();
            if (name.Length == 0) throw new StandInError("invalid_name", "Введите название вида.");
            var layout = new SavedViewDescriptor(0, name, request.LayoutMode, request.Rows, request.Columns,
                request.CameraIds, false, null, 0, false, DateTimeOffset.UtcNow);
            var existing = _views.FindIndex(view => view.Owner == user.Username && view.View.Name == name);
            if (existing >= 0)
                _views[existing] = _views[existing] with { View = layout with { Id = _views[existing].View.Id, SortOrder = _views[existing].View.SortOrder } };
            else
                _views.Add(new StandInView(user.Username, layout with
                {
                    Id = _nextId++,
                    SortOrder = _views.Where(view => view.Owner == user.Username).Select(view => view.View.SortOrder + 1).DefaultIfEmpty().Max()
                }));
        }
    }

    /// <summary>Applies one saved-view action; before names the following tree node as "v:{id}" or "f:{id}".</summary>
    public void MutateView(StandInUser user, IncomingMessage request)
    {
        lock (_gate)
        {
            if (request.Action != "set_favorite") RequireViewRights(user);
            switch (request.Action)
            {
                case "set_favorite":
                    var favorite = VisibleView(user, request.ViewId).View.Id;
                    if (request.Favorite ?? true) Favorites(user).Add(favorite);
                    else Favorites(user).Remove(favorite);
                    break;
                case "rename_view":
                    var renamed = VisibleView(user, request.ViewId);
                    ReplaceView(renamed with { View = renamed.View with { Name = RequireName(request.Name), UpdatedUtc = DateTimeOffset.UtcNow } });
                    break;
                case "delete_view":
                    _views.Remove(VisibleView(user, request.ViewId));
                    break;
                case "move_to_shared":
                    var moved = VisibleView(user, request.ViewId);
                    ReplaceView(new StandInView(null, moved.View with { IsShared = true, FolderId = null, SortOrder = SharedChildren(null).Count }));
                    break;
                case "place_personal":
                    var personal = VisibleView(user, request.ViewId);
                    if (personal.Owner is null) throw new StandInError("invalid_move", "Общий вид не входит в личный список.");
                    var order = _views.Where(view => view.Owner == user.Username && view != personal)
                        .OrderBy(view => view.View.SortOrder).Select(view => $"v:{view.View.Id}").ToList();
                    order.Insert(InsertIndex(order, request.BeforeNode), $"v:{personal.View.Id}");
                    Renumber(order, false, null);
                    break;
                case "place_shared":
                    var node = request.FolderId is { } folderId ? $"f:{Folder(folderId).Id}" : $"v:{VisibleView(user, request.ViewId).View.Id}";
                    for (var parent = request.TargetFolderId; parent is not null; parent = Folder(parent.Value).ParentId)
                        if (node == $"f:{parent}") throw new StandInError("invalid_move", "Папку нельзя переместить в неё саму.");
                    var siblings = SharedChildren(request.TargetFolderId).Where(key => key != node).ToList();
                    siblings.Insert(InsertIndex(siblings, request.BeforeNode), node);
                    Renumber(siblings, true, request.TargetFolderId);
                    break;
                case "create_folder":
                    _folders.Add(new SharedViewFolderDescriptor(_nextId++, request.TargetFolderId, RequireName(request.Name),
                        SharedChildren(request.TargetFolderId).Count));
                    break;
                case "rename_folder":
                    var folder = Folder(request.FolderId);
                    _folders[_folders.IndexOf(folder)] = folder with { Name = RequireName(request.Name) };
                    break;
                case "delete_folder":
                    // The folder's contents move up to its parent.
                    var deleted = Folder(request.FolderId);
                    _folders.Remove(deleted);
                    for (var i = 0; i < _folders.Count; i++)
                        if (_folders[i].ParentId == deleted.Id) _folders[i] = _folders[i] with { ParentId = deleted.ParentId };
                    for (var i = 0; i < _views.Count; i++)
                        if (_views[i].Owner is null && _views[i].View.FolderId == deleted.Id)
                            _views[i] = _views[i] with { View = _views[i].View with { FolderId = deleted.ParentId } };
                    break;
                default:
                    throw new StandInError("unknown_action", $"Неизвестное действие «{request.Action}».");
            }
        }
    }

    public ArchiveTimelineResponse Timeline(int cameraId, DateTimeOffset from, DateTimeOffset to, string source)
    {
        lock (_gate)
            return new ArchiveTimelineResponse(RequireArchive(cameraId).Id, source, from, to, Seed.DeviceUtcOffsetMinutes,
                Clipped(cameraId, from, to, source).ToArray());
    }

    /// <summary>The device-local days within the range on which anything was recorded.</summary>
    public ArchiveCalendarResponse Calendar(int cameraId, DateTimeOffset from, DateTimeOffset to, string source)
    {
        lock (_gate)
        {
            RequireArchive(cameraId);
            var days = new SortedSet<DateOnly>();
            foreach (var segment in Clipped(cameraId, from, to, source))
                for (var day = DateOnly.FromDateTime(segment.StartUtc.ToOffset(DeviceOffset).Date);
                     day <= DateOnly.FromDateTime(segment.EndUtc.AddTicks(-1).ToOffset(DeviceOffset).Date);
                     day = day.AddDays(1))
                    days.Add(day);
            return new ArchiveCalendarResponse(cameraId, from, to, Seed.DeviceUtcOffsetMinutes, days.ToArray());
        }
    }

    /// <summary>Door events of the camera's doors; Configured tells whether the camera has doors at all.</summary>
    public ArchiveEventsResponse Events(int cameraId, DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            var doors = RequireArchive(cameraId).Doors?.Select(door => door.Id).ToHashSet() ?? [];
            return new ArchiveEventsResponse(cameraId, from, to, doors.Count > 0, true, _doorEvents
                .Where(item => doors.Contains(item.DoorId) && item.TimestampUtc >= from && item.TimestampUtc < to).ToArray());
        }
    }

    /// <summary>The files an export of the range holds: its recorded spans cut into hours, named by their device-local start.</summary>
    public IReadOnlyList<ArchiveExportPartDescriptor> ExportParts(int cameraId, DateTimeOffset from, DateTimeOffset to,
        string source, string extension, long bytes)
    {
        lock (_gate)
        {
            if (!RequireArchive(cameraId).CanExportArchive) throw new StandInError("forbidden", "Нет права экспорта архива.");
            var parts = new List<ArchiveExportPartDescriptor>();
            foreach (var segment in Clipped(cameraId, from, to, source))
                for (var start = segment.StartUtc; start < segment.EndUtc; start = start.AddHours(1))
                    parts.Add(new ArchiveExportPartDescriptor(parts.Count,
                        $"{cameraId}_{start.ToOffset(DeviceOffset):yyyyMMdd_HHmmss}{extension}", extension, bytes, start,
                        start.AddHours(1) < segment.EndUtc ? start.AddHours(1) : segment.EndUtc));
            return parts;
        }
    }

    public bool IsRecorded(int cameraId, string source, DateTimeOffset atUtc)
    {
        lock (_gate) return Clipped(cameraId, atUtc, atUtc.AddTicks(1), source).Any();
    }

    private IEnumerable<ArchiveSegmentDescriptor> Clipped(int cameraId, DateTimeOffset from, DateTimeOffset to, string source)
    {
        var now = DateTimeOffset.UtcNow;
        return _segments
            .Where(segment => segment.CameraId == cameraId && segment.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                              segment.StartUtc < to && (segment.EndUtc ?? now) > from)
            .Select(segment => new ArchiveSegmentDescriptor(segment.StartUtc > from ? segment.StartUtc : from,
                (segment.EndUtc ?? now) < to ? segment.EndUtc ?? now : to, segment.RecordType))
            .OrderBy(segment => segment.StartUtc)
            .ToArray();
    }

    private CameraDescriptor RequireCamera(int cameraId) =>
        _cameras.FirstOrDefault(camera => camera.Id == cameraId)
        ?? throw new StandInError("camera_not_found", $"Камера {cameraId} не найдена.");

    private CameraDescriptor RequireArchive(int cameraId)
    {
        var camera = RequireCamera(cameraId);
        return camera.CanViewArchive ? camera : throw new StandInError("forbidden", "Нет права просмотра архива.");
    }

    private void ReplaceCamera(CameraDescriptor camera) => _cameras[_cameras.FindIndex(item => item.Id == camera.Id)] = camera;

    private HashSet<long> Favorites(StandInUser user) =>
        _favorites.TryGetValue(user.Username, out var set) ? set : _favorites[user.Username] = [];

    private static void RequireViewRights(StandInUser user)
    {
        if (!user.CanCreateViews) throw new StandInError("forbidden", "Нет права изменять виды.");
    }

    private static string RequireName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? throw new StandInError("invalid_name", "Введите название.") : name.Trim();

    private StandInView VisibleView(StandInUser user, long? id) =>
        _views.FirstOrDefault(view => view.View.Id == id && (view.Owner is null || view.Owner == user.Username))
        ?? throw new StandInError("view_not_found", $"Вид {id} не найден.");

    private SharedViewFolderDescriptor Folder(long? id) =>
        _folders.FirstOrDefault(folder => folder.Id == id) ?? throw new StandInError("folder_not_found", $"Папка {id} не найдена.");

    private void ReplaceView(StandInView view) => _views[_views.FindIndex(item => item.View.Id == view.View.Id)] = view;

    /// <summary>The node keys of a shared folder's children (root when null), in their order.</summary>
    private List<string> SharedChildren(long? parentId) =>
        _views.Where(view => view.Owner is null && view.View.FolderId == parentId)
            .Select(view => (Key: $"v:{view.View.Id}", view.View.SortOrder))
            .Concat(_folders.Where(folder => folder.ParentId == parentId).Select(folder => (Key: $"f:{folder.Id}", folder.SortOrder)))
            .OrderBy(node => node.SortOrder).Select(node => node.Key).ToList();

    private static int InsertIndex(List<string> keys, string? before) =>
        before is not null && keys.IndexOf(before) is >= 0 and var index ? index : keys.Count;

    /// <summary>Gives the nodes their place in order; in the shared tree they also move under parentId.</summary>
    private void Renumber(List<string> keys, bool shared, long? parentId)
    {
        for (var order = 0; order < keys.Count; order++)
        {
            var id = long.Parse(keys[order][2..]);
            if (keys[order][0] == 'f')
                _folders[_folders.FindIndex(folder => folder.Id == id)] = Folder(id) with { ParentId = parentId, SortOrder = order };
            else
            {
                var view = _views.First(item => item.View.Id == id);
                ReplaceView(shared
                    ? new StandInView(null, view.View with { IsShared = true, FolderId = parentId, SortOrder = order })
                    : view with { View = view.View with { SortOrder = order } });
            }
        }
    }
}
