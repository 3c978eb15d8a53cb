/*
 * Builds the modal dialogs and the cell context menu that turn user input into wall operations.
 * Most dialog methods run inside RunAsync. Each fills a HardwareWallForm with fields and sets
 * OnSubmit to a callback that reads the fields and sends one operation through ChangeCoreAsync or
 * ReadAsync. The callbacks call these directly rather than CommandAsync, because the surrounding
 * RunAsync still holds busy while the form is shown. Cell geometry travels as [left, top, right,
 * bottom] in units of 0 to 8192 per screen side, which RectFields converts to and from
 * percentages.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelraRo.Client.Models;
using WinMediaBrush = System.Windows.Media.Brush;

namespace SelraRo.Client.Controls;

public partial class HardwareWallWorkspace
{
    /// <summary>
    /// Every dialog is created through this helper, so each one is owned by the window that
    /// contains this control.
    /// </summary>
    private HardwareWallForm Form(string title, string description, string action = "Применить")
        => new(Window.GetWindow(this), title, description, action);

    /// <summary>
    /// The toolbar button opens the menu with only the background picture and image settings
    /// entries.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e) => OpenMenu((FrameworkElement)sender, backgroundOnly: true);

    /// <summary>
    /// A fresh menu is built on every call, so enabled and checked states reflect the selection at
    /// that moment; backgroundOnly chooses between the screen-wide entries and the per-cell
    /// entries.
    /// </summary>
    private void OpenMenu(FrameworkElement target, bool backgroundOnly = false)
    {
        var menu = new ContextMenu { Style = (Style)FindResource("WallContextMenu") };
        // mutable also needs edit permission, while modifiable only needs the screen to be neither
        // event-protected nor locked; cell geometry uses the first and every other entry uses the
        // second.
        var mutable = CanEdit && !Protected && !Locked;
        var modifiable = !Protected && !Locked;
        if (backgroundOnly)
        {
            Add("Фоновое изображение…", BackgroundAsync, modifiable);
            Add("Настройки изображения…", ImageAsync, modifiable);
        }
        else
        {
            // Stream choice applies only to a cell whose source is enabled and relayed through the
            // server. The check marks follow Quality, so at most one of the two entries is
            // checked.
            var relay = modifiable && ReadBool(Cell?["source"], "enabled") && ReadBool(Cell?["source"], "relay");
            Add("Основной поток", () => ChangeQualityAsync("main"), relay, true,
                relay && Quality == "main");
            Add("Дополнительный поток", () => ChangeQualityAsync("sub"), relay, true,
                relay && Quality == "sub");
            menu.Items.Add(new Separator { Style = (Style)FindResource("WallMenuSeparator") });
            Add("Настройки ячейки…", () => GeometryAsync(false), mutable);
            Add("Очистить экран", ConfirmClearAsync, modifiable);
        }

        // Attaching the menu to the target and opening it in code lets both a left-click button
        // and a right-clicked cell show it placed at that element.
        target.ContextMenu = menu;
        menu.PlacementTarget = target;
        menu.IsOpen = true;

        void Add(string name, Func<Task> action, bool enabled = true,
            bool checkable = false, bool selected = false)
        {
            var item = new MenuItem
            {
                Header = name,
                IsEnabled = enabled,
                IsCheckable = checkable,
                IsChecked = selected,
                Style = (Style)FindResource("WallMenuItem")
            };
            // Every action passed in wraps its work in RunAsync, which reports errors in the
            // status line, so this handler needs no try block of its own.
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
    }

    private Task ConfirmClearAsync() => RunAsync(async () =>
    {
        var form = Form("Очистить экран", $"Убрать все источники с «{ReadString(Screen, "label")}»?", "Очистить");
        // Only the selected screen is cleared; its label is shown in the question so the user sees
        // which one.
        form.OnSubmit = () => ChangeCoreAsync("clear-screen", new { Composite = composite });
        form.ShowDialog();
        await Task.CompletedTask;
    });

    private async void ClearWall_Click(object sender, RoutedEventArgs e)
        => await RunAsync(async () =>
        {
            var form = Form(
                "Очистить видеостену",
                "Убрать камеры и HDMI со всех размещённых экранов? " +
                "Сетки сохранятся. Заблокированные экраны и экраны активных " +
                "тревог останутся без изменений.",
                "Очистить");
            // Unlike clear-screen, no screen or window is sent.
            form.OnSubmit = () => ChangeCoreAsync("clear-wall", new { });
            form.ShowDialog();
            await Task.CompletedTask;
        });

    private Task GridDialogAsync() => RunAsync(async () =>
    {
        var form = Form("Сетка экрана", "Источники сохраняются в доступных ячейках новой сетки.");
        // Rows and columns both start at 2 and are bounded to 1–8 by HardwareWallForm.Integer when
        // the form is submitted.
        var rows = form.Number("Строки", 2);
        var columns = form.Number("Столбцы", 2);
        form.OnSubmit = () => ChangeCoreAsync("grid", new
        {
            Composite = composite,
            Rows = HardwareWallForm.Integer(rows, 1, 8),
            Columns = HardwareWallForm.Integer(columns, 1, 8)
        });
        form.ShowDialog();
        await Task.CompletedTask;
    });

    // Возвращает функцию чтения геометрии из полей диалога.
    private static Func<int[]> RectFields(HardwareWallForm form, int[] initial)
    {
        // Fields show percentages: a stored value v becomes v × 100 / 8192, and width and height
        // are the far edge minus the near edge. For [2048, 2048, 6144, 6144] the form shows left
        // 25, top 25, width 50 and height 50.
        var leftField = form.Number("Слева, %", initial[0] * 100.0 / 8192);
        var topField = form.Number("Сверху, %", initial[1] * 100.0 / 8192);
        var widthField = form.Number("Ширина, %", (initial[2] - initial[0]) * 100.0 / 8192);
        var heightField = form.Number("Высота, %", (initial[3] - initial[1]) * 100.0 / 8192);
        // The returned function runs at submit time, so range and overflow errors surface then,
        // not when the dialog opens.
        return () =>
        {
            var left = HardwareWallForm.Decimal(leftField, 0, 99.9);
            var top = HardwareWallForm.Decimal(topField, 0, 99.9);
            var width = HardwareWallForm.Decimal(widthField, .1, 100);
            var height = HardwareWallForm.Decimal(heightField, .1, 100);
            // The 0.01 slack lets sums that land a hair over 100 through floating point pass,
            // while larger overruns throw.
            if (left + width > 100.01 || top + height > 100.01)
                throw new InvalidOperationException("Ячейка выходит за границы экрана.");
            // Percent × 81.92 maps back to 0–8192: left 25 with width 50 gives 2048 and 6144.
            // Right and bottom are capped at 8192 because the slack above can push them one unit
            // past, for example 100.01 × 81.92 rounds to 8193.
            return [
                (int)Math.Round(left * 81.92),
                (int)Math.Round(top * 81.92),
                Math.Min(8192, (int)Math.Round((left + width) * 81.92)),
                Math.Min(8192, (int)Math.Round((top + height) * 81.92))
            ];
        };
    }

    private Task GeometryAsync(bool add) => RunAsync(async () =>
    {
        var form = Form(add ? "Добавить ячейку" : "Положение ячейки", ReadString(Screen, "label"));
        // Adding starts from a centred half-size cell. Editing reads the selected cell's current
        // rect, which must hold four integers for RectFields to index.
        var rect = RectFields(form, add
            ? [2048, 2048, 6144, 6144]
            : [.. Items(Cell?["rect"]).Select(n => n.GetValue<int>())]);
        var order = form.Select("Порядок", ["Без изменения", "Поверх остальных", "Под остальными"]);
        // The order index picks keep, front or back in the same order as the labels; both
        // operations take the same arguments, with Window set to the selected cell.
        form.OnSubmit = () => ChangeCoreAsync(add ? "window/add" : "window/edit", new
        {
            Composite = composite,
            Window = window,
            Rect = rect(),
            ZOrder = new[] { "keep", "front", "back" }[order.SelectedIndex]
        });
        form.ShowDialog();
        await Task.CompletedTask;
    });

    private Task OverlayAsync() => RunAsync(async () =>
    {
        // The first camera selected in the camera tree is used; without one the form is not opened
        // and the message goes to the status line through RunAsync.
        var camera = SelectedCameras().FirstOrDefault()
            ?? throw new InvalidOperationException("Выберите камеру в штатном дереве справа.");
        var form = Form("Всплывающее видео", $"{camera.Name} → {ReadString(Screen, "label")}. Текущая раскладка сохраняется под видео.", "Показать");
        // The first choice has an empty Id, which fails int.TryParse on submit and so sends
        // HdmiChannel as null; the other choices carry an input's channel.
        var source = new[] { new Choice("", "Без подложки") }
            .Concat(Items(state["inputs"]).Select(input =>
                new Choice(ReadString(input, "channel"), ReadString(input, "name"))))
            .ToArray();
        var hdmi = form.Select("Подложка", source);
        var borderThickness = form.Number("Толщина рамки, % экрана", 1.56);
        var rect = RectFields(form, [2048, 2048, 6144, 6144]);
        // Border thickness is converted like rect coordinates: the default 1.56 percent gives
        // round(127.8) = 128 units, and the result is never below 1.
        form.OnSubmit = () => ChangeCoreAsync("overlay/open", new
        {
            Composite = composite,
            Channel = camera.Id,
            Quality,
            Rect = rect(),
            HdmiChannel = int.TryParse(((Choice)hdmi.SelectedItem!).Id, out var channel)
                ? channel : (int?)null,
            Border = Math.Max(1,
                (int)Math.Round(HardwareWallForm.Decimal(borderThickness, .02, 12.5) * 81.92))
        });
        form.ShowDialog();
        await Task.CompletedTask;
    });

    private Task BackgroundAsync() => RunAsync(async () =>
    {
        // Picture names come from the decoder's decoration data, which is read before the form
        // opens.
        var decoration = await ReadAsync("decoration");
        var form = Form("Фоновое изображение", "Изображения из памяти декодера.");
        var picture = form.Select("Название изображения", Items(decoration["pictures"])
            .Select(p => p.ToString()));
        var allScreens = form.Check("На всех экранах", false);
        var enabled = form.Check("Показывать фон", true);
        form.OnSubmit = async () =>
        {
            // An empty picture is accepted only when the background is being switched off.
            if (enabled.IsChecked == true && picture.SelectedItem is null)
                throw new InvalidOperationException("Выберите изображение.");
            await ChangeCoreAsync("background", new
            {
                Composite = allScreens.IsChecked == true ? null : composite,
                Picture = picture.SelectedItem?.ToString() ?? "",
                Enabled = enabled.IsChecked == true
            });
        };
        form.ShowDialog();
    });

    private Task AlarmAsync() => RunAsync(async () =>
    {
        var form = Form("Текст тревоги", $"Сообщение появится только на «{ReadString(Screen, "label")}».", "Показать");
        var message = form.Text("Сообщение", "", multiline: true);
        // The message goes to the selected screen only and is sent as typed, including line
        // breaks.
        form.OnSubmit = () => ChangeCoreAsync("alarm/show", new
        {
            Composite = composite,
            message.Text
        });
        form.ShowDialog();
        await Task.CompletedTask;
    });

    /// <summary>Служебное переименование и блокировка экрана.</summary>
    private Task ScreenAsync() => RunAsync(async () =>
    {
        // Renames the selected screen and sets or clears its lock in one operation; the lock box
        // starts from the current Locked value.
        var form = Form("Экран", "Блокировка защищает экран от ручных изменений и смены раскладок.");
        var name = form.Text("Название", ReadString(Screen, "label"));
        var locked = form.Check("Заблокировать", Locked);
        form.OnSubmit = () => ChangeCoreAsync("screen", new
        {
            Composite = composite,
            name.Text,
            Locked = locked.IsChecked == true
        });
        form.ShowDialog();
        await Task.CompletedTask;
    });
    private Task ImageAsync() => RunAsync(async () =>
    {
        // Current picture settings for the selected cell are fetched first; any value missing from
        // the reply starts at 50.
        var settings = await ReadAsync("image/read", new { Composite = composite, Window = window });
        // Cells are shown one-based, so window 0 appears as cell 1.
        var form = Form("Изображение", $"{ReadString(Screen, "label")} · Ячейка {window + 1}", "Применить");
        var brightness = form.Number("Яркость", ReadInt(settings, "Brightness", 50));
        var contrast = form.Number("Контраст", ReadInt(settings, "Contrast", 50));
        var saturation = form.Number("Насыщенность", ReadInt(settings, "Saturation", 50));
        // Each value is bounded to 0–100 on submit.
        form.OnSubmit = () => ChangeCoreAsync("image", new
        {
            Composite = composite,
            Window = window,
            Brightness = HardwareWallForm.Integer(brightness, 0, 100),
            Contrast = HardwareWallForm.Integer(contrast, 0, 100),
            Saturation = HardwareWallForm.Integer(saturation, 0, 100)
        });
        form.ShowDialog();
    });
    private Task PreviewAsync() => RunAsync(async () =>
    {
        // Only a cell whose source has a numeric channel can be previewed; otherwise the method
        // returns without opening a form.
        if (!int.TryParse(ReadString(Cell?["source"], "channel"), out var channel)) return;
        using var memory = new MemoryStream(await api!.PreviewAsync(WallId, channel, lifetime!.Token));
        var image = new System.Windows.Media.Imaging.BitmapImage();
        // OnLoad decodes the whole picture during EndInit, so disposing the memory stream at the
        // end of this block leaves the bitmap usable, and Freeze makes it immutable.
        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = memory; image.EndInit(); image.Freeze();
        var form = Form("Живой кадр", $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} · Через серверный релей");
        form.Width = 860;
        form.ReadOnly();
        form.Add(new Image { Source = image, MaxHeight = 540 });
        form.ShowDialog();
    });

    private Task EventsAsync() => RunAsync(async () =>
    {
        var events = await ReadAsync("events");
        var form = Form("Активные события", "Экраны события защищены до его снятия через API или конфигуратор.",
            "Применить");
        form.ReadOnly();
        var active = Items(events).ToArray();
        // Each event shows its eventId, or its id when eventId is absent, followed by its actions
        // as kind / screen pairs joined by dots.
        if (active.Length == 0) form.Add(new TextBlock { Text = "Активных событий нет." });
        foreach (var activeEvent in active)
            form.Add(new TextBlock
            {
                Text = $"{ReadString(activeEvent, "eventId", ReadString(activeEvent, "id"))}\n" +
                    string.Join(" · ", Items(activeEvent["actions"]).Select(a =>
                        $"{ReadString(a, "kind")} / {ReadString(a, "screen")}")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6)
            });
        form.ShowDialog();
    });

    /// <summary>Управление серверными шаблонами периодического показа.</summary>
    private Task ToursAsync() => RunAsync(async () =>
    {
        // The panel stays open for the whole dialog. refreshAsync reloads tour definitions and
        // playback status into the list and status text. Each button runs its server call,
        // refreshes the panel, then clears revision and reloads the wall so the diagram redraws.
        // These calls go straight to ReadAsync and RefreshAsync because this method's RunAsync is
        // still busy while the form is open.
        var form = Form("Последовательные показы",
            "Выберите показ или создайте новый из выделенных в дереве камер либо сохранённых видов.",
            "Применить");
        form.ReadOnly();
        var list = new ListBox { Height = 220 };
        form.Field("Показы", list);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        form.Add(status);
        JsonNode data = new JsonObject();
        var buttons = new WrapPanel();
        form.Add(buttons);
        async Task refreshAsync()
        {
            data = await ReadAsync("tours");
            list.ItemsSource = Items(data["definitions"]).Select(d => new Choice(ReadString(d, "id"), ReadString(d, "name"))).ToArray();
            // An empty active id means stopped; otherwise the text shows paused or running, a
            // one-based position (server position 0 shows as 1), and any error on a second line.
            status.Text = ReadString(data, "active") == "" ? "Показ остановлен"
                : $"{(ReadBool(data, "paused") ? "Пауза" : "Выполняется")} · Позиция {ReadInt(data, "position") + 1}" +
                    (ReadString(data, "error") == "" ? "" : $"\n{ReadString(data, "error")}");
        }
        // Throws when nothing is selected; the button wrapper catches this and shows the message
        // in the status text.
        string selected() => (list.SelectedItem as Choice)?.Id ?? throw new InvalidOperationException("Выберите показ.");
        void action(string label, Func<Task> run, bool enabled = true)
        {
            var button = form.Button(label, async () =>
            {
                // Disabling the whole button panel stops a second click from starting another call
                // before this one ends.
                buttons.IsEnabled = false;
                try
                {
                    await run();
                    await refreshAsync();
                    // Clearing revision makes AcceptState redraw even when the server reports the
                    // same revision.
                    revision = null;
                    await RefreshAsync();
                }
                catch (Exception error)
                {
                    // Errors stay in this dialog's status text instead of the workspace status
                    // line.
                    status.Text = error.Message;
                }
                finally
                {
                    buttons.IsEnabled = true;
                }
            });
            button.IsEnabled = enabled;
            button.Margin = new Thickness(0, 3, 6, 3);
            buttons.Children.Add(button);
        }
        async Task startAsync() => await ReadAsync("tours/start", new { Id = selected() });
        async Task deleteAsync() => await ReadAsync("tours/delete", new { Id = selected() });
        action("Запустить", startAsync);
        action("Пауза", () => ReadAsync("tours/pause"));
        action("Продолжить", () => ReadAsync("tours/resume"));
        action("Остановить", () => ReadAsync("tours/stop"));
        action("Создать…", () => EditTourAsync(null), CanEdit);
        // The selected definition is looked up in the last loaded data; Single throws unless
        // exactly one entry has that id, and the message lands in the status text.
        action("Изменить…", () => EditTourAsync(Items(data["definitions"]).Single(
            d => ReadString(d, "id") == selected())), CanEdit);
        action("Удалить", deleteAsync, CanEdit);
        await refreshAsync();
        form.ShowDialog();
    });

    /// <summary>
    /// Handles both creating (original null) and editing. The Read helpers accept null, so for a
    /// new tour every field starts empty or at its default.
    /// </summary>
    private async Task EditTourAsync(JsonNode? original)
    {
        var form = Form(original is null ? "Новый показ" : "Редактирование показа",
            "Камеры берутся из выделения штатного дерева. Для показа видов выберите несколько строк ниже.");
        var name = form.Text("Название", ReadString(original, "name"));
        // The second entry is preselected only for an existing tour whose kind is scenes.
        var kind = form.Select("Содержимое",
            ["Камеры в выбранной ячейке", "Сохранённые виды"], ReadString(original, "kind") == "scenes" ? 1 : 0);
        var interval = form.Number("Интервал, секунд", ReadInt(original, "intervalSeconds", 15));
        var scenes = new ListBox { ItemsSource = SceneChoices, SelectionMode = SelectionMode.Multiple, Height = 160 };
        form.Field("Виды", scenes);
        // Scenes stored in the tour are reselected by id; ids no longer present in SceneChoices
        // are dropped.
        var selected = Items(original?["scenes"]).Select(s => s.ToString()).ToHashSet();
        foreach (var scene in SceneChoices.Where(s => selected.Contains(s.Id))) scenes.SelectedItems.Add(scene);
        // Camera ids are taken from the tree selection as it is when the form opens.
        var cameras = SelectedCameras().Select(c => c.Id).ToArray();
        // For an edit the box starts checked, so the stored channels are sent again. For a new
        // tour it is hidden and unchecked, so the captured selection is used.
        var keep = form.Check("Сохранить прежний список камер", original is not null);
        keep.Visibility = original is null ? Visibility.Collapsed : Visibility.Visible;
        var start = form.Text("Начало (дата и время, необязательно)", ReadString(original, "startAt"));
        var end = form.Text("Окончание (дата и время, необязательно)", ReadString(original, "endAt"));
        // An empty Id marks a new tour. Composite and window come from the stored tour, else from
        // the current selection. The interval is bounded to 5–3600 seconds and starts at 15. Start
        // and end are parsed by TextAt when the form is submitted.
        form.OnSubmit = async () => await ReadAsync("tours/save", new
        {
            Id = ReadString(original, "id"),
            Name = name.Text,
            Kind = kind.SelectedIndex == 0 ? "channels" : "scenes",
            Composite = ReadString(original, "composite", composite),
            Window = ReadInt(original, "window", window),
            Channels = keep.IsChecked == true
                ? Items(original?["channels"]).Select(n => n.GetValue<int>()).ToArray() : cameras,
            Scenes = scenes.SelectedItems.Cast<Choice>().Select(s => s.Id).ToArray(),
            Quality, IntervalSeconds = HardwareWallForm.Integer(interval, 5, 3600),
            StartAt = TextAt(start), EndAt = TextAt(end)
        });
        form.ShowDialog();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Blank text yields null. Other text is parsed with DateTimeOffset.TryParse under the current
    /// culture, and text that does not parse throws.
    /// </summary>
    internal static DateTimeOffset? TextAt(TextBox box)
        => string.IsNullOrWhiteSpace(box.Text) ? null
            : DateTimeOffset.TryParse(box.Text, out var value) ? value
            : throw new InvalidOperationException("Некорректная дата и время.");
}
