/*
 * Shows a recorder's last health check: whether it answers and when it was checked, its error, its
 * disks (status, free space, temperature) and its channel inventory. Unknown readings (null) are
 * left out rather than shown as zero; a recorder without a health check says so.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class RecorderStatusWindow : Window
{
    /// <summary>
    /// The window is filled once, here. With health null, recorder and inventory are null too, so
    /// every disk and channel block collapses or lists nothing and only the state line shows.
    /// </summary>
    public RecorderStatusWindow(string title, string? subtitle, DeviceHealthDescriptor? health)
    {
        InitializeComponent();
        TitleText.Text = title;
        SubtitleText.Text = subtitle ?? string.Empty;
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;
        var recorder = health?.Recorder;
        // TrimEnd drops the trailing space when the model is empty, and it drops the whole "\n "
        // when vendor and model are both empty, so no blank line is added.
        StateText.Text = health is null
            ? "Нет данных о состоянии регистратора."
            : $"{(health.Online ? "В сети" : "Не в сети")} · проверено {health.CheckedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}" +
              (recorder is null ? string.Empty : $"\n{recorder.Vendor} {recorder.Model}".TrimEnd());
        // Health and recorder errors go one per line and blank ones are dropped; when neither is
        // present the joined text is empty and ShowText collapses the block.
        ShowText(ErrorText, string.Join("\n", new[] { health?.Error, recorder?.Error }.Where(error => !string.IsNullOrWhiteSpace(error))));
        ShowText(DisksTitle, recorder is null ? null : $"Диски: исправно {recorder.HealthyDiskCount} из {recorder.ReportedDiskCount}");
        DisksList.ItemsSource = recorder?.Disks.Select(DiskLine).ToArray();
        var inventory = recorder?.ChannelInventory;
        ShowText(ChannelsTitle, inventory is null ? null
            : $"Каналы: {inventory.Channels.Count} · проверено {inventory.CheckedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}" +
              (inventory.IsStale ? " (устарело)" : string.Empty));
        ShowText(ChannelsErrorText, inventory?.Error);
        ChannelsList.ItemsSource = inventory?.Channels.Select(ChannelLine).ToArray();
    }

    /// <summary>
    /// The text is cleared as well as hidden for null or whitespace, so the block never keeps an
    /// earlier value.
    /// </summary>
    private static void ShowText(System.Windows.Controls.TextBlock block, string? text)
    {
        block.Text = text ?? string.Empty;
        block.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Free space is shown only together with a known capacity, e.g. free 512_300_000_000 and
    /// capacity 2_000_000_000_000 give " · свободно 512.3 из 2000 ГБ"; the temperature is rounded
    /// to whole degrees, and the separators follow the current culture.
    /// </summary>
    private static string DiskLine(RecorderDiskDescriptor disk)
    {
        var line = $"{disk.Name}: {disk.Status}{(disk.Healthy ? string.Empty : " · неисправен")}";
        if (disk.CapacityBytes is { } capacity)
            line += disk.FreeBytes is { } free
                ? $" · свободно {Gigabytes(free)} из {Gigabytes(capacity)} ГБ"
                : $" · {Gigabytes(capacity)} ГБ";
        if (disk.TemperatureCelsius is { } temperature)
            line += $" · {temperature.ToString("0", CultureInfo.CurrentCulture)} °C";
        return line;
    }

    /// <summary>
    /// Decimal gigabytes (10^9 bytes) with at most one decimal: 1_500_000_000 gives "1.5" and
    /// 2_000_000_000 gives "2".
    /// </summary>
    private static string Gigabytes(long bytes) => (bytes / 1_000_000_000d).ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// An unknown online state (null) adds nothing, and only an explicit Enabled == false marks the
    /// channel as disabled.
    /// </summary>
    private static string ChannelLine(RecorderChannelDescriptor channel)
    {
        var state = channel.Online switch
        {
            true => " · в сети",
            false => " · нет сигнала",
            null => string.Empty
        };
        var disabled = channel.Enabled == false ? " · отключён" : string.Empty;
        return $"{channel.Number}. {channel.Name} ({channel.Kind}){state}{disabled}";
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
