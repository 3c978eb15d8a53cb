/*
 * Holds per-channel input, output and delay history plus overall gain, compression gain and the
 * last peak for audio level processing; Reset zeroes these in place, keeping the array sizes,
 * sample rate, channel count and GainDb.
 */
namespace SelraRo.Client.Services;

public sealed class AudioDynamicsProcessor {
    public const double Ceiling = 0.707945784; // -3 dBFS; below gain 1
    double[] _previousInput = [];
    double[] _previousOutput = [];
    double[] _delay = [];
    int _sampleRate;
    int _channels;
    int _delayPosition;
    double _gain = 1;
    double _compressionGain = 1;
    public double GainDb { get; set; } = 12;
    public double Peak { get; private set; }

    public void Reset() {
        Array.Clear(_previousInput);
        Array.Clear(_previousOutput);
        Array.Clear(_delay);
        _delayPosition = 0;
        _compressionGain = 1;
        _gain = 1;
        Peak = 0;
    }
}
