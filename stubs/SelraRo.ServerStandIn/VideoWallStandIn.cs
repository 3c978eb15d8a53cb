/*
 * Stand-in for a hardware video wall behind the SelraRo server: the wall state that the client's
 * HardwareWallWorkspace draws (monitors, screens, windows with rects in 0..8192 and their sources,
 * inputs), saved wall scenes and tours, and every command of POST /api/video-walls/{id}/command
 * applied to that state. A change answers { state }, a read answers its data.
 */
using System.Text.Json.Nodes;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

public sealed record StandInWallInput(int Channel, string Name);

public sealed record StandInWallSeed(long Id, string Name, VideoWallPermission Permission, string Model, int Rows,
    int Columns, IReadOnlyList<StandInWallInput> Inputs, IReadOnlyList<string> Pictures);

public sealed class VideoWallStandIn
{
    private const int Full = 8192;
    private static readonly string[] EditOperations =
        ["grid", "layout", "window/add", "window/edit", "screen", "streams/keep", "save", "scenes/rename",
         "scenes/delete", "scenes/place", "tours/save", "tours/delete"];
    private readonly object _gate = new();
    private readonly StandInWallSeed _seed;
    private readonly Func<int, CameraDescriptor?> _camera;
    private readonly JsonObject _state;
    private readonly List<JsonObject> _scenes = [];
    private readonly List<JsonObject> _tours = [];
    private JsonObject? _activeTour;
    private DateTimeOffset _tourStarted;
    private bool _tourPaused;
    private int _tourPosition;
    private string _tourError = "";
    private long _nextId = 1;

    public VideoWallStandIn(StandInWallSeed seed, Func<int, CameraDescriptor?> camera)
    {
        _seed = seed;
        _camera = camera;
        var monitors = new JsonArray();
        var screens = new JsonArray();
        for (var row = 0; row < seed.Rows; row++)
            for (var column = 0; column < seed.Columns; column++)
            {
                var composite = (row * seed.Columns + column + 1).ToString();
                monitors.Add(new JsonObject { ["composite"] = composite, ["row"] = row, ["column"] = column, ["rowSpan"] = 1, ["columnSpan"] = 1 });
                screens.Add(new JsonObject
                {
                    ["composite"] = composite, ["label"] = $"Экран {composite}", ["locked"] = false,
                    ["eventProtected"] = false, ["fullscreen"] = false, ["windows"] = Grid(2, 2, [])
                });
            }
        _state = new JsonObject
        {
            ["revision"] = 1L, ["model"] = seed.Model, ["keepStreamsSupported"] = true, ["keepStreams"] = false,
            ["retainedStreams"] = 0,
            ["configuration"] = new JsonObject { ["layout"] = new JsonObject { ["rows"] = seed.Rows, ["columns"] = seed.Columns, ["monitors"] = monitors } },
            ["screens"] = screens,
            ["inputs"] = new JsonArray(seed.Inputs.Select(input => (JsonNode?)new JsonObject { ["channel"] = input.Channel, ["name"] = input.Name }).ToArray())
        };
    }

    public long Id => _seed.Id;

    public VideoWallDescriptor Descriptor(string nodeId) => new(_seed.Id, _seed.Name, nodeId, _seed.Permission);

