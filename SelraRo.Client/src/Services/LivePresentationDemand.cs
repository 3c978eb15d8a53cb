/*
 * What one viewer of a shared live stream asks of it, and how the hub combines every viewer into
 * the one demand its decoder serves: pictures while any enabled viewer shows them, at the highest
 * rate and size those viewers ask for (a viewer that names no size asks for the source size),
 * audio while any viewer wants it, and realtime buffering while any viewer needs ultra-low
 * latency.
 */
namespace SelraRo.Client.Services;

internal readonly record struct LivePresentationDemand(
    bool Enabled, int FramesPerSecond, int Width, int Height, bool Audio, bool UltraLowLatency)
{
    public static LivePresentationDemand Combine(IEnumerable<LivePresentationDemand> viewers)
    {
        var enabled = false;
        var audio = false;
        var ultraLowLatency = false;
        var framesPerSecond = 1;
        int width = 0, height = 0;
        var sourceSize = false;
        foreach (var viewer in viewers)
        {
            audio |= viewer.Audio;
            ultraLowLatency |= viewer.UltraLowLatency;
            if (!viewer.Enabled) continue;
            enabled = true;
            framesPerSecond = Math.Max(framesPerSecond, viewer.FramesPerSecond);
            sourceSize |= viewer.Width <= 0 || viewer.Height <= 0;
            width = Math.Max(width, viewer.Width);
            height = Math.Max(height, viewer.Height);
        }
        return sourceSize || !enabled
            ? new(enabled, framesPerSecond, 0, 0, audio, ultraLowLatency)
            : new(enabled, framesPerSecond, width, height, audio, ultraLowLatency);
    }
}
