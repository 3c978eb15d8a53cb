/*
 * Plays a camera's recorded video from an event time and closes itself when the connection drops
 * or a new configuration withdraws archive access. Every start bumps a generation counter,
 * disposes the previous decoder, fetches the archive timeline and opens a decoder on the segment
 * covering the cursor. Decoder callbacks are marshalled to the dispatcher and ignored once their
 * decoder is no longer current.
 */
using SelraRo.Client.Services;
using SelraRo.Contracts;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelraRo.Client;

/// <summary>
/// Воспроизведение фрагмента архива камеры вокруг момента события.
/// </summary>
public partial class EventArchivePreviewWindow : Window
{
    /// <summary>
    /// The timeline is requested from one second before the cursor; playback starts at the cursor
    /// and lasts at most two minutes.
    /// </summary>
    private static readonly TimeSpan BeforeEvent = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AfterEvent = TimeSpan.FromMinutes(2);

    private readonly ServerConnection _connection;
    private readonly CameraDescriptor _camera;
    private readonly DateTimeOffset _eventUtc;
    private readonly string _source;
    /// <summary>
    /// Cancelled once closing begins, aborting a pending timeline request and the first-frame
    /// watchdog.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private LibAvVideoDecoder? _decoder;
    private DateTimeOffset _cursor;
    private bool _playing;
    private bool _closing;
    private bool _allowClose;
    /// <summary>
    /// Incremented per start and on close; a start that finds another value after an await has been
    /// superseded and leaves the UI alone.
    /// </summary>
    private int _generation;

    public EventArchivePreviewWindow(ServerConnection connection, CameraDescriptor camera,
        DateTimeOffset atUtc, string source)
    {
        _connection = connection;
        _camera = camera;
        _eventUtc = _cursor = atUtc.ToUniversalTime();
        _source = source;
        InitializeComponent();
        CameraTitle.Text = camera.Name;
        EventTime.Text = $"Событие: {_eventUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss} · " +
            (source == "server_archive" ? "Архив сервера" : "Архив устройства");
        SetCursor(_cursor);
    }

    private void SetCursor(DateTimeOffset at)
    {
        _cursor = at;
        CurrentTime.Text = at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    }

