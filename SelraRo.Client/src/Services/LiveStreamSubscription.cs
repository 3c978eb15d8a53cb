/*
 * Gives one viewer a handle onto a shared live stream, passing through the stream's bitmap,
 * telemetry and state. It also holds this viewer's own presentation size, frame rate, visibility
 * and audio flags. Each setter swaps its value atomically and calls the shared stream's
 * UpdatePresentationRate only when the value actually changed. The stream fires this viewer's
 * events through the internal Raise methods. Disposal detaches from the hub once and drops every
 * handler.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed class LiveStreamSubscription : IAsyncDisposable
{
    /// <summary>
    /// Cleared by an atomic exchange on dispose, so Unsubscribe runs at most once even if
    /// DisposeAsync is called twice or concurrently.
    /// </summary>
    private LiveStreamHub? _owner;
    /// <summary>
    /// The flags are stored as ints so Interlocked.Exchange and Volatile.Read can be used: 1 means
    /// on and 0 means off.
    /// </summary>
    private int _audioEnabled;
    private int _presentationWidth;
    private int _presentationHeight;
    // A hidden thumbnail can retain its subscription, but updates 30 invisible bitmaps per
    // second. Keep its final bounded frame and restore 30 fps on the next visibility/size event.
    private int _presentationFramesPerSecond = 30;
    private int _presentationEnabled = 1;
    /// <summary>
    /// Completes with true on the first visible bitmap, or with false on dispose. The asynchronous
    /// continuations keep awaiting code off the thread that raises frames.
    /// </summary>
    private readonly TaskCompletionSource<bool> _firstFrame =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal LiveStreamSubscription(LiveStreamHub owner, LiveStreamHub.SharedLiveStream stream, bool ultraLowLatency)
    {
        _owner = owner;
        Stream = stream;
        UltraLowLatency = ultraLowLatency;
    }

    internal LiveStreamHub.SharedLiveStream Stream { get; }
    public int CameraId => Stream.CameraId;
    public StreamQuality Quality => Stream.Quality;
    public WriteableBitmap? Bitmap => Stream.Bitmap;
    public VideoTelemetry Telemetry => Stream.Telemetry;
    public string State => Stream.State;
    public string StateDetail => Stream.StateDetail;
    public int RestartCount => Stream.RestartCount;
    public bool UltraLowLatency { get; }
    internal int PresentationWidth => Volatile.Read(ref _presentationWidth);
    internal int PresentationHeight => Volatile.Read(ref _presentationHeight);
    public int PresentationFramesPerSecond
    {
        get => Volatile.Read(ref _presentationFramesPerSecond);
        set
        {
            // Values are clamped to 1..30, so 0 becomes 1 and 60 becomes 30.
            var clamped = Math.Clamp(value, 1, 30);
            if (Interlocked.Exchange(ref _presentationFramesPerSecond, clamped) != clamped)
            {
                Stream.UpdatePresentationRate();
            }
        }
    }
    public bool PresentationEnabled
    {
        get => Volatile.Read(ref _presentationEnabled) != 0;
        set
        {
            var enabled = value ? 1 : 0;
            if (Interlocked.Exchange(ref _presentationEnabled, enabled) != enabled)
            {
                Stream.UpdatePresentationRate();
            }
        }
    }

    public bool AudioEnabled
    {
        get => Volatile.Read(ref _audioEnabled) != 0;
        set
        {
            var enabled = value ? 1 : 0;
            if (Interlocked.Exchange(ref _audioEnabled, enabled) != enabled)
            {
                Stream.UpdatePresentationRate();
            }
        }
    }

    public void SetPresentationSize(int width, int height)
    {
        // Negative sizes are stored as 0.
        var normalizedWidth = Math.Max(0, width);
        var normalizedHeight = Math.Max(0, height);
        // Both exchanges run before the test, so width and height are always stored. Writing `a ||
        // b` in one expression would skip storing the height whenever the width changed.
        var widthChanged = Interlocked.Exchange(ref _presentationWidth, normalizedWidth) != normalizedWidth;
        var heightChanged = Interlocked.Exchange(ref _presentationHeight, normalizedHeight) != normalizedHeight;
        if (widthChanged || heightChanged)
        {
            Stream.UpdatePresentationRate();
        }
    }

    public event Action<LiveStreamSubscription>? FrameUpdated;
    public event Action<LiveStreamSubscription>? TelemetryUpdated;
    public event Action<LiveStreamSubscription>? StateUpdated;
    public event Action<LiveStreamSubscription, DecodedAudioFrame>? AudioFrameReady;

    internal void RaiseFrame()
    {
        // A frame that arrives while presentation is off does not complete the first-frame wait.
        if (Bitmap is not null && PresentationEnabled)
        {
            _firstFrame.TrySetResult(true);
        }
        if (PresentationEnabled)
        {
            FrameUpdated?.Invoke(this);
        }
    }

    /// <summary>
    /// Wait for the first presentation bitmap without polling. A timeout returns false so
    /// recorder export still owns preflight failure instead of entering mux/upload.
    /// </summary>
    public async Task<bool> WaitForFirstFrameAsync(TimeSpan timeout, CancellationToken token)
    {
        // Returns at once when a bitmap already exists, without touching the completion source.
        if (Bitmap is not null)
        {
            return true;
        }
        try
        {
            // Cancellation still throws from WaitAsync. Only a timeout is turned into false.
            return await _firstFrame.Task.WaitAsync(timeout, token);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    internal void RaiseTelemetry() => TelemetryUpdated?.Invoke(this);
    internal void RaiseState() => StateUpdated?.Invoke(this);
    internal void RaiseAudio(DecodedAudioFrame frame) => AudioFrameReady?.Invoke(this, frame);

    public ValueTask DisposeAsync()
    {
        // Wakes any pending WaitForFirstFrameAsync caller with false before detaching.
        _firstFrame.TrySetResult(false);
        Interlocked.Exchange(ref _owner, null)?.Unsubscribe(this);
        FrameUpdated = null;
        TelemetryUpdated = null;
        StateUpdated = null;
        AudioFrameReady = null;
        return ValueTask.CompletedTask;
    }
}
