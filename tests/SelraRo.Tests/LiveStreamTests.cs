/*
 * Unit tests for AudioDynamicsProcessor gain and ceiling, LivePlaybackProfile's per-mode targets
 * and queue caps, and LivePresentationDemand.Combine. The audio tests feed Sine's 16-bit stereo 1
 * kHz tone, so only the amplitude sets the input level.
 */
using System.Buffers.Binary;
using SelraRo.Client.Services;
using Xunit;

namespace SelraRo.Tests;

public class LiveStreamTests
{
    [Fact]
    public void DynamicsRaiseQuietAudioByTheGainAndHoldLoudAudioUnderTheCeiling()
    {
        // 12 dB is a factor of about 3.981, so a 0.05 tone should leave near 0.199, within ±3%.
        // Peak is read after a second buffer has gone through.
        var quiet = new AudioDynamicsProcessor { GainDb = 12 };
        quiet.Process(Sine(0.05), 48_000, 2);
        quiet.Process(Sine(0.05), 48_000, 2);
        Assert.InRange(quiet.Peak, 0.05 * 3.981 * 0.97, 0.05 * 3.981 * 1.03);

        var loud = new AudioDynamicsProcessor { GainDb = 12 };
        // 0.9 × 3.981 ≈ 3.58 would be past full scale, so Peak must sit just under Ceiling. Each
        // little-endian Int16 sample, scaled by 32767, may exceed Ceiling by at most 1e-4.
        var output = loud.Process(Sine(0.9), 48_000, 2);
        Assert.InRange(loud.Peak, AudioDynamicsProcessor.Ceiling * 0.95, AudioDynamicsProcessor.Ceiling);
        for (var offset = 0; offset < output.Length; offset += 2)
            Assert.True(Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(offset)) / 32767d) <= AudioDynamicsProcessor.Ceiling + 1e-4);
    }

    [Fact]
    public void PlaybackProfileGivesEachModeItsBufferAndQueue()
    {
        Assert.Equal(LivePlaybackMode.Balanced, LivePlaybackProfile.Parse("unknown"));
        Assert.Equal(LivePlaybackMode.Realtime, LivePlaybackProfile.Parse(" Realtime "));
        // The third argument makes no difference for the fixed modes shown. Manual returns the
        // given 1400 as its target, and its queue cap is 1500 for 1400 and 300 when the value is
        // 0.
        Assert.Equal(80, LivePlaybackProfile.TargetMilliseconds(LivePlaybackMode.Realtime, 0, 100));
        Assert.Equal(320, LivePlaybackProfile.TargetMilliseconds(LivePlaybackMode.Balanced, 0, 50));
        Assert.Equal(1000, LivePlaybackProfile.TargetMilliseconds(LivePlaybackMode.Smoothness, 0, 200));
        Assert.Equal(1400, LivePlaybackProfile.TargetMilliseconds(LivePlaybackMode.Manual, 1400, 200));
        Assert.Equal(1500, LivePlaybackProfile.MaximumQueueMilliseconds(LivePlaybackMode.Manual, 1400));
        Assert.Equal(300, LivePlaybackProfile.MaximumQueueMilliseconds(LivePlaybackMode.Manual, 0));
        Assert.Equal(120, LivePlaybackProfile.MaximumQueueMilliseconds(LivePlaybackMode.Realtime, 0));
    }

    [Fact]
    public void SharedStreamServesTheHighestDemandOfItsEnabledViewers()
    {
        // Only the enabled viewers' numbers count, field by field, giving 25, 640 and 720. The two
        // flags still come out true, though only the disabled viewer sets them.
        Assert.Equal(new LivePresentationDemand(true, 25, 640, 720, true, true), LivePresentationDemand.Combine(
        [
            new(true, 10, 640, 360, false, false),
            new(true, 25, 320, 720, false, false),
            new(false, 30, 1920, 1080, true, true),
        ]));
        var unsized = LivePresentationDemand.Combine([new(true, 5, 0, 0, false, false), new(true, 5, 640, 360, false, false)]);
        Assert.Equal((0, 0), (unsized.Width, unsized.Height));
        Assert.False(LivePresentationDemand.Combine([new(false, 30, 640, 360, false, false)]).Enabled);
    }

    private static byte[] Sine(double amplitude)
    {
        // 48 000 bytes are 12 000 frames of 4 bytes, two 16-bit channels each: a quarter second at
        // 48 kHz, with the same value in both channels.
        var samples = new byte[48_000 / 2 * 2 * 2];
        for (var frame = 0; frame < samples.Length / 4; frame++)
        {
            var value = (short)Math.Round(amplitude * 32767 * Math.Sin(2 * Math.PI * 1000 * frame / 48_000d));
            BinaryPrimitives.WriteInt16LittleEndian(samples.AsSpan(frame * 4), value);
            BinaryPrimitives.WriteInt16LittleEndian(samples.AsSpan(frame * 4 + 2), value);
        }
        return samples;
    }
}