    /// <summary>
    /// Access needs an open connection, access control support, and the camera still listed in the
    /// latest configuration with archive viewing allowed; no configuration means no access.
    /// </summary>
    private bool HasPermission() => _connection.IsConnected && _connection.CanUseAccessControl &&
        (_connection.LatestConfiguration?.Cameras.Any(c => c.Id == _camera.Id && c.CanViewArchive) ?? false);

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _connection.ConfigurationReceived += ConfigurationChanged;
        _connection.Disconnected += ConnectionClosed;
        await StartAsync();
    }

    /// <summary>
    /// Connection events are handled on the dispatcher because the check and Close touch the
    /// window.
    /// </summary>
    private void ConfigurationChanged(ConfigurationSnapshotMessage _) => Dispatcher.BeginInvoke(() =>
    {
        if (!_closing && !HasPermission()) Close();
    });

    private void ConnectionClosed(Exception? _) => Dispatcher.BeginInvoke(() =>
    {
        if (!_closing) Close();
    });

    private async Task StartAsync()
    {
        var generation = ++_generation;
        PlayButton.IsEnabled = EventButton.IsEnabled = false;
        Loading.Visibility = Visibility.Visible;
        Message.Visibility = Visibility.Collapsed;
        Video.Source = null;
        // Disposed before the new request; the old decoder's callbacks already have no effect
        // because _decoder no longer refers to it.
        await StopAsync();
        try
        {
            if (_closing || generation != _generation) return;
            if (!HasPermission()) throw new UnauthorizedAccessException("Нет доступа к архиву камеры события");
            // Captured before the await, so the stream start and the position offsets agree even
            // if the cursor changes meanwhile.
            var at = _cursor;
            var timeline = await _connection.GetArchiveTimelineAsync(
                _camera.Id, at - BeforeEvent, at + AfterEvent, _source, _lifetime.Token);
            // Окно могли закрыть или воспроизведение могли перезапустить, пока архив отвечал;
            // открывать устаревший фрагмент нельзя.
            if (_closing || generation != _generation) return;
            if (!HasPermission()) throw new UnauthorizedAccessException("Доступ к архиву отозван");
            // A gap at the cursor fails instead of skipping to later footage; the segment also
            // caps the end, so cursor 10:00:00 with a segment ending 10:01:30 plays to 10:01:30,
            // not 10:02:00.
            var segment = timeline.Segments.FirstOrDefault(s => at >= s.StartUtc && at < s.EndUtc)
                ?? throw new InvalidOperationException(
                    "На времени события запись отсутствует в выбранном источнике архива");
            // Фрагмент не заходит за фактический конец записи.
            var end = segment.EndUtc < at + AfterEvent ? segment.EndUtc : at + AfterEvent;
            var decoder = new LibAvVideoDecoder(
                _camera.Id, StreamQuality.Main,
                _connection.BuildArchiveStreamUri(_camera.Id, at, end, 1.0, 1, _source),
                false, false, 1.0, true, 1, false, false, false, null, null, null);
            // From here every handler's identity check passes only for this decoder; a later start
            // or stop turns them into no-ops.
            _decoder = decoder;
            _playing = true;
            PlayButton.Content = "Пауза";
            decoder.FrameReady += frame =>
            {
                BitmapSource bitmap;
                try
                {
                    // Copied into a frozen bitmap on the callback's thread so the UI thread may
                    // use it; the frame is disposed even if the copy throws.
                    bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                        PixelFormats.Bgra32, null, frame.Pixels, frame.Stride);
                    bitmap.Freeze();
                }
                finally
                {
                    frame.Dispose();
                }
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(_decoder, decoder) || _closing) return;
                    Video.Source = bitmap;
                    Loading.Visibility = Visibility.Collapsed;
                });
            };
            decoder.PositionChanged += position => Dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(_decoder, decoder) || _closing) return;
                SetCursor(at + position);
            });
            decoder.PlaybackEnded += () => Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_decoder, decoder)) EndPlayback("Фрагмент завершён");
            });
            decoder.PlaybackFailed += _ => Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_decoder, decoder))
                    EndPlayback("Не удалось получить видео. Можно повторить воспроизведение.");
            });
            _ = WatchFirstFrameAsync(decoder);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure, such as missing permission or recording, becomes the on-screen
            // message, but only for the start that is still current.
            if (!_closing && generation == _generation) EndPlayback(exception.Message);
        }
        finally
        {
            if (!_closing && generation == _generation)
                PlayButton.IsEnabled = EventButton.IsEnabled = true;
        }
    }

    private async Task WatchFirstFrameAsync(LibAvVideoDecoder decoder)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), _lifetime.Token);
            // After twenty seconds without the window closing, a still-current decoder that has
            // produced no image is reported as failed and disposed.
            if (ReferenceEquals(_decoder, decoder) && Video.Source is null)
            {
                EndPlayback("Источник не передал видео за 20 секунд. Можно повторить воспроизведение.");
                await StopAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void EndPlayback(string text)
    {
        _playing = false;
        PlayButton.Content = "Воспроизвести";
        Loading.Visibility = Visibility.Collapsed;
        Message.Text = text;
        Message.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears _decoder before awaiting disposal so callbacks arriving meanwhile fail their identity
    /// check; disposal errors are ignored.
    /// </summary>
    private async Task StopAsync()
    {
        var old = _decoder;
        _decoder = null;
        if (old is not null)
        {
            try { await old.DisposeAsync(); } catch { }
        }
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Restarting opens a new stream at the last shown position; pausing disposes the decoder
        // but keeps the cursor.
        if (!_playing)
        {
            await StartAsync();
            return;
        }
        _playing = false;
        PlayButton.Content = "Воспроизвести";
        Loading.Visibility = Visibility.Collapsed;
        await StopAsync();
    }

    private async void Event_Click(object sender, RoutedEventArgs e)
    {
        SetCursor(_eventUtc);
        await StartAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;
        // The first close is cancelled so the decoder can be disposed asynchronously with the
        // window disabled; bumping the generation and cancelling the token halt any start still
        // running.
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        _generation++;
        _lifetime.Cancel();
        IsEnabled = false;
        _connection.ConfigurationReceived -= ConfigurationChanged;
        _connection.Disconnected -= ConnectionClosed;
        await StopAsync();
        _lifetime.Dispose();
        _allowClose = true;
        // Deferred because the await may complete synchronously, leaving this still inside the
        // Closing event; _allowClose now lets that close through.
        Dispatcher.BeginInvoke(() => Close());
    }
}
