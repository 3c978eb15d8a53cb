using FFmpeg.AutoGen;
using System.Buffers;

namespace SelraRo.Client.Services;

internal sealed class LiveStartupGate
{
    private double? _anchorMediaSeconds;
    private double? _anchorWallSeconds;
    private bool _open;

    public bool Observe(double? mediaSeconds, double wallSeconds)
    {
        if (_open)
            return true;
        if (mediaSeconds.HasValue && !double.IsFinite(mediaSeconds.Value))
            mediaSeconds = null;
        if (_anchorWallSeconds is null)
        {
            // Anchor media and receipt time independently; the media timeline
            // may start at an arbitrary offset.
            _anchorWallSeconds = wallSeconds;
            _anchorMediaSeconds = mediaSeconds;
            return false;
        }

        double wallElapsed = wallSeconds - _anchorWallSeconds.Value;
        if (mediaSeconds is double media && _anchorMediaSeconds is double anchorMedia)
        {
            double mediaElapsed = media - anchorMedia;
            if (mediaElapsed < -0.1 || mediaElapsed > wallElapsed + 0.25)
            {
                // A discontinuous media timeline restarts the gate with the
                // current packet as the new anchor.
                _anchorWallSeconds = wallSeconds;
                _anchorMediaSeconds = media;
                return false;
            }
        }

        return _open = wallElapsed >= 0.2;
    }
}
