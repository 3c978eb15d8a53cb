/*
 * Holds per-channel input, output and delay history plus overall gain, compression gain and the
 * last peak for audio level processing; Process runs a PCM frame through them; Reset zeroes them
 * in place, keeping the array sizes, sample rate, channel count and GainDb.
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

    /// <summary>
    /// Runs one frame of 16-bit little-endian PCM through a DC-blocking high-pass, the make-up gain
    /// (GainDb, glided over about 50 ms so slider moves do not click) and a 5 ms look-ahead
    /// limiter that keeps every sample within Ceiling. The limiter gain drops at once to what the
    /// loudest incoming sample needs and recovers over about 200 ms. Peak is the largest output
    /// magnitude of the frame, 1 being full scale. A new rate or channel count starts from fresh
    /// history.
    /// </summary>
    public byte[] Process(byte[] samples, int sampleRate, int channels) {
        channels = Math.Max(1, channels);
        sampleRate = Math.Max(1, sampleRate);
        if (sampleRate != _sampleRate || channels != _channels) {
            _sampleRate = sampleRate;
            _channels = channels;
            _previousInput = new double[channels];
            _previousOutput = new double[channels];
            _delay = new double[Math.Max(1, sampleRate / 200) * channels];
            Reset();
        }
        var output = new byte[samples.Length];
        var target = Math.Pow(10, GainDb / 20);
        var glide = 1 - Math.Exp(-1 / (0.05 * sampleRate));
        var release = 1 - Math.Exp(-1 / (0.2 * sampleRate));
        var delayFrames = _delay.Length / channels;
        var leaving = new double[channels];
        var peak = 0d;
        for (var frame = 0; frame < samples.Length / 2 / channels; frame++) {
            _gain += (target - _gain) * glide;
            var loudest = 0d;
            for (var channel = 0; channel < channels; channel++) {
                var input = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(samples.AsSpan((frame * channels + channel) * 2)) / 32768d;
                // y[n] = x[n] - x[n-1] + 0.995 y[n-1] removes a DC offset below about 40 Hz.
                var filtered = input - _previousInput[channel] + 0.995 * _previousOutput[channel];
                _previousInput[channel] = input;
                _previousOutput[channel] = filtered;
                var amplified = filtered * _gain;
                loudest = Math.Max(loudest, Math.Abs(amplified));
                var slot = _delayPosition * channels + channel;
                leaving[channel] = _delay[slot];
                _delay[slot] = amplified;
            }
            var needed = loudest > Ceiling ? Ceiling / loudest : 1;
            _compressionGain = needed < _compressionGain ? needed : _compressionGain + (1 - _compressionGain) * release;
            for (var channel = 0; channel < channels; channel++) {
                // The clamp catches what the release recovered while a loud sample crossed the
                // delay line.
                var value = Math.Clamp(leaving[channel] * _compressionGain, -Ceiling, Ceiling);
                peak = Math.Max(peak, Math.Abs(value));
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan((frame * channels + channel) * 2), (short)Math.Round(value * 32767));
            }
            _delayPosition = (_delayPosition + 1) % delayFrames;
        }
        Peak = peak;
        return output;
    }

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
