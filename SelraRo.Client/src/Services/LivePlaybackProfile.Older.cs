/*
 * Turns a textual playback mode into a LivePlaybackMode, then turns that mode plus measured jitter
 * or a manual value into a target buffering delay and a queue ceiling, both in milliseconds.
 */
using System;

namespace SelraRo.Client.Services;

internal static class LivePlaybackProfile
{
    public static LivePlaybackMode Parse(string? value)
    {
        // Case and surrounding whitespace are ignored, and null, empty or unknown text falls back
        // to Balanced.
        return value?.Trim().ToLowerInvariant() switch
        {
            "realtime" => LivePlaybackMode.Realtime,
            "smoothness" => LivePlaybackMode.Smoothness,
            "manual" => LivePlaybackMode.Manual,
            _ => LivePlaybackMode.Balanced
        };
    }

    public static int TargetMilliseconds(
        LivePlaybackMode mode,
        int manualMilliseconds,
        double jitterMilliseconds)
    {
        // Each result is clamped before the cast, and the cast drops any fraction; for example,
        // Balanced with 20 ms jitter gives 120 + 80 = 200, which lies inside 100..500.
        return mode switch
        {
            LivePlaybackMode.Realtime => (int)Math.Clamp(10 + jitterMilliseconds * 1.2, 0, 80),
            LivePlaybackMode.Balanced => (int)Math.Clamp(120 + jitterMilliseconds * 4, 100, 500),
            LivePlaybackMode.Smoothness => (int)Math.Clamp(320 + jitterMilliseconds * 6, 250, 1000),
            LivePlaybackMode.Manual => Math.Clamp(manualMilliseconds, 0, 1500),
            _ => 120
        };
    }

    public static int MaximumQueueMilliseconds(
        LivePlaybackMode mode,
        int manualMilliseconds)
    {
        // Manual keeps 250 ms above the manual target with a floor of 300, so a manual 100 gives
        // 350 and a manual 1400 gives 1650, clamped to 1500.
        return mode switch
        {
            LivePlaybackMode.Realtime => 120,
            LivePlaybackMode.Balanced => 700,
            LivePlaybackMode.Smoothness => 1500,
            LivePlaybackMode.Manual =>
                Math.Clamp(Math.Max(manualMilliseconds + 250, 300), 300, 1500),
            _ => 700
        };
    }
}
