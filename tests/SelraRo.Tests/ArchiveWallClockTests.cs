/*
 * Tests ArchiveWallClock: Read, which returns null before any Publish and extrapolates a published
 * cursor, and the static LimitAdvance, which clamps a cursor's advance around recorded picture
 * times.
 */
using SelraRo.Client.Services;
using Xunit;

namespace SelraRo.Tests;

public class ArchiveWallClockTests
{
    private static readonly DateTimeOffset Cursor = new(2026, 3, 15, 10, 0, 10, TimeSpan.Zero);

    [Fact]
    public void ReadExtrapolatesAPlayingCursorByAtMostAQuarterSecond()
    {
        var clock = new ArchiveWallClock();
        Assert.Null(clock.Read());

        // With the third argument false, Read returns the published cursor unchanged.
        clock.Publish(true, Cursor, false, 4, 1);
        Assert.Equal(Cursor, clock.Read());

        // With the third argument true and a last argument of -1, the cursor runs backwards; after
        // 150 ms it has moved back by no more than 0.25 s.
        clock.Publish(true, Cursor, true, 32, -1);
        Thread.Sleep(150);
        var read = clock.Read()!.Value;
        Assert.True(read < Cursor && Cursor - read <= TimeSpan.FromSeconds(0.25));
        Assert.True(clock.IsFresh);
    }

    [Fact]
    public void LimitAdvanceStopsHalfASecondPastARecordingPictureAndNeverGoesBack()
    {
        var picture = Cursor.AddSeconds(1);

        // A picture at +1 s clamps a target of +2 s to +1.5 s; a target behind the cursor while
        // moving forward leaves the cursor where it is.
        Assert.Equal(Cursor.AddSeconds(1.5), ArchiveWallClock.LimitAdvance(Cursor, Cursor.AddSeconds(2), [picture], 1));
        Assert.Equal(Cursor, ArchiveWallClock.LimitAdvance(Cursor, Cursor.AddSeconds(-1), [], 1));
        Assert.Equal(Cursor.AddSeconds(-1.5), ArchiveWallClock.LimitAdvance(Cursor, Cursor.AddSeconds(-2), [Cursor.AddSeconds(-1)], -1));
    }
}
