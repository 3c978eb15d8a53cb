/*
 * Shares one live decode per camera and quality among every cell that shows it. The first
 * subscription starts a LibAvVideoDecoder on the connection's media URI, with the live buffering
 * of the configured playback mode (realtime while a viewer needs ultra-low latency); the decoder
 * reconnects by itself after a failure, and each outage counts as a restart. The decoder serves
 * the combined demand of the viewers (LivePresentationDemand). Its newest picture is written into
 * the stream's WriteableBitmap on the dispatcher, older pictures waiting there are dropped, and
 * then every viewer is told; telemetry and state are passed on the dispatcher too, audio straight
 * from the decoder. Disposing the last subscription stops the stream, and DisposeAsync stops all.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed class LiveStreamHub : IAsyncDisposable
{
    private readonly ServerConnection _connection;
    private readonly Dispatcher _dispatcher;
    private readonly object _gate = new();
    private readonly Dictionary<(int CameraId, StreamQuality Quality), SharedLiveStream> _streams = [];
    private LivePlaybackMode _mode = LivePlaybackMode.Balanced;
    private int _manualBufferMilliseconds;
    private bool _disposed;

    public LiveStreamHub(ServerConnection connection, Dispatcher dispatcher)
    {
        _connection = connection;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Applies to the streams already running as well as to later ones.
    /// </summary>
    public void ConfigurePlayback(string livePlaybackMode, int manualBufferMilliseconds)
    {
        SharedLiveStream[] running;
        lock (_gate)
        {
            _mode = LivePlaybackProfile.Parse(livePlaybackMode);
            _manualBufferMilliseconds = manualBufferMilliseconds;
            running = [.. _streams.Values];
        }
        foreach (var stream in running) stream.UpdatePresentationRate();
    }

    public LiveStreamSubscription Subscribe(int cameraId, StreamQuality quality, bool ultraLowLatency)
    {
        LiveStreamSubscription subscription;
        SharedLiveStream? started = null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_streams.TryGetValue((cameraId, quality), out var stream))
                _streams.Add((cameraId, quality), started = stream = new SharedLiveStream(this, cameraId, quality));
            subscription = new LiveStreamSubscription(this, stream, ultraLowLatency);
            stream.Viewers = [.. stream.Viewers, subscription];
            // Started under the lock, so a last unsubscription racing in always finds the decoder.
            started?.Start();
        }
        subscription.Stream.UpdatePresentationRate();
        return subscription;
    }

    internal void Unsubscribe(LiveStreamSubscription subscription)
    {
        var stream = subscription.Stream;
        bool last;
        lock (_gate)
        {
            stream.Viewers = [.. stream.Viewers.Where(viewer => !ReferenceEquals(viewer, subscription))];
            last = stream.Viewers.Length == 0;
            if (last && _streams.TryGetValue((stream.CameraId, stream.Quality), out var current) && ReferenceEquals(current, stream))
                _streams.Remove((stream.CameraId, stream.Quality));
        }
        if (last) _ = stream.StopAsync();
        else stream.UpdatePresentationRate();
    }

    public async ValueTask DisposeAsync()
    {
        SharedLiveStream[] streams;
        lock (_gate)
        {
            _disposed = true;
            streams = [.. _streams.Values];
            _streams.Clear();
        }
        await Task.WhenAll(streams.Select(stream => stream.StopAsync()));
    }

    internal sealed class SharedLiveStream
    {
        private readonly LiveStreamHub _hub;
        private LibAvVideoDecoder? _decoder;
        private DecodedVideoFrame? _pendingFrame;
        private int _renderQueued;
        private Task? _stopped;

        public SharedLiveStream(LiveStreamHub hub, int cameraId, StreamQuality quality)
        {
            _hub = hub;
            CameraId = cameraId;
            Quality = quality;
        }

        public int CameraId { get; }
        public StreamQuality Quality { get; }
        public WriteableBitmap? Bitmap { get; private set; }
        public VideoTelemetry Telemetry { get; private set; } = VideoTelemetry.Empty;
        public string State { get; private set; } = "starting";
        public string StateDetail { get; private set; } = "Подключение к медиасерверу…";
        public int RestartCount { get; private set; }
        /// <summary>
        /// Replaced as a whole under the hub's lock, so events iterate a stable array.
        /// </summary>
        public LiveStreamSubscription[] Viewers { get; set; } = [];

        public void Start()
        {
            var decoder = new LibAvVideoDecoder(CameraId, Quality, () => _hub._connection.BuildMediaUri(CameraId, Quality));
            decoder.FrameReady += OnFrame;
            decoder.AudioFrameReady += frame =>
            {
                foreach (var viewer in Viewers)
                    if (viewer.AudioEnabled) viewer.RaiseAudio(frame);
            };
            decoder.TelemetryChanged += telemetry => _hub._dispatcher.BeginInvoke(() =>
            {
                Telemetry = telemetry;
                foreach (var viewer in Viewers) viewer.RaiseTelemetry();
            });
            decoder.StateChanged += (state, detail) => _hub._dispatcher.BeginInvoke(() =>
            {
                if (state == "reconnecting" && State != "reconnecting") RestartCount++;
                State = state;
                StateDetail = detail;
                foreach (var viewer in Viewers) viewer.RaiseState();
            });
            lock (_hub._gate) _decoder = decoder;
        }

        /// <summary>
        /// Recomputes what the decoder serves from every viewer and the hub's playback mode.
        /// </summary>
        public void UpdatePresentationRate()
        {
            LibAvVideoDecoder? decoder;
            LivePlaybackMode mode;
            int manual;
            lock (_hub._gate)
            {
                decoder = _decoder;
                mode = _hub._mode;
                manual = _hub._manualBufferMilliseconds;
            }
            if (decoder is null) return;
            var demand = LivePresentationDemand.Combine(Viewers.Select(viewer => new LivePresentationDemand(
                viewer.PresentationEnabled, viewer.PresentationFramesPerSecond, viewer.PresentationWidth,
                viewer.PresentationHeight, viewer.AudioEnabled, viewer.UltraLowLatency)));
            decoder.ConfigureLiveBuffer(demand.UltraLowLatency ? LivePlaybackMode.Realtime : mode, manual);
            decoder.PresentationFramesPerSecond = demand.FramesPerSecond;
            decoder.SetPresentationSize(demand.Width, demand.Height);
            decoder.PresentationEnabled = demand.Enabled;
            decoder.AudioEnabled = demand.Audio;
        }

        private void OnFrame(DecodedVideoFrame frame)
        {
            // Only the newest picture waits for the dispatcher; one render is queued at a time.
            Interlocked.Exchange(ref _pendingFrame, frame)?.Dispose();
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                _hub._dispatcher.BeginInvoke(DispatcherPriority.Render, Render);
        }

        private void Render()
        {
            Volatile.Write(ref _renderQueued, 0);
            using var frame = Interlocked.Exchange(ref _pendingFrame, null);
            if (frame is null || Volatile.Read(ref _stopped) is not null) return;
            if (Bitmap is not { } bitmap || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
                Bitmap = bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
            foreach (var viewer in Viewers) viewer.RaiseFrame();
        }

        public Task StopAsync()
        {
            lock (_hub._gate)
            {
                if (_stopped is not null) return _stopped;
                var decoder = _decoder;
                _decoder = null;
                return _stopped = StopCoreAsync(decoder);
            }
        }

        private async Task StopCoreAsync(LibAvVideoDecoder? decoder)
        {
            if (decoder is not null) await decoder.DisposeAsync();
            Interlocked.Exchange(ref _pendingFrame, null)?.Dispose();
        }
    }
}
