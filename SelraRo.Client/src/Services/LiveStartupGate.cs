/*
 * Decides when live audio may start by keeping one anchor pair of media and wall seconds and
 * re-anchoring whenever the media timeline moves out of step with the wall clock. It latches open
 * once 0.2 s of wall time has passed since the current anchor. Observe is the only entry point and
 * has no synchronisation.
 */
namespace SelraRo.Client.Services;

/// <summary>
/// Holds the live audio clock until media timestamps and wall-clock progress agree.
/// Once open, the gate stays open.
/// </summary>
internal sealed class LiveStartupGate
{
    /// <summary>
    /// Both anchors are set together. A null wall anchor means nothing has been observed yet; a
    /// null media anchor means the anchoring call had no usable timestamp, and then jumps are never
    /// checked and only elapsed wall time decides.
    /// </summary>
    private double? _anchorMediaSeconds, _anchorWallSeconds;
    private bool _open;

    /// <summary>
    /// Observes an optional media timestamp together with wall-clock progress. A non-finite
    /// media timestamp is ignored. The first observation only sets the anchor; a media jump
    /// that disagrees with the wall clock re-anchors. The gate opens once enough wall time
    /// has passed since the anchor.
    /// </summary>
    public bool Observe(double? mediaSeconds, double wallSeconds)
    {
        if (_open) return true;
        if (mediaSeconds is { } m && !double.IsFinite(m)) mediaSeconds = null;
        if (_anchorWallSeconds is not double origin)
        {
            _anchorWallSeconds = wallSeconds;
            _anchorMediaSeconds = mediaSeconds;
            return false;
        }

        var elapsed = wallSeconds - origin;
        if (mediaSeconds is { } media && _anchorMediaSeconds is double mediaOrigin)
        {
            var mediaDelta = media - mediaOrigin;
            // Example: anchored at media 5.0, wall 10.0. Media 7.0 at wall 10.1 gives delta 2.0,
            // above 0.35, and re-anchors. Media 5.1 at that wall time passes, but only 0.1 s has
            // elapsed, so the gate stays shut until wall 10.2.
            if (mediaDelta < -.1 || mediaDelta > elapsed + .25)
            {
                _anchorWallSeconds = wallSeconds;
                _anchorMediaSeconds = media;
                return false;
            }
        }
        // After the first true result, the early return above answers every later call without
        // reading its arguments.
        return (_open = elapsed >= .2);
    }
}
