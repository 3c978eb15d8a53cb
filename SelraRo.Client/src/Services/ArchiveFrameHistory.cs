/*
 * Keeps frozen copies of recently shown frames sorted by time and answers next and previous
 * lookups for stepping. Growth is bounded by the caller's byte budget and a cap of 180 frames.
 * Eviction removes whichever end is farther from the frame just added, so the window stays around
 * the latest position.
 */
using System.Windows.Media.Imaging;

namespace SelraRo.Client.Services;

public sealed class ArchiveFrameHistory
{
    private readonly List<Entry> _frames = [];
    private long _bytes;

    public IReadOnlyList<Entry> Frames => _frames;

    public void Add(DateTimeOffset timestampUtc, BitmapSource image, long budgetBytes, long? sourceTimestamp = null)
    {
        // A frame whose timestamp is already present is ignored, so the first image stored for
        // that time is kept.
        if (_frames.Any(frame => frame.TimestampUtc == timestampUtc))
        {
            return;
        }

        var frozen = new WriteableBitmap(image);
        frozen.Freeze();
        _frames.Add(new(timestampUtc, frozen, sourceTimestamp));
        _frames.Sort((a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        _bytes += Size(frozen);
        // At least one frame always stays. Example: a frame is added at 10 s while the ends are at
        // 2 s and 15 s; the distances are 8 s and 5 s, so the 2 s frame goes. On a tie the last
        // frame is removed.
        while (_frames.Count > 1 && (_bytes > budgetBytes || _frames.Count > 180))
        {
            var firstDistance = Math.Abs((_frames[0].TimestampUtc - timestampUtc).Ticks);
            var lastIndex = _frames.Count - 1;
            var lastDistance = Math.Abs((_frames[^1].TimestampUtc - timestampUtc).Ticks);
            var removeIndex = firstDistance > lastDistance ? 0 : lastIndex;
            _bytes -= Size(_frames[removeIndex].Image);
            _frames.RemoveAt(removeIndex);
        }
    }

    /// <summary>
    /// Relies on the list being kept sorted: a direction of zero or more gives the first later
    /// frame, a negative one gives the last earlier frame, and null when there is none.
    /// </summary>
    public Entry? Adjacent(DateTimeOffset timestampUtc, int direction)
        => direction >= 0
            ? _frames.FirstOrDefault(frame => frame.TimestampUtc > timestampUtc)
            : _frames.LastOrDefault(frame => frame.TimestampUtc < timestampUtc);

    public void Clear() { _frames.Clear(); _bytes = 0; }

    /// <summary>
    /// Counted as width times height times 4 bytes; checked makes an overflow throw instead of
    /// wrapping.
    /// </summary>
    private static long Size(BitmapSource image) => checked((long)image.PixelWidth * image.PixelHeight * 4);

    public sealed record Entry(DateTimeOffset TimestampUtc, BitmapSource Image, long? SourceTimestamp = null);
}
