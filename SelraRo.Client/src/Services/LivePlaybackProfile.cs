/*
 * Turns a live playback mode into a target latency and a maximum queue length, both in
 * milliseconds and both clamped to fixed ranges. It also parses stored mode text into a mode.
 */
namespace SelraRo.Client.Services;

using System;
using SelraRo.Client.Models;

/// <summary>Maps user-facing live playback modes to an explicit bounded target.</summary>
internal static class LivePlaybackProfile
{
    /// <summary>
    /// Jitter raises the target inside each mode's band. Balanced with 50 ms jitter gives 120 + 200
    /// = 320 ms, and Realtime with 100 ms jitter gives 130 ms, which is clamped to 80.
    /// </summary>
    public static int TargetMilliseconds(LivePlaybackMode mode, int manualMilliseconds, double jitterMilliseconds) => mode switch
    {
        LivePlaybackMode.Realtime => (int)Math.Clamp(10 + jitterMilliseconds * 1.2, 0, 80),
        LivePlaybackMode.Balanced => (int)Math.Clamp(120 + jitterMilliseconds * 4, 100, 500),
        LivePlaybackMode.Smoothness => (int)Math.Clamp(320 + jitterMilliseconds * 6, 250, 1000),
        LivePlaybackMode.Manual => Math.Clamp(manualMilliseconds, 0, 1500),
        _ => 120,
    };

    /// <summary>
    /// The manual queue is the manual target plus 250 ms, and never less than 300. A manual value
    /// of 1400 gives 1650, which is clamped to 1500.
    /// </summary>
    public static int MaximumQueueMilliseconds(LivePlaybackMode mode, int manualMilliseconds) => mode switch
    {
        LivePlaybackMode.Realtime => 120,
        LivePlaybackMode.Balanced => 700,
        LivePlaybackMode.Smoothness => 1500,
        LivePlaybackMode.Manual => Math.Clamp(Math.Max(manualMilliseconds + 250, 300), 300, 1500),
        _ => 700,
    };

    /// <summary>
    /// Null, blank or unknown text falls back to Balanced, the same as "balanced".
    /// </summary>
    public static LivePlaybackMode Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "realtime" => LivePlaybackMode.Realtime,
        "smoothness" => LivePlaybackMode.Smoothness,
        "manual" => LivePlaybackMode.Manual,
        _ => LivePlaybackMode.Balanced,
    };
}
