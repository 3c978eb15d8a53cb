/*
 * Plays decoded 16-bit PCM frames through a NAudio WaveOutEvent. Each frame passes through a
 * dynamics stage and then a 400 ms buffer that drops overflow. Write accepts frames only for the
 * current route and rebuilds the device whenever the sample rate or channel count changes. After
 * any failure it drops the device and ignores frames for five seconds. All changes happen under
 * one lock, while Level reads without it. Level falls to 0 when no frame has arrived for 250 ms;
 * otherwise a peak of 0.1 gives −20 dB, which reads as (−20+60)/60 ≈ 0.67.
 */
using System.Threading;
using NAudio.Wave;

namespace SelraRo.Client.Services;

/// <summary>
/// Presentation-only PCM sink owned by the UI client. Decoding and reset tokens belong to shared
/// playback clients; rebuffering here is local and never requests video recovery.
/// </summary>
public sealed class PcmAudioOutput : IDisposable
{
    private readonly object _gate = new();
    private readonly AudioDynamicsProcessor _dynamics = new();
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;
    private int _channels;
    /// <summary>
    /// UTC ticks before which Write drops frames after a failure. The value is 0 until the first
    /// failure.
    /// </summary>
    private long _retryAfterUtcTicks;
    private bool _disposed;
    private string? _route;
    private double _peak;
    private long _levelUpdatedTicks;

    /// <summary>Latest loopback peak, normalized to the dashboard meter's -60..0 dB range.</summary>
    public double Level => DateTime.UtcNow.Ticks - Interlocked.Read(ref _levelUpdatedTicks) > 2_500_000L
        ? 0d
        : Math.Clamp((20 * Math.Log10(Math.Max(Volatile.Read(ref _peak), 0.000001)) + 60) / 60, 0, 1);

    public void SetGain(double gainDb)
    {
        lock (_gate)
        {
            _dynamics.GainDb = gainDb;
        }
    }

    public void SetRoute(string route)
    {
        lock (_gate)
        {
            if (_route == route)
            {
                return;
            }
            _route = route;
            // Clears buffered audio so samples from the old route never play after a switch.
            // Monitor locks are reentrant, so Reset can take the same lock here.
            Reset();
        }
    }

    public void Write(DecodedAudioFrame frame, string route)
    {
        if (frame.Samples.Length == 0)
        {
            return;
        }
        lock (_gate)
        {
            // Frames tagged with any route other than the current one are discarded, so only one
            // route's audio reaches the buffer.
            if (_disposed || _route != route)
            {
                return;
            }
            var now = DateTime.UtcNow;
            if (now.Ticks < _retryAfterUtcTicks)
            {
                return;
            }
            try
            {
                EnsureOutput(frame.SampleRate, frame.Channels);
                if (_buffer is null || _output is null)
                {
                    return;
                }
                var processed = _dynamics.Process(frame.Samples, frame.SampleRate, frame.Channels);
                _buffer.AddSamples(processed, 0, processed.Length);
                Volatile.Write(ref _peak, _dynamics.Peak);
                // Records the time of this update, which Level uses to decide whether the meter is
                // stale.
                Interlocked.Exchange(ref _levelUpdatedTicks, DateTime.UtcNow.Ticks);
                // Restarts playback after the first write, and again after a rebuild or a stop.
                if (_output.PlaybackState != PlaybackState.Playing)
                {
                    _output.Play();
                }
            }
            catch (Exception ex)
            {
                // Any failure in building, processing or playing drops the device and starts a
                // five-second backoff, so a failing device is not reopened on every frame.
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
            {
                return;
            }
            _dynamics.Reset();
            Volatile.Write(ref _peak, 0);
            try
            {
                // If clearing fails the device is dropped, and the next Write builds a new one.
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
        if (_output is not null && _sampleRate == sampleRate && _channels == channels)
        {
            return;
        }
        // The wave format is fixed when the buffer and device are created, so a format change
        // needs both rebuilt.
        DisposeOutput();
        _sampleRate = sampleRate;
        _channels = channels;
        _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(400),
            DiscardOnBufferOverflow = true,
            ReadFully = true,
        };
        _output = new WaveOutEvent { DesiredLatency = 60, NumberOfBuffers = 3 };
        _output.Init(_buffer);
    }

    private void DisposeOutput()
    {
        try
        {
            // Errors from Stop are swallowed so that disposal and field clearing still run.
            _output?.Stop();
        }
        catch
        {
        }
        _output?.Dispose();
        _output = null;
        _buffer = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            DisposeOutput();
        }
    }
}