    public JsonNode Apply(string operation, JsonObject? arguments)
    {
        var a = arguments ?? [];
        lock (_gate)
        {
            if (EditOperations.Contains(operation) && _seed.Permission != VideoWallPermission.Edit)
                throw new StandInError("forbidden", "Нужно право редактирования видеостены.");
            AdvanceTour();
            switch (operation)
            {
                case "state": return _state.DeepClone();
                case "scenes": return new JsonArray(_scenes.Select(scene => (JsonNode?)new JsonObject { ["id"] = scene["id"]!.DeepClone(), ["name"] = scene["name"]!.DeepClone() }).ToArray());
                case "decoration": return new JsonObject { ["pictures"] = new JsonArray(_seed.Pictures.Select(picture => (JsonNode?)picture).ToArray()) };
                case "events": return new JsonArray();
                case "tours": return Tours();
                case "image/read":
                    return Window(Screen(a), Int(a, "window"))["image"]?.DeepClone()
                        ?? new JsonObject { ["Brightness"] = 50, ["Contrast"] = 50, ["Saturation"] = 50 };
                case "sync": break;
                case "assign":
                    Window(Modifiable(Screen(a)), Int(a, "window"))["source"] = CameraSource(Int(a, "channel"), Str(a, "quality"));
                    break;
                case "assign-many":
                    var screen = Modifiable(Screen(a));
                    var windows = Windows(screen).SkipWhile(window => Int(window, "id") != Int(a, "window")).ToArray();
                    foreach (var (window, channel) in windows.Zip(Ints(a, "channels")))
                        window["source"] = CameraSource(channel, Str(a, "quality"));
                    break;
                case "assign-input":
                    Window(Modifiable(Screen(a)), Int(a, "window"))["source"] = InputSource(Int(a, "channel"));
                    break;
                case "transfer":
                    var from = Window(Modifiable(Screen(a, "sourceComposite")), Int(a, "sourceWindow"));
                    var to = Window(Modifiable(Screen(a, "targetComposite")), Int(a, "targetWindow"));
                    var moved = from["source"]!.DeepClone();
                    from["source"] = Bool(a, "swap") ? to["source"]!.DeepClone() : Empty();
                    to["source"] = moved;
                    break;
                case "clear": Window(Modifiable(Screen(a)), Int(a, "window"))["source"] = Empty(); break;
                case "clear-screen": foreach (var window in Windows(Modifiable(Screen(a)))) window["source"] = Empty(); break;
                case "clear-wall":
                    foreach (var item in Screens().Where(item => !Bool(item, "locked") && !Bool(item, "eventProtected")))
                        foreach (var window in Windows(item)) window["source"] = Empty();
                    break;
                case "grid":
                    var gridScreen = Modifiable(Screen(a));
                    gridScreen["windows"] = Grid(Math.Clamp(Int(a, "rows"), 1, 8), Math.Clamp(Int(a, "columns"), 1, 8), Sources(gridScreen, null));
                    gridScreen["fullscreen"] = false;
                    break;
                case "layout": Layout(Modifiable(Screen(a)), Int(a, "cells"), Int(a, "window")); break;
                case "fullscreen":
                    var zoomed = Window(Modifiable(Screen(a)), Int(a, "window"));
                    zoomed["restoreRect"] = zoomed["rect"]!.DeepClone();
                    zoomed["restoreZ"] = Int(zoomed, "z");
                    zoomed["rect"] = Rect([0, 0, Full, Full]);
                    zoomed["z"] = Windows(Screen(a)).Max(window => Int(window, "z")) + 1;
                    Screen(a)["fullscreen"] = true;
                    break;
                case "return":
                    foreach (var window in Windows(Screen(a)).Where(window => window["restoreRect"] is not null))
                    {
                        window["rect"] = window["restoreRect"]!.DeepClone();
                        window["z"] = Int(window, "restoreZ");
                        window.Remove("restoreRect");
                        window.Remove("restoreZ");
                    }
                    Screen(a)["fullscreen"] = false;
                    break;
                case "window/add":
                    var added = Modifiable(Screen(a));
                    ((JsonArray)added["windows"]!).Add(NewWindow(Windows(added).Select(window => Int(window, "id") + 1).DefaultIfEmpty().Max(),
                        CheckedRect(Ints(a, "rect")), Str(a, "zOrder") == "back" ? MinZ(added) - 1 : MaxZ(added) + 1, null));
                    break;
                case "window/edit":
                    var edited = Modifiable(Screen(a));
                    var target = Window(edited, Int(a, "window"));
                    target["rect"] = Rect(CheckedRect(Ints(a, "rect")));
                    if (Str(a, "zOrder") == "front") target["z"] = MaxZ(edited) + 1;
                    if (Str(a, "zOrder") == "back") target["z"] = MinZ(edited) - 1;
                    break;
                case "overlay/open":
                    // The camera opens on top; an HDMI underlay, when chosen, frames it by the border width.
                    var overlaid = Modifiable(Screen(a));
                    var rect = CheckedRect(Ints(a, "rect"));
                    var border = Int(a, "border");
                    var list = (JsonArray)overlaid["windows"]!;
                    var id = Windows(overlaid).Select(window => Int(window, "id") + 1).DefaultIfEmpty().Max();
                    if (a["hdmiChannel"] is not null)
                        list.Add(NewWindow(id++, [Math.Max(0, rect[0] - border), Math.Max(0, rect[1] - border),
                            Math.Min(Full, rect[2] + border), Math.Min(Full, rect[3] + border)], MaxZ(overlaid) + 1, InputSource(Int(a, "hdmiChannel"))));
                    list.Add(NewWindow(id, rect, MaxZ(overlaid) + 1, CameraSource(Int(a, "channel"), Str(a, "quality"))));
                    break;
                case "background":
                    foreach (var item in a["composite"] is null ? Screens() : [Screen(a)])
                        Modifiable(item)["background"] = new JsonObject { ["picture"] = Str(a, "picture"), ["enabled"] = Bool(a, "enabled") };
                    break;
                case "alarm/show": Screen(a)["alarm"] = Str(a, "text"); break;
                case "screen":
                    var renamed = Screen(a);
                    if (!string.IsNullOrWhiteSpace(Str(a, "text"))) renamed["label"] = Str(a, "text").Trim();
                    renamed["locked"] = Bool(a, "locked");
                    break;
                case "image":
                    Window(Modifiable(Screen(a)), Int(a, "window"))["image"] = new JsonObject
                    {
                        ["Brightness"] = Math.Clamp(Int(a, "brightness"), 0, 100),
                        ["Contrast"] = Math.Clamp(Int(a, "contrast"), 0, 100),
                        ["Saturation"] = Math.Clamp(Int(a, "saturation"), 0, 100)
                    };
                    break;
                case "streams/keep":
                    _state["keepStreams"] = Bool(a, "enabled");
                    _state["retainedStreams"] = Bool(a, "enabled")
                        ? Screens().SelectMany(Windows).Count(window => Bool(window["source"]!.AsObject(), "relay")) : 0;
                    break;
                case "save":
                    if (string.IsNullOrWhiteSpace(Str(a, "name"))) throw new StandInError("invalid_name", "Введите название.");
                    var saved = new JsonObject
                    {
                        ["id"] = (_nextId++).ToString(), ["name"] = Str(a, "name").Trim(),
                        ["screens"] = new JsonArray(Screens().Where(item => a["composite"] is null || Str(item, "composite") == Str(a, "composite"))
                            .Select(item => (JsonNode?)new JsonObject { ["composite"] = Str(item, "composite"), ["windows"] = item["windows"]!.DeepClone() }).ToArray())
                    };
                    _scenes.Add(saved);
                    return new JsonObject { ["id"] = saved["id"]!.DeepClone() };
                case "restore": Restore(Scene(Str(a, "id"))); break;
                case "scenes/rename":
                    if (string.IsNullOrWhiteSpace(Str(a, "name"))) throw new StandInError("invalid_name", "Введите название.");
                    Scene(Str(a, "id"))["name"] = Str(a, "name").Trim();
                    return Apply("scenes", null);
                case "scenes/delete":
                    _scenes.Remove(Scene(Str(a, "id")));
                    return Apply("scenes", null);
                case "scenes/place":
                    var placed = Scene(Str(a, "id"));
                    _scenes.Remove(placed);
                    var before = _scenes.FindIndex(scene => Str(scene, "id") == Str(a, "before"));
                    _scenes.Insert(before < 0 ? _scenes.Count : before, placed);
                    return Apply("scenes", null);
                case "tours/save":
                    if (string.IsNullOrWhiteSpace(Str(a, "name"))) throw new StandInError("invalid_name", "Введите название.");
                    if (TourLength(a) == 0) throw new StandInError("invalid_tour", "В показе нет ни камер, ни видов.");
                    var definition = a.DeepClone().AsObject();
                    if (string.IsNullOrEmpty(Str(a, "id"))) definition["id"] = (_nextId++).ToString();
                    var existing = _tours.FindIndex(tour => Str(tour, "id") == Str(definition, "id"));
                    if (existing >= 0) _tours[existing] = definition;
                    else _tours.Add(definition);
                    return Tours();
                case "tours/start":
                    _activeTour = _tours.FirstOrDefault(tour => Str(tour, "id") == Str(a, "id"))
                        ?? throw new StandInError("tour_not_found", "Показ не найден.");
                    (_tourStarted, _tourPaused, _tourPosition) = (DateTimeOffset.UtcNow, false, 0);
                    ShowTourItem();
                    return Tours();
                case "tours/pause": _tourPaused = _activeTour is not null; return Tours();
                case "tours/resume":
                    if (_tourPaused) _tourStarted = DateTimeOffset.UtcNow.AddSeconds(-_tourPosition * TourInterval(_activeTour!));
                    _tourPaused = false;
                    return Tours();
                case "tours/stop": _activeTour = null; return Tours();
                case "tours/delete":
                    var deleted = _tours.FirstOrDefault(tour => Str(tour, "id") == Str(a, "id"))
                        ?? throw new StandInError("tour_not_found", "Показ не найден.");
                    _tours.Remove(deleted);
                    if (_activeTour == deleted) _activeTour = null;
                    return Tours();
                default:
                    throw new StandInError("unknown_command", $"Неизвестная команда видеостены «{operation}».");
            }
            _state["revision"] = _state["revision"]!.GetValue<long>() + 1;
            return new JsonObject { ["state"] = _state.DeepClone() };
        }
    }

