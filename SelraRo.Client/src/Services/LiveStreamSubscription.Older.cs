/*
 * LiveStreamSubscription is one consumer's handle on a stream shared through LiveStreamHub. It
 * forwards the stream's read-only state, keeps per-consumer presentation settings, and relays the
 * frame, telemetry, state and audio events that internal Raise methods fire. Each setting calls
 * Stream.UpdatePresentationRate only when its value actually changes. PcmAudioOutput plays 16-bit
 * PCM frames through an NAudio WaveOutEvent fed by a BufferedWaveProvider, after running them
 * through a dynamics processor. It accepts audio only for the currently selected route, rebuilds
 * the device when the format changes, and waits five seconds before retrying after a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelraRo.Contracts;
using NAudio.Wave;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace SelraRo.Client.Services;

public sealed class LiveStreamSubscription : IAsyncDisposable
{
    /// <summary>
    /// Cleared atomically on dispose, so Unsubscribe runs at most once even if DisposeAsync is
    /// called repeatedly.
    /// </summary>
    private LiveStreamHub? _owner;
    /// <summary>
    /// Flags are stored as 0/1 ints so that Interlocked.Exchange can swap them and report the
    /// previous value.
    /// </summary>
    private int _audioEnabled;
    private int _presentationWidth;
    private int _presentationHeight;
    private int _presentationFramesPerSecond = 30;
    private int _presentationEnabled = 1;

    internal LiveStreamSubscription(
        LiveStreamHub owner,
        LiveStreamHub.SharedLiveStream stream,
        bool ultraLowLatency)
    {
        _owner = owner;
        Stream = stream;
        UltraLowLatency = ultraLowLatency;
    }

    internal LiveStreamHub.SharedLiveStream Stream { get; }
    public int CameraId => Stream.CameraId;
    public StreamQuality Quality => Stream.Quality;
    public WriteableBitmap Bitmap => Stream.Bitmap;
    public VideoTelemetry Telemetry => Stream.Telemetry;
    public string State => Stream.State;
    public string StateDetail => Stream.StateDetail;
    public int RestartCount => Stream.RestartCount;
    public bool UltraLowLatency { get; }

    internal int PresentationWidth
        => Volatile.Read(ref _presentationWidth);
    internal int PresentationHeight
        => Volatile.Read(ref _presentationHeight);

    public int PresentationFramesPerSecond
    {
        get => Volatile.Read(ref _presentationFramesPerSecond);
        set
        {
            // Values are limited to 1..30, so 60 becomes 30 and 0 becomes 1; setting the current
            // value again triggers no update.
            int normalized = Math.Clamp(value, 1, 30);
            if (Interlocked.Exchange(ref _presentationFramesPerSecond, normalized) != normalized)
                Stream.UpdatePresentationRate();
        }
    }

    public bool PresentationEnabled
    {
        get => Volatile.Read(ref _presentationEnabled) != 0;
        set
        {
            int normalized = value ? 1 : 0;
            if (Interlocked.Exchange(ref _presentationEnabled, normalized) != normalized)
                Stream.UpdatePresentationRate();
        }
    }

    public bool AudioEnabled
    {
        get => Volatile.Read(ref _audioEnabled) != 0;
        set
        {
            int normalized = value ? 1 : 0;
            if (Interlocked.Exchange(ref _audioEnabled, normalized) == normalized)
                return;
            Stream.UpdatePresentationRate();
        }
    }

    public void SetPresentationSize(int width, int height)
    {
        // Negative sizes become 0. Both exchanges are stored in separate variables before the ||,
        // so the height is written even when the width changed.
        int normalizedWidth = Math.Max(0, width);
        int normalizedHeight = Math.Max(0, height);
        bool widthChanged = Interlocked.Exchange(
            ref _presentationWidth,
            normalizedWidth) != normalizedWidth;
        bool heightChanged = Interlocked.Exchange(
            ref _presentationHeight,
            normalizedHeight) != normalizedHeight;
        if (widthChanged || heightChanged)
            Stream.UpdatePresentationRate();
    }

    public event Action<LiveStreamSubscription>? FrameUpdated;
    public event Action<LiveStreamSubscription>? TelemetryUpdated;
    public event Action<LiveStreamSubscription>? StateUpdated;
    public event Action<LiveStreamSubscription, DecodedAudioFrame>? AudioFrameReady;

    internal void RaiseFrame()
    {
        // Only frames depend on PresentationEnabled; telemetry, state and audio events are raised
        // regardless.
        if (PresentationEnabled)
            FrameUpdated?.Invoke(this);
    }

    internal void RaiseTelemetry()
        => TelemetryUpdated?.Invoke(this);

    internal void RaiseState()
        => StateUpdated?.Invoke(this);

    internal void RaiseAudio(DecodedAudioFrame frame)
        => AudioFrameReady?.Invoke(this, frame);

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _owner, null)?.Unsubscribe(this);
        // Dropping the handlers releases references to the subscribers once the subscription is
        // disposed.
        FrameUpdated = null;
        TelemetryUpdated = null;
        StateUpdated = null;
        AudioFrameReady = null;
        return ValueTask.CompletedTask;
    }
}

public sealed class PcmAudioOutput : IDisposable
{
    /// <summary>
    /// Guards the device, buffer, route and dynamics state; Level reads _peak and
    /// _levelUpdatedTicks without the lock, using Volatile and Interlocked instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly AudioDynamicsProcessor _dynamics = new();
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;
    private int _channels;
    private long _retryAfterUtcTicks;
    private bool _disposed;
    private string? _route;
    private double _peak;
    private long _levelUpdatedTicks;

    public double Level
    {
        get
        {
            long now = DateTime.UtcNow.Ticks;
            // 2_500_000 ticks is 250 ms, so the level reads 0 once writes stop. Otherwise the peak
            // maps from -60..0 dB onto 0..1, so a peak of 0.0316 (-30 dB) gives 0.5. The floor
            // avoids Log10(0).
            if (now - Interlocked.Read(ref _levelUpdatedTicks) > 2_500_000)
                return 0;
            double value = Volatile.Read(ref _peak);
            double dB = 20 * Math.Log10(Math.Max(value, 0.000001));
            return Math.Clamp((dB + 60) / 60, 0.0, 1.0);
        }
    }

    public void SetGain(double gainDb)
    {
        lock (_gate)
            _dynamics.GainDb = gainDb;
    }

    public void SetRoute(string route)
    {
        lock (_gate)
        {
            // Changing the route clears buffered audio and dynamics state, so the previous
            // source's audio stops playing.
            if (_route == route)
                return;
            _route = route;
            Reset();
        }
    }

    public void Write(DecodedAudioFrame frame, string route)
    {
        if (frame.Samples.Length == 0)
            return;
        lock (_gate)
        {
            // Frames tagged with any route other than the selected one are dropped.
            if (_disposed || _route != route)
                return;
            DateTime now = DateTime.UtcNow;
            // After a failure, frames are discarded until the five-second backoff expires.
            if (now.Ticks < _retryAfterUtcTicks)
                return;
            try
            {
                EnsureOutput(frame.SampleRate, frame.Channels);
                BufferedWaveProvider? buffer = _buffer;
                WaveOutEvent? output = _output;
                if (buffer is null || output is null)
                    return;
                byte[] samples = _dynamics.Process(
                    frame.Samples,
                    frame.SampleRate,
                    frame.Channels);
                // With DiscardOnBufferOverflow set, samples beyond the 400 ms capacity are dropped
                // rather than queued.
                buffer.AddSamples(samples, 0, samples.Length);
                Volatile.Write(ref _peak, _dynamics.Peak);
                Interlocked.Exchange(ref _levelUpdatedTicks, DateTime.UtcNow.Ticks);
                // Playback starts on the first accepted frame after the device is created and
                // restarts if the device has stopped.
                if (output.PlaybackState != PlaybackState.Playing)
                    output.Play();
            }
            catch (Exception ex)
            {
                // Tearing the device down leaves _output null, so the first Write after the
                // backoff rebuilds it through EnsureOutput.
                DisposeOutput();
                _retryAfterUtcTicks = DateTime.UtcNow.AddSeconds(5).Ticks;
                ClientDiagnostics.Write("audio-output", ex);
            }
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _dynamics.Reset();
            Volatile.Write(ref _peak, 0);
            try
            {
                // If clearing the buffer fails, the device is discarded so the next write rebuilds
                // it.
                _buffer?.ClearBuffer();
            }
            catch
            {
                DisposeOutput();
            }
        }
    }

    private void EnsureOutput(int sampleRate, int channels)
    {
        // The device is reused only while sample rate and channel count match; for example,
        // switching from 48000 Hz stereo to 16000 Hz mono rebuilds it.
        if (_output is not null && _sampleRate == sampleRate && _channels == channels)
            return;
        DisposeOutput();
        _sampleRate = sampleRate;
        _channels = channels;
        // ReadFully supplies silence when the buffer runs dry, which keeps the device playing
        // between frames.
        _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(400),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        _output = new WaveOutEvent
        {
            DesiredLatency = 60,
            NumberOfBuffers = 3
        };
        _output.Init(_buffer);
    }

    private void DisposeOutput()
    {
        try
        {
            _output?.Stop();
        }
        catch
        {
            // Device shutdown races are harmless during recovery.
        }
        // Dispose still runs when Stop throws.
        _output?.Dispose();
        _output = null;
        _buffer = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing; once _disposed is set, Write and Reset return early.
            if (_disposed)
                return;
            _disposed = true;
            DisposeOutput();
        }
    }
}
