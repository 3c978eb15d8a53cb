/*
 * Holds the running state of an audio gain and dynamics stage: filter history per channel, a
 * circular delay buffer, gain factors and the measured peak.
 */
using System;

namespace SelraRo.Client.Services;

public sealed class AudioDynamicsProcessor
{
    public const double Ceiling = 0.707945784; // -3 dBFS

    private double[] _previousInput = Array.Empty<double>();
    private double[] _previousOutput = Array.Empty<double>();
    private double[] _delay = Array.Empty<double>();
    private int _sampleRate;
    private int _channels;
    private int _delayPosition;
    private double _gain = 1.0;
    private double _compressionGain = 1.0;

    public double GainDb { get; set; } = 12.0;
    public double Peak { get; private set; }

    /// <summary>
    /// Zeroes the state without reallocating the buffers, and keeps sample rate, channel count and
    /// GainDb as they are.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_previousInput);
        Array.Clear(_previousOutput);
        Array.Clear(_delay);
        _delayPosition = 0;
        _compressionGain = 1.0;
        _gain = 1.0;
        Peak = 0;
    }
}