    /// <summary>Special layouts: one large cell among the small ones of an n×n grid, the selected window's source in it.</summary>
    private void Layout(JsonObject screen, int cells, int selected)
    {
        var (size, large, top, left) = cells switch
        {
            6 => (3, 2, 0, 0),
            8 => (4, 3, 0, 0),
            13 => (4, 2, 1, 1),
            _ => throw new StandInError("invalid_layout", $"Раскладка на {cells} ячеек не поддерживается.")
        };
        List<int[]> rects = [[left * Full / size, top * Full / size, (left + large) * Full / size, (top + large) * Full / size]];
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
                if (row < top || row >= top + large || column < left || column >= left + large)
                    rects.Add([column * Full / size, row * Full / size, (column + 1) * Full / size, (row + 1) * Full / size]);
        var sources = Sources(screen, selected);
        screen["windows"] = new JsonArray(rects.Select((rect, index) =>
            (JsonNode?)NewWindow(index, rect, 0, index < sources.Count ? sources[index] : null)).ToArray());
        screen["fullscreen"] = false;
    }

    private static JsonArray Grid(int rows, int columns, IReadOnlyList<JsonNode> sources) =>
        new(Enumerable.Range(0, rows * columns).Select(index => (JsonNode?)NewWindow(index,
            [index % columns * Full / columns, index / columns * Full / rows, (index % columns + 1) * Full / columns, (index / columns + 1) * Full / rows],
            0, index < sources.Count ? sources[index] : null)).ToArray());

