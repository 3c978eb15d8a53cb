/*
 * Keeps one shared snapshot of the playback cursor, rate, direction and play state, stamped with a
 * Stopwatch timestamp each time Publish is called. Other threads call Read to extrapolate the
 * cursor from that stamp, and IsFresh to tell whether the snapshot is still current. The static
 * helpers clamp a requested cursor against recording pictures, so playback moves at most half a
 * second past a picture. The exception is when the player's diagnostics show it waiting on a gap
 * or on the shared calendar.
 */
namespace SelraRo.Client.Services;

using System.Diagnostics;

/// <summary>
/// Publishes the playback cursor so other threads can derive the same
/// source-time cursor as the play timer between publications. Stopwatch
/// timestamps are used because they cannot wrap (unlike Environment tick counts).
/// </summary>
public sealed class ArchiveWallClock {
    readonly object _gate = new();
    bool _enabled;
    bool _playing;
    DateTimeOffset _cursor;
    double _rate;
    int _direction;
    /// <summary>
    /// Stopwatch timestamp of the last Publish; Read and IsFresh both measure elapsed time from it
    /// under the same lock.
    /// </summary>
    long _published;

    public void Publish(bool enabled, DateTimeOffset cursor, bool playing, double rate, int direction) {
        lock (_gate) {
            _enabled = enabled;
            _cursor = cursor;
            _playing = playing;
            _rate = rate;
            _direction = direction;
            _published = Stopwatch.GetTimestamp();
        }
    }

    public DateTimeOffset? Read() {
        lock (_gate) {
            if (!_enabled) return null;
            // The UI pump is starved while loading/decoding, so do not
            // advance without bound.
            var elapsed = _playing
                ? Math.Min(0.25, Math.Min(0.1, Stopwatch.GetElapsedTime(_published).TotalSeconds) * _rate)
                : 0;
            // Elapsed time counts for at most 0.1 s and the rate-scaled advance for at most 0.25
            // s, so at rate 4 after 0.3 s the cursor moves 0.25 s, backwards when direction is -1;
            // while paused the published cursor is returned unchanged.
            return _cursor.AddSeconds(elapsed * _direction);
        }
    }

    /// <summary>True while enabled and published less than a second ago.</summary>
    public bool IsFresh {
        get {
            lock (_gate) return _enabled && Stopwatch.GetElapsedTime(_published).TotalSeconds < 1;
        }
    }

    /// <summary>
    /// True when the player waits on a shared recording gap and the given
    /// time lies strictly between its cursor and the next ready source or
    /// recording boundary in the playback direction.
    /// </summary>
    public static bool IsProvenGapWait(BufferedRecorderArchiveDiagnostics player, DateTimeOffset at) {
        if (player?.WaitReasonCode != "shared_recording_gap" || player.CursorCalendarUtc is not { } cursor
            || (player.NextReadySourceUtc ?? player.NextRecordingBoundaryUtc) is not { } target) return false;
        var direction = player.Direction;
        // Both comparisons are strict and scaled by direction, so a time equal to the cursor or
        // target is not a gap wait; with direction -1 the time must lie before the cursor and
        // after the target.
        return (at - cursor).Ticks * direction > 0 && (target - at).Ticks * direction > 0;
    }

    public static DateTimeOffset LimitAdvance(DateTimeOffset current, DateTimeOffset requested,
                                             IEnumerable<DateTimeOffset> recordingPictures, int direction,
                                             IEnumerable<DateTimeOffset>? preparedLimits = null) {
        // Each limit only pulls requested back toward current, and a result behind current returns
        // current, so the cursor never moves against direction; with current 10.0 s, requested
        // 12.0 s, a picture at 11.0 s and direction 1 the result is 11.5 s. When preparedLimits is
        // given, recordingPictures is ignored.
        foreach (var limit in preparedLimits ?? recordingPictures.Select(picture => picture.AddSeconds(direction * 0.5)))
            if ((requested - limit).Ticks * direction > 0) requested = limit;
        return (requested - current).Ticks * direction >= 0 ? requested : current;
    }

    /// <summary>
    /// Limits advance to half a second past the picture, unless the player
    /// waits on the shared calendar at this picture in the same direction;
    /// then the next ready source time beyond that limit is allowed.
    /// </summary>
    public static DateTimeOffset RecordingAdvanceLimit(DateTimeOffset picture,
                                                      BufferedRecorderArchiveDiagnostics player, int direction) {
        var limit = picture.AddSeconds(direction * 0.5);
        return player is { State: "waiting_wall_clock", WaitReasonCode: "shared_calendar",
                   CursorCalendarUtc: { } cursor, NextReadySourceUtc: { } next }
               && player.Direction == direction
            && (cursor - picture).Duration() <= TimeSpan.FromMilliseconds(1)
            && (next - limit).Ticks * direction > 0
            ? next : limit;
    }
}
