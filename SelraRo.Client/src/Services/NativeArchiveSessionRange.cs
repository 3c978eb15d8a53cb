/*
 * Builds an archive playback window around a cursor. Going forward, the window runs from two
 * seconds before the cursor to the range end or now, whichever is earlier. Going backward, it runs
 * from the range start to two seconds after the cursor. The result is clipped to the range.
 */
namespace SelraRo.Client.Services;

using System;

/// <summary>
/// Planning window for native archive playback, capped at one day in the requested direction.
/// </summary>
internal readonly record struct NativeArchiveSessionRange(
    DateTimeOffset Start,
    DateTimeOffset End,
    bool Limited)
{
    public static NativeArchiveSessionRange Plan(
        DateTimeOffset rangeStart,
        DateTimeOffset rangeEnd,
        DateTimeOffset cursor,
        int direction,
        DateTimeOffset now)
    {
        var upperBound = rangeEnd < now ? rangeEnd : now;
        var start = direction > 0 ? cursor.AddSeconds(-2) : rangeStart;
        var end = direction > 0 ? upperBound : cursor.AddSeconds(2);
        if (start < rangeStart)
        {
            start = rangeStart;
        }
        if (end > upperBound)
        {
            end = upperBound;
        }
        // A window longer than a day is cut on the side away from the cursor. For example, going
        // forward from a cursor three days back gives cursor−2s to cursor−2s+1 day, with Limited
        // set to true.
        var limited = end - start > TimeSpan.FromDays(1);
        if (limited)
        {
            if (direction > 0)
            {
                end = start.AddDays(1);
            }
            else
            {
                start = end.AddDays(-1);
            }
        }
        return new NativeArchiveSessionRange(start, end, limited);
    }
}