    /// <summary>The screen's sources in window order, the first one taken from the selected window.</summary>
    private static List<JsonNode> Sources(JsonObject screen, int? selected) =>
        Windows(screen).OrderBy(window => Int(window, "id") == selected ? -1 : Int(window, "id"))
            .Select(window => window["source"]!).Where(source => Bool(source.AsObject(), "enabled"))
            .Select(source => source.DeepClone()).ToList();

    private void Restore(JsonObject scene)
    {
        foreach (var saved in ((JsonArray)scene["screens"]!).OfType<JsonObject>())
            if (Screens().FirstOrDefault(item => Str(item, "composite") == Str(saved, "composite")) is { } screen &&
                !Bool(screen, "locked") && !Bool(screen, "eventProtected"))
            {
                screen["windows"] = saved["windows"]!.DeepClone();
                screen["fullscreen"] = false;
            }
    }

    private JsonObject Tours() => new()
    {
        ["definitions"] = new JsonArray(_tours.Select(tour => (JsonNode?)tour.DeepClone()).ToArray()),
        ["active"] = _activeTour is null ? "" : Str(_activeTour, "id"),
        ["paused"] = _tourPaused,
        ["position"] = _tourPosition,
        ["error"] = _tourError
    };

    private static int TourLength(JsonObject tour) => Str(tour, "kind") == "scenes"
        ? (tour["scenes"] as JsonArray)?.Count ?? 0 : (tour["channels"] as JsonArray)?.Count ?? 0;

    private static int TourInterval(JsonObject tour) => Math.Max(5, Int(tour, "intervalSeconds"));

    /// <summary>A running tour moves on one item per interval, counted from its start, within its schedule.</summary>
    private void AdvanceTour()
    {
        if (_activeTour is null || _tourPaused || TourLength(_activeTour) == 0) return;
        var now = DateTimeOffset.UtcNow;
        if (DateTimeOffset.TryParse(Str(_activeTour, "startAt"), out var startAt) && now < startAt ||
            DateTimeOffset.TryParse(Str(_activeTour, "endAt"), out var endAt) && now > endAt) return;
        var position = (int)((now - _tourStarted).TotalSeconds / TourInterval(_activeTour)) % TourLength(_activeTour);
        if (position == _tourPosition) return;
        _tourPosition = position;
        ShowTourItem();
        _state["revision"] = _state["revision"]!.GetValue<long>() + 1;
    }

