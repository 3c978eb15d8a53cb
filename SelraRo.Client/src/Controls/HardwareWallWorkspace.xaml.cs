/*
 * Shows one hardware video wall as a diagram of screens and cells built from server JSON, keeps it
 * current by polling, and sends user commands. ActivateAsync must come first: it sets the client
 * and a lifetime token, loads the wall list and starts the five-second timer, and Deactivate
 * cancels all of this. User actions go through RunAsync, which sets busy and increments
 * commandEpoch. RefreshAsync, LoadScenesAsync and PollAsync capture session, wall and epoch before
 * awaiting, and drop a reply if any of these changed. AcceptState redraws only when the revision
 * changes, and UpdateSelection restyles the drawn diagram for selection and permissions.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using WinMediaBrush = System.Windows.Media.Brush;

namespace SelraRo.Client.Controls;

public partial class HardwareWallWorkspace : UserControl
{
    /// <summary>
    /// Drag-and-drop format for moving a cell's content between cells of the same wall.
    /// </summary>
    private const string CellFormat = "SelraRo.HardwareWallCell";
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private IHardwareWallClient? api;
    private CancellationTokenSource? lifetime;
    /// <summary>
    /// Set while a RunAsync or EditScenesAsync action runs; polling, cell drags and new commands
    /// check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True while this code changes the pickers or rebuilds the diagram, so the selection-changed
    /// handlers ignore those changes.
    /// </summary>
    private bool rendering;
    private bool polling;
    /// <summary>
    /// Incremented by every manual command and by Deactivate; a state or scenes reply requested
    /// under an older epoch is discarded.
    /// </summary>
    private long commandEpoch;
    private bool zoomScreen;
    private JsonNode state = new JsonObject();
    private int window;
    private string composite = "";
    /// <summary>
    /// Revision of the last accepted state; null forces the next AcceptState to redraw.
    /// </summary>
    private long? revision;
    private IReadOnlyList<HardwareWallInput> inputs = [];
    private readonly Dictionary<string, Border> headers = [];
    /// <summary>
    /// Header and cell borders from the last render, kept so UpdateSelection can restyle them
    /// without a rebuild; Occupied records whether the cell's source is enabled.
    /// </summary>
    private readonly Dictionary<(string Screen, int Window), (Border Border, bool Occupied)> cells = [];

    /// <summary>
    /// Callbacks supplied by the host for the camera tree; the defaults return empty results.
    /// </summary>
    public Func<IEnumerable<CameraItemViewModel>> Cameras { get; set; } =
        static () => [];
    public Func<CameraItemViewModel[]> SelectedCameras { get; set; } =
        static () => [];
    public Func<HardwareWallInput?> SelectedInput { get; set; } = static () => null;
    public IReadOnlyList<Choice> SceneChoices { get; private set; } = [];

    public HardwareWallWorkspace()
    {
        InitializeComponent();
        // Item 0 is a header, not a grid; Grid_Changed parses the other items and opens a dialog
        // for the last one.
        GridPicker.ItemsSource = new[]
        {
            "Сетка…", "1", "2 × 2", "2 × 3", "2 × 4", "3 × 3", "4 × 4", "5 × 5", "6 × 6", "Другая…"
        };
        GridPicker.SelectedIndex = 0;
        // Each tick polls; PollAsync skips the tick while a command or an earlier poll is still
        // running.
        timer.Tick += async (_, _) => await PollAsync();
        // Unloading stops polling and cancels the server session.
        Unloaded += (_, _) => Deactivate();
    }

    public event Action? CloseRequested;
    public event Action<int?>? CameraSelected;
    public event Action<IReadOnlyList<Choice>>? ScenesChanged;
    public event Action<IReadOnlyList<HardwareWallInput>>? InputsChanged;
    public string SelectedScreen => composite;
    public int SelectedWindow => window;

    /// <summary>
    /// Права редактирования стены.
    /// </summary>
    public bool CanEdit => WallPicker.SelectedItem is WallChoice wall &&
        wall.Permission == VideoWallPermission.Edit;

    public long? SelectedWallId => (WallPicker.SelectedItem as WallChoice)?.Id;

    public event Action? WallChanged;

    /// <summary>
    /// Подключает рабочее пространство к серверу.
    /// </summary>
    public Task ActivateAsync(ServerConnection connection, long? selectedWall = null)
        => ActivateAsync(new HardwareWallClient(connection), selectedWall);

    public async Task ActivateAsync(
        IHardwareWallClient client, long? selectedWall = null)
    {
        // Deactivation comes before the old client is disposed, so its pending calls are cancelled
        // first; the rest of this block clears every trace of the previous wall before the server
        // is contacted.
        Deactivate();
        api?.Dispose();
        api = client;
        lifetime = new CancellationTokenSource();
        state = new JsonObject();
        revision = null;
        composite = "";
        Diagram.Children.Clear();
        EmptyText.Visibility = Visibility.Visible;

        await RunAsync(async () =>
        {
            // The wall list is requested without a wall id.
            var response = await api.SendAsync(null, "walls", null, lifetime.Token);
            // rendering keeps Wall_Changed from loading a wall while the picker is filled;
            // LoadWallAsync is called once, explicitly, below.
            rendering = true;
            WallPicker.ItemsSource = Items(response).Select(wall => new WallChoice(
                    long.Parse(ReadString(wall, "id")), ReadString(wall, "name"),
                    (VideoWallPermission)ReadInt(wall, "permission")))
                .ToArray();
            // The requested wall is selected if it is listed; otherwise index 0, the first wall,
            // is selected.
            WallPicker.SelectedItem = WallPicker.ItemsSource.Cast<WallChoice>()
                .FirstOrDefault(wall => wall.Id == selectedWall);
            WallPicker.SelectedIndex = WallPicker.SelectedItem is null ? 0 : WallPicker.SelectedIndex;
            rendering = false;
            if (WallPicker.SelectedItem is null)
            {
                EmptyText.Text =
                    "Нет доступных видеостен. Добавьте устройство и назначьте права в конфигураторе сервера.";
                return;
            }

            // The timer starts only after the first wall has loaded, and not at all when no wall
            // is available.
            await LoadWallAsync();
            timer.Start();
        });
    }

    public void Deactivate()
    {
        // Incrementing the epoch and cancelling the token make any request still in flight discard
        // its result, and busy is cleared so a new activation can run commands.
        timer.Stop();
        commandEpoch++;
        lifetime?.Cancel();
        lifetime?.Dispose();
        lifetime = null;
        busy = false;
        SceneChoices = [];
        // Listeners are told that scenes and inputs are now empty.
        ScenesChanged?.Invoke(SceneChoices);
        inputs = [];
        InputsChanged?.Invoke(inputs);
    }

    /// <summary>
    /// Without an active lifetime an already-cancelled token is passed. WallId throws when no wall
    /// is selected.
    /// </summary>
    private Task<JsonNode> ReadAsync(string operation, object? args = null)
        => api!.SendAsync(WallId, operation, args, lifetime?.Token ?? new CancellationToken(true));

    /// <summary>
    /// Runs one user action at a time: a call made while busy returns at once, with a status
    /// message unless announce is false.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool announce = true)
    {
        if (busy)
        {
            if (announce)
                Status("Дождитесь завершения текущей команды.");
            return;
        }

        // Ручная команда заменяет устаревший опрос, в том числе уже начавшийся.
        commandEpoch++;
        // Controls that start new work stay disabled until the finally block, where
        // UpdateSelection re-enables them from the current state.
        busy = true;
        WallPicker.IsEnabled = false;
        ActionsPanel.IsEnabled = false;
        SaveButton.IsEnabled = false;
        // If ActivateAsync or Deactivate replaces lifetime during the action, no outcome is
        // reported for it and the finally block leaves busy and the controls to the new session.
        var session = lifetime;
        try
        {
            await action();
            if (announce && ReferenceEquals(session, lifetime) &&
                session?.IsCancellationRequested == false)
                Status($"Готово · {DateTime.Now:HH:mm:ss}");
        }
        catch (OperationCanceledException) when (session?.IsCancellationRequested ?? true) { }
        catch (Exception error)
        {
            // Cancellation under a cancelled or missing session is silent; any other cancellation
            // or error is shown in red, but only while the same session is current.
            if (ReferenceEquals(session, lifetime))
                Status(error.Message, true);
        }
        finally
        {
            if (ReferenceEquals(session, lifetime))
            {
                busy = false;
                WallPicker.IsEnabled = true;
                UpdateSelection();
            }
        }
    }

    private void Status(string message, bool error = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = Brush(error ? "#FF9A90" : "#8EA5B2");
    }

    /// <summary>
    /// Clearing composite makes RenderDiagram select the first monitor, and clearing revision
    /// forces a full redraw for the new wall.
    /// </summary>
    private async Task LoadWallAsync()
    {
        composite = "";
        revision = null;
        zoomScreen = false;
        await RefreshAsync();
        await LoadScenesAsync();
        // WallChanged is raised after both the state and the scenes have loaded.
        WallChanged?.Invoke();
    }

    private async Task LoadScenesAsync()
    {
        // A reply that arrives after the session, the selected wall or the command epoch has
        // changed is ignored.
        var session = lifetime;
        var selected = WallId;
        var epoch = commandEpoch;
        var response = await ReadAsync("scenes");
        if (!ReferenceEquals(session, lifetime) || (session?.IsCancellationRequested ?? true) ||
            selected != SelectedWallId || epoch != commandEpoch)
            return;
        // A scene's name falls back to its label, then to the default Раскладка.
        var choices = Items(response).Select(scene => new Choice(ReadString(scene, "id"),
            ReadString(scene, "name", ReadString(scene, "label", "Раскладка")))).ToArray();
        // Choice is a record, so an unchanged list of ids and names compares equal and raises no
        // event.
        if (SceneChoices.SequenceEqual(choices)) return;
        SceneChoices = choices;
        ScenesChanged?.Invoke(SceneChoices);
    }

    private async Task RefreshAsync()
    {
        var session = lifetime;
        var wall = WallId;
        var epoch = commandEpoch;
        var next = await ReadAsync("state");
        // Ответ относится к текущему подключению и выбранной видеостене и
        // может прийти позже ручной команды. Такой ответ не должен
        // вернуть устаревшую сетку, экран или закрытое окно.
        if (!ReferenceEquals(session, lifetime) || (session?.IsCancellationRequested ?? true) ||
            wall != WallId || epoch != commandEpoch)
            return;
        AcceptState(next);
    }

    /// <summary>
    /// Проверяет состояние стены без повторной загрузки уже принятой ревизии.
    /// </summary>
    public async Task PollAsync()
    {
        // Skips when a command or another poll is running, when inactive, or when no wall is
        // selected; the polling flag keeps a slow request from overlapping the next tick.
        if (busy || polling || lifetime is null || WallPicker.SelectedItem is null) return;
        polling = true;
        var session = lifetime;
        var epoch = commandEpoch;
        try
        {
            await RefreshAsync();
            // Scenes are refreshed only if no command started while the state was being read.
            if (ReferenceEquals(session, lifetime) && epoch == commandEpoch && !busy)
                await LoadScenesAsync();
        }
        catch (OperationCanceledException) when (session!.IsCancellationRequested) { }
        catch (Exception error)
        {
            // A poll error is shown only if nothing has replaced this poll's session or epoch.
            if (ReferenceEquals(session, lifetime) && epoch == commandEpoch)
                Status(error.Message, true);
        }
        finally
        {
            polling = false;
        }
    }

    private void AcceptState(JsonNode next)
    {
        // Example: if revision stays 41 and the diagram is drawn, only the three stream fields are
        // copied into the current state and the selection view is refreshed, so the drawn cells
        // stay in place. A new revision, a cleared revision or an empty diagram causes a full
        // redraw.
        var nextRevision = next["revision"]?.GetValue<long>();
        if (revision == nextRevision && Diagram.Children.Count > 0)
        {
            // Служебные поля состояния нужны для переключателя.
            foreach (var field in new[] { "keepStreamsSupported", "keepStreams", "retainedStreams" })
                state[field] = next[field]?.DeepClone();
            UpdateSelection();
            return;
        }

        state = next;
        revision = nextRevision;
        RenderDiagram();
        // Inputs are rebuilt from the new state and announced only when SequenceEqual finds a
        // difference.
        var nextInputs = Items(state["inputs"]).Select(input => new HardwareWallInput(
            WallId, ReadInt(input, "channel"), ReadString(input, "name"))).ToArray();
        if (!inputs.SequenceEqual(nextInputs))
        {
            inputs = nextInputs;
            InputsChanged?.Invoke(inputs);
        }
    }

    private async Task ChangeCoreAsync(string operation, object? args = null)
    {
        // Without args the selected screen and cell are sent. Revision is cleared so the resulting
        // state always redraws. A reply that embeds a state with a screens array is applied
        // directly; otherwise the state is fetched with a second request.
        var response = await ReadAsync(operation, args ?? new { Composite = composite, Window = window });
        revision = null;
        if (response["state"] is JsonObject resultState && resultState["screens"] is JsonArray)
            AcceptState(resultState);
        else
            await RefreshAsync();
    }

    /// <summary>
    /// Runs ChangeCoreAsync inside RunAsync, so a command is refused while another action is busy.
    /// </summary>
    public Task CommandAsync(string operation, object? args = null)
        => RunAsync(() => ChangeCoreAsync(operation, args));

    private async void Wall_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores picker changes made by code during activation.
        if (rendering || WallPicker.SelectedItem is null) return;
        await RunAsync(LoadWallAsync);
    }

    private async void Sync_Click(object sender, RoutedEventArgs e) => await CommandAsync("sync");
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void RenderDiagram()
    {
        // Rebuilds the whole diagram from state. The outer grid follows the rows and columns of
        // configuration.layout, and each monitor becomes a header above a canvas of cells placed
        // from their rects.
        rendering = true;
        try
        {
            var layout = state["configuration"]?["layout"];
            // Layout size defaults to 1 and is clamped to 1–20 in each direction.
            var rows = Math.Clamp(ReadInt(layout, "rows", 1), 1, 20);
            var columns = Math.Clamp(ReadInt(layout, "columns", 1), 1, 20);
            Diagram.Children.Clear();
            Diagram.RowDefinitions.Clear();
            Diagram.ColumnDefinitions.Clear();
            headers.Clear();
            cells.Clear();
            // Zoom mode collapses the grid to a single 960 × 585 slot that holds only the selected
            // screen; otherwise each slot is 320 × 207.
            if (zoomScreen) { rows = 1; columns = 1; }
            Diagram.Width = zoomScreen ? 960 : columns * 320;
            Diagram.Height = zoomScreen ? 585 : rows * 207;
            for (var row = 0; row < rows; row++)
                Diagram.RowDefinitions.Add(new RowDefinition());
            for (var column = 0; column < columns; column++)
                Diagram.ColumnDefinitions.Add(new ColumnDefinition());
            var screens = Items(state["screens"]).ToDictionary(
                screen => ReadString(screen, "composite"));
            var monitors = Items(layout?["monitors"]).ToArray();
            // If the selected screen is no longer in the layout, selection moves to the first
            // monitor and window 0. If the selected cell is gone, it moves to the screen's first
            // window id, or to 0 when the screen has no windows.
            if (!monitors.Any(monitor => ReadString(monitor, "composite") == composite))
            {
                composite = monitors.FirstOrDefault()?["composite"]?.ToString() ?? "";
                window = 0;
            }
            if (Cell is null)
                window = ReadInt(Items(Screen?["windows"]).FirstOrDefault(), "id");

            // Camera ids map to tree names, so relayed cells show the same names as the camera
            // tree.
            var cameras = Cameras().ToDictionary(camera => camera.Id, camera => camera.Name);
            foreach (var monitor in monitors)
            {
                var id = ReadString(monitor, "composite");
                // Monitors without matching screen data are not drawn.
                if (!screens.TryGetValue(id, out var screen)) continue;
                if (zoomScreen && id != composite) continue;
                var screenGrid = new Grid { Margin = new Thickness(4) };
                screenGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
                screenGrid.RowDefinitions.Add(new RowDefinition());

                var selected = id == composite;
                var header = new Border
                {
                    Background = Brush(selected ? "#19435A" : "#25323B"),
                    Padding = new Thickness(10, 4, 8, 4),
                    CornerRadius = new CornerRadius(5, 5, 0, 0)
                };
                var protectedScreen = ReadBool(screen, "eventProtected");
                var locked = ReadBool(screen, "locked");
                header.Child = new TextBlock
                {
                    Text = ReadString(screen, "label", ReadString(screen, "name")) +
                        (protectedScreen ? "  •  ТРЕВОГА" : locked ? "  •  Заблокирован" : ""),
                    Foreground = Brush(protectedScreen ? "#FFB185" : "#D8E3E8"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                headers[id] = header;
                header.ToolTip = "Двойной щелчок — приблизить экран";
                header.MouseLeftButtonDown += (_, e) =>
                {
                    // A click on a header selects that screen's first window, and a double click
                    // also zooms to it.
                    Select(id, ReadInt(Items(screen["windows"]).FirstOrDefault(), "id"), render: false);
                    if (e.ClickCount == 2) ZoomToScreen(id);
                    e.Handled = true;
                };
                screenGrid.Children.Add(header);

                // The canvas is 308 × 166 per monitor span (936 × 544 when zoomed), and rect
                // values of 0–8192 are scaled to it: on a one-span monitor [0, 0, 4096, 4096]
                // becomes a 154 × 83 cell at the top left.
                var canvas = new Canvas
                {
                    Width = zoomScreen ? 936 : 308 * ReadInt(monitor, "columnSpan", 1),
                    Height = zoomScreen ? 544 : 166 * ReadInt(monitor, "rowSpan", 1),
                    Background = Brush("#0B1013"),
                    ClipToBounds = true
                };
                // Распределение развёрнутых и обычных ячеек выполняется на сервере,
                // а панель только масштабирует готовую геометрию в доступную область.
                var viewer = new Viewbox { Child = canvas, Stretch = Stretch.Fill };
                Grid.SetRow(viewer, 1);
                screenGrid.Children.Add(viewer);
                // Cells are drawn in ascending z, so the highest z ends up on top.
                foreach (var cell in Items(screen["windows"]).OrderBy(w => ReadInt(w, "z")))
                {
                    var rect = Items(cell["rect"]).Select(static n => n.GetValue<int>()).ToArray();
                    // A cell whose rect does not hold exactly four numbers is not drawn.
                    if (rect.Length != 4) continue;
                    var windowId = ReadInt(cell, "id");
                    var source = cell["source"];
                    var enabled = ReadBool(source, "enabled");
                    // A channel is taken only from relayed sources with a numeric channel; other
                    // sources get null.
                    var channel = ReadBool(source, "relay") && int.TryParse(ReadString(source, "channel"), out var parsed)
                        ? parsed : (int?)null;
                    // The label is a placeholder for an empty cell, else the tree name of a known
                    // relayed channel, else the source's name; if that is blank, the channel and
                    // address are shown.
                    var name = !enabled ? "Нет источника"
                        : channel.HasValue && cameras.TryGetValue(channel.Value, out var found)
                            ? found : ReadString(source, "name");
                    if (string.IsNullOrWhiteSpace(name))
                        name = $"Канал {ReadString(source, "channel")} · {ReadString(source, "address")}";
                    var selectedWindow = selected && windowId == window;
                    // Width and height are at least 1, so a zero-size rect still shows.
                    var border = new Border
                    {
                        BorderBrush = Brush(selectedWindow ? "#36C6FF" : "#35434C"),
                        BorderThickness = new Thickness(selectedWindow ? 2 : .7),
                        Background = Brush(selectedWindow ? "#19445B"
                            : enabled ? "#20323A" : "#171F25"),
                        Width = Math.Max(1, (rect[2] - rect[0]) * canvas.Width / 8192),
                        Height = Math.Max(1, (rect[3] - rect[1]) * canvas.Height / 8192),
                        AllowDrop = true,
                        ToolTip = $"{name}{(enabled ? $"\n{(ReadBool(source, "local") ? "HDMI" : $"{ReadString(source, "profile")} · {ReadString(source, "address")}")}" : "\nПеретащите камеру из дерева")}"
                    };
                    var body = new Grid { Margin = new Thickness(5, 3, 5, 3) };
                    // Each cell is registered by (screen, window) so UpdateSelection can restyle
                    // it later.
                    cells[(id, windowId)] = (border, enabled);
                    body.Children.Add(new TextBlock
                    {
                        Text = (windowId + 1).ToString(), FontSize = 10,
                        Foreground = Brush("#7F9AA9"), VerticalAlignment = VerticalAlignment.Top
                    });
                    body.Children.Add(new TextBlock
                    {
                        Text = name, FontSize = 12,
                        Foreground = Brush(enabled ? "#DDEBF1" : "#657C89"),
                        TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(3, 13, 3, 3)
                    });
                    border.Child = body;
                    Canvas.SetLeft(border, rect[0] * canvas.Width / 8192);
                    Canvas.SetTop(border, rect[1] * canvas.Height / 8192);
                    canvas.Children.Add(border);

                    var start = new Point();
                    border.MouseLeftButtonDown += async (_, e) =>
                    {
                        // The press position is stored so MouseMove can tell a drag from a click.
                        start = e.GetPosition(this);
                        Select(id, windowId, render: false);
                        // A double click toggles fullscreen for the screen through
                        // FullscreenAsync.
                        if (e.ClickCount == 2)
                            await FullscreenAsync();
                        e.Handled = true;
                    };
                    border.MouseLeftButtonUp += (_, e) => e.Handled = true;
                    border.MouseMove += (_, e) =>
                    {
                        // A drag starts only after the pointer moves 8 pixels with the button
                        // held, with edit rights, and when no command is running.
                        if (e.LeftButton != MouseButtonState.Pressed ||
                            (e.GetPosition(this) - start).Length < 8 || !CanEdit || busy) return;
                        // DoDragDrop returns when the drag ends, and the diagram is then redrawn
                        // from the current state.
                        DragDrop.DoDragDrop(border, new DataObject(CellFormat,
                                new CellDrag(WallId, id, windowId)), DragDropEffects.Copy | DragDropEffects.Move);
                        RenderDiagram();
                    };
                    border.DragOver += (_, e) =>
                    {
                        // A drop is offered only when idle and on an unlocked, unprotected screen:
                        // cameras and camera groups always, HDMI inputs only from this wall, and
                        // cell moves only with edit rights.
                        e.Effects = !busy && !ReadBool(screen, "locked") && !ReadBool(screen, "eventProtected") && (
                            e.Data.GetDataPresent("SelraRo.Camera") ||
                            e.Data.GetDataPresent("SelraRo.CameraGroup") ||
                            (e.Data.GetData("SelraRo.HardwareWallInput") is HardwareWallInput input
                                && input.WallId == WallId) ||
                            (CanEdit && e.Data.GetDataPresent(CellFormat))
                        ) ? DragDropEffects.Copy : DragDropEffects.None;
                        e.Handled = true;
                    };
                    border.Drop += async (_, e) =>
                    {
                        // The drop target becomes the selection first, because AcceptDropAsync
                        // addresses the selected screen and cell.
                        Select(id, windowId, render: true);
                        await AcceptDropAsync(e.Data);
                        e.Handled = true;
                    };
                    border.MouseRightButtonUp += (_, e) =>
                    {
                        // Right-click selects the cell before the menu is built, so the menu
                        // reflects that cell.
                        Select(id, windowId, render: false);
                        OpenMenu(border);
                        e.Handled = true;
                    };
                }

                // The monitor's row, column and spans place it in the outer grid; when zoomed, all
                // of them collapse to the single slot.
                Grid.SetRow(screenGrid, zoomScreen ? 0 : ReadInt(monitor, "row"));
                Grid.SetColumn(screenGrid, zoomScreen ? 0 : ReadInt(monitor, "column"));
                Grid.SetRowSpan(screenGrid, zoomScreen ? 1 : ReadInt(monitor, "rowSpan", 1));
                Grid.SetColumnSpan(screenGrid, zoomScreen ? 1 : ReadInt(monitor, "columnSpan", 1));
                Diagram.Children.Add(screenGrid);
            }

            ReturnToWallButton.Visibility = zoomScreen ? Visibility.Visible : Visibility.Collapsed;
            ConnectionText.Text = $"{ReadString(state, "model")} · {monitors.Length} экранов";
            // The empty-state text is shown only when no screen was drawn.
            EmptyText.Visibility = Diagram.Children.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = "Расположение мониторов задаётся в конфигураторе устройства.";
            UpdateSelection();
        }
        finally
        {
            rendering = false;
        }
    }

    private void Select(string screen, int cell, bool render = true)
    {
        // Sets the selection and reports the cell's relayed channel, or null, through
        // CameraSelected; with render false only the styles are updated.
        composite = screen;
        window = cell;
        var source = Cell?["source"];
        CameraSelected?.Invoke(ReadBool(source, "relay") && int.TryParse(ReadString(source, "channel"), out var channel)
            ? channel : null);
        if (render) RenderDiagram();
        else UpdateSelection();
    }

    private void UpdateSelection()
    {
        SelectionText.Text = Screen is null ? "Выберите экран"
            : $"{ReadString(Screen, "label", ReadString(Screen, "name"))}  /  Ячейка {window + 1}" +
                (Protected ? "  ·  Защищён активной тревогой"
                    : Locked ? "  ·  Заблокирован" : "");
        ActionsPanel.IsEnabled = !busy && Screen is not null;
        SaveButton.IsEnabled = !busy && CanEdit;
        KeepStreamsToggle.Visibility = ReadBool(state, "keepStreamsSupported")
            ? Visibility.Visible : Visibility.Collapsed;
        KeepStreamsToggle.IsChecked = ReadBool(state, "keepStreams");
        KeepStreamsToggle.IsEnabled = !busy && CanEdit;
        GridPicker.IsEnabled = CanEdit && !Protected && !Locked;
        // On a protected or locked screen every action button is disabled except the clear-wall
        // button and the one labelled Ещё  ···.
        foreach (var button in ActionsPanel.Children.OfType<Button>())
            button.IsEnabled = (!Protected && !Locked)
                || ReferenceEquals(button, ClearWallButton)
                || button.Content?.ToString() == "Ещё  ···";
        // Restyling uses the same colours as RenderDiagram, so a selection change needs no redraw.
        foreach (var (id, header) in headers)
            header.Background = Brush(id == composite ? "#19435A" : "#25323B");
        foreach (var ((screen, window), (border, enabled)) in cells)
        {
            var selected = screen == composite && window == this.window;
            border.BorderBrush = Brush(selected ? "#36C6FF" : "#35434C");
            border.BorderThickness = new Thickness(selected ? 2 : .7);
            border.Background = Brush(selected ? "#19445B" : enabled ? "#20323A" : "#171F25");
        }
    }

    /// <summary>
    /// No cameras does nothing; one camera uses assign and several use assign-many into the
    /// selected cell, each with the cell's current Quality.
    /// </summary>
    public Task AssignAsync(CameraItemViewModel[] cameras) => cameras.Length switch
    {
        0 => Task.CompletedTask,
        1 => CommandAsync("assign", new
        {
            Composite = composite,
            Window = window,
            Channel = cameras[0].Id,
            Quality
        }),
        _ => CommandAsync("assign-many", new
        {
            Composite = composite,
            Window = window,
            Channels = cameras.Select(camera => camera.Id).ToArray(),
            Quality
        })
    };

    public async Task AcceptDropAsync(IDataObject data)
    {
        // Formats are tried in order: single camera, camera group, HDMI input, then a cell move. A
        // cell move from another wall is ignored.
        if (data.GetData("SelraRo.Camera") is CameraItemViewModel dragged)
            await AssignAsync([dragged]);
        else if (data.GetData("SelraRo.CameraGroup") is CameraItemViewModel[] draggedGroup)
            await AssignAsync(draggedGroup);
        else if (data.GetData("SelraRo.HardwareWallInput") is HardwareWallInput input)
            await AssignInputAsync(input);
        else if (data.GetData(CellFormat) is CellDrag move && move.Wall == WallId)
        {
            // Перенос на ту же ячейку не меняет состояние.
            if (move.Screen == composite && move.Window == window) return;
            // Holding Ctrl at drop time requests a swap instead of a move.
            await CommandAsync("transfer", new
            {
                SourceComposite = move.Screen,
                SourceWindow = move.Window,
                TargetComposite = composite,
                TargetWindow = window,
                Swap = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            });
        }
    }

    /// <summary>
    /// An input from another wall, or one not listed in the current state, is ignored without a
    /// message.
    /// </summary>
    public Task AssignInputAsync(HardwareWallInput input)
        => input.WallId == WallId && inputs.Contains(input)
            ? CommandAsync("assign-input", new { Composite = composite, Window = window, input.Channel })
            : Task.CompletedTask;

    public Task ChangeQualityAsync(string quality)
        => RunAsync(async () =>
        {
            // An unknown stream name throws. A cell that is empty, unrelayed, without a numeric
            // channel, or on a protected or locked screen is left alone without a message. The
            // source is reassigned only when the requested stream differs, so choosing the current
            // stream sends nothing.
            if (quality is not ("main" or "sub")) throw new ArgumentException("Неизвестный поток.");
            var source = Cell?["source"];
            if (Protected || Locked || !ReadBool(source, "enabled") || !ReadBool(source, "relay") ||
                !int.TryParse(ReadString(source, "channel"), out var channel)) return;
            if (Quality != quality)
                await ChangeCoreAsync("assign", new { Composite = composite, Window = window, Channel = channel, Quality = quality });
        });

    /// <summary>
    /// A screen already in fullscreen returns, and any other screen goes fullscreen.
    /// </summary>
    private Task FullscreenAsync() => CommandAsync(ReadBool(Screen, "fullscreen") ? "return" : "fullscreen");
    private async void Clear_Click(object sender, RoutedEventArgs e) => await CommandAsync("clear");

    public void ZoomToScreen(string screen)
    {
        // A composite absent from the layout is ignored; otherwise that screen is selected and the
        // diagram is redrawn in zoom mode.
        if (!Items(state["configuration"]?["layout"]?["monitors"]).Any(
                monitor => ReadString(monitor, "composite") == screen)) return;
        composite = screen;
        zoomScreen = true;
        RenderDiagram();
    }

    private void ReturnToWall_Click(object sender, RoutedEventArgs e)
    {
        zoomScreen = false;
        RenderDiagram();
    }

    public Task SetGridAsync(int rows, int columns)
        => CommandAsync("grid", new { Composite = composite, Rows = rows, Columns = columns });

    /// <summary>
    /// Without edit rights the toggle sends nothing.
    /// </summary>
    public Task SetKeepStreamsAsync(bool enabled)
        => CanEdit ? CommandAsync("streams/keep", new { Enabled = enabled }) : Task.CompletedTask;

    private async void KeepStreams_Click(object sender, RoutedEventArgs e)
        => await SetKeepStreamsAsync(KeepStreamsToggle.IsChecked == true);

    private async void Grid_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (rendering || GridPicker.SelectedIndex <= 0) return;
        var text = GridPicker.SelectedItem!.ToString()!;
        // SelectedIndex = 0 вернёт заголовок «Сетка…» и разрешит выбрать тот же вид повторно.
        GridPicker.SelectedIndex = 0;
        if (text == "Другая…") { await GridDialogAsync(); return; }
        // Items are split on ×: 2 × 3 gives 2 rows and 3 columns, and 1 gives a 1 × 1 grid.
        var parts = text.Split('×');
        await SetGridAsync(int.Parse(parts[0].Trim()),
            parts.Length == 1 ? 1 : int.Parse(parts[1].Trim()));
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveSceneAsync();

    public Task SaveSceneAsync()
        => RunAsync(async () =>
        {
            // Edit permission is checked before the form opens.
            if (!CanEdit) throw new InvalidOperationException(
                    "Нужно право редактирования видеостены.");
            var form = Form("Сохранить вид стены", "Расположение камер сохраняется на сервере и доступно пользователям этой стены.");
            var name = form.Text("Название", "Новая раскладка");
            var selectedScreenOnly = form.Check("Только выбранный экран", false);
            form.OnSubmit = async () =>
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("Введите название.");
                // A null composite saves every screen; the scene list is reloaded so the new view
                // appears in it.
                await ReadAsync("save", new { Name = name.Text.Trim(), Composite = selectedScreenOnly.IsChecked == true ? composite : null });
                await LoadScenesAsync();
            };
            form.ShowDialog();
        });

    public Task RestoreSceneAsync(Choice scene) => CommandAsync("restore", new { Id = scene.Id });
    public Task RenameSceneAsync(Choice scene) => RunAsync(async () =>
    {
        if (!CanEdit) throw new InvalidOperationException(
                "Нужно право редактирования видеостены.");
        var form = Form("Название вида", "");
        var name = form.Text("Название", scene.Name);
        form.OnSubmit = async () =>
        {
            // The new name is trimmed, and the scene list is reloaded afterwards.
            await ReadAsync("scenes/rename", new { Id = scene.Id, Name = name.Text.Trim() });
            await LoadScenesAsync();
        };
        form.ShowDialog();
    });

    /// <summary>Выполняет изменение видов и обновляет список только при актуальной видеостене.</summary>
    public async Task EditScenesAsync(string operation, object? arguments)
    {
        // Works like RunAsync but throws when busy or without edit rights, and lets errors reach
        // the caller; scenes are reloaded only if the same wall is still selected.
        if (busy || !CanEdit)
            throw new InvalidOperationException("Редактирование видов сейчас недоступно.");
        var selected = WallId;
        commandEpoch++;
        busy = true;
        WallPicker.IsEnabled = false;
        try
        {
            await ReadAsync(operation, arguments);
            if (SelectedWallId == selected) await LoadScenesAsync();
        }
        finally
        {
            busy = false;
            WallPicker.IsEnabled = true;
            UpdateSelection();
        }
    }
    public async Task HandleKeyAsync(Key key)
    {
        // Delete clears the selected cell, and Escape leaves fullscreen only when the screen is in
        // it. Enter assigns the selected input if there is one, else the cameras selected in the
        // tree.
        if (key == Key.Delete) await CommandAsync("clear");
        else if (key == Key.Escape && ReadBool(Screen, "fullscreen")) await CommandAsync("return");
        else if (key == Key.Enter && SelectedInput() is { } input) await AssignInputAsync(input);
        else if (key == Key.Enter) await AssignAsync(SelectedCameras());
    }
}