    private void ShowTourItem()
    {
        var tour = _activeTour!;
        try
        {
            if (Str(tour, "kind") == "scenes") Restore(Scene(tour["scenes"]![_tourPosition]!.ToString()));
            else
                Window(Modifiable(Screen(tour)), Int(tour, "window"))["source"] =
                    CameraSource(tour["channels"]![_tourPosition]!.GetValue<int>(), Str(tour, "quality"));
            _tourError = "";
        }
        catch (StandInError error) { _tourError = error.Message; }
    }

    private JsonObject CameraSource(int channel, string quality)
    {
        var camera = _camera(channel) ?? throw new StandInError("camera_not_found", $"Камера {channel} не найдена.");
        return new JsonObject
        {
            ["enabled"] = true, ["relay"] = true, ["local"] = false, ["channel"] = channel, ["name"] = camera.Name,
            ["profile"] = quality == "main" ? "Main" : "Sub", ["address"] = $"relay/{channel}/{(quality == "main" ? "main" : "sub")}"
        };
    }

    private JsonObject InputSource(int channel)
    {
        var input = _seed.Inputs.FirstOrDefault(item => item.Channel == channel)
            ?? throw new StandInError("input_not_found", $"Вход {channel} не найден.");
        return new JsonObject { ["enabled"] = true, ["relay"] = false, ["local"] = true, ["channel"] = channel, ["name"] = input.Name };
    }

    private static JsonObject Empty() => new() { ["enabled"] = false };

    private static JsonObject NewWindow(int id, int[] rect, int z, JsonNode? source) =>
        new() { ["id"] = id, ["rect"] = Rect(rect), ["z"] = z, ["source"] = source ?? Empty() };

    private static JsonArray Rect(int[] rect) => new(rect.Select(value => (JsonNode?)value).ToArray());

    private static int[] CheckedRect(int[] rect) =>
        rect.Length == 4 && rect.All(value => value is >= 0 and <= Full) && rect[0] < rect[2] && rect[1] < rect[3]
            ? rect : throw new StandInError("invalid_rect", "Ячейка выходит за границы экрана.");

    private IEnumerable<JsonObject> Screens() => ((JsonArray)_state["screens"]!).OfType<JsonObject>();

    private static IEnumerable<JsonObject> Windows(JsonObject screen) => ((JsonArray)screen["windows"]!).OfType<JsonObject>();

    private static int MaxZ(JsonObject screen) => Windows(screen).Select(window => Int(window, "z")).DefaultIfEmpty().Max();

    private static int MinZ(JsonObject screen) => Windows(screen).Select(window => Int(window, "z")).DefaultIfEmpty().Min();

    private JsonObject Screen(JsonObject arguments, string key = "composite") =>
        Screens().FirstOrDefault(screen => Str(screen, "composite") == Str(arguments, key))
        ?? throw new StandInError("screen_not_found", "Экран не найден.");

    private static JsonObject Modifiable(JsonObject screen) =>
        Bool(screen, "locked") || Bool(screen, "eventProtected")
            ? throw new StandInError("locked", "Экран заблокирован.") : screen;

    private static JsonObject Window(JsonObject screen, int id) =>
        Windows(screen).FirstOrDefault(window => Int(window, "id") == id)
        ?? throw new StandInError("window_not_found", $"Ячейка {id + 1} не найдена.");

    private JsonObject Scene(string id) =>
        _scenes.FirstOrDefault(scene => Str(scene, "id") == id) ?? throw new StandInError("scene_not_found", "Вид стены не найден.");

    private static string Str(JsonObject node, string key) => node[key]?.ToString() ?? "";

    private static int Int(JsonObject node, string key) => int.TryParse(Str(node, key), out var value) ? value : 0;

    private static bool Bool(JsonObject node, string key) => Str(node, key).Equals("true", StringComparison.OrdinalIgnoreCase);

    private static int[] Ints(JsonObject node, string key) =>
        (node[key] as JsonArray)?.Select(item => item!.GetValue<int>()).ToArray() ?? [];
}
